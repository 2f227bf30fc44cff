/*
 * The Settings sections for discipline rules, auto-tag rules, tags, strategies and checklists,
 * reached through the main window's view model on a temporary journal. The confirmations and
 * dialogs the window would show are set to answer as the dialog would.
 */
using TradingJournal.App.Resources;
using TradingJournal.App.ViewModels;
using TradingJournal.Core.Discipline;
using TradingJournal.Core.Licensing;
using TradingJournal.Core.Tagging;
using TradingJournal.Data.Repositories;
using TradingJournal.Tests.Data;

namespace TradingJournal.Tests.App;

/// <summary>
/// Each test builds the window's view model over its own temporary journal, seeds rows straight
/// through the repositories, and then drives one settings section through its commands. Results are
/// checked twice: in the section's items and in the repositories over the same connection factory.
/// That way a change is shown to be both on screen and stored. Prompts are swapped for delegates
/// that record what they were asked and answer for the user. Rule switches start a recalculation
/// that is not awaited, so those tests poll until the window replaces its violation markers.
/// </summary>
public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// Seeded trades open at this fixed UTC instant. AddDays(1) puts a second trade on the
    /// following day.
    /// </summary>
    private static readonly DateTimeOffset Monday = new(2024, 3, 4, 15, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh journal, and Dispose
    /// removes it afterwards.
    /// </summary>
    private readonly TestJournal _journal = new();

    public void Dispose() => _journal.Dispose();

    /// <summary>
    /// Every seeded row and every repository query in these tests uses the journal's default
    /// account.
    /// </summary>
    private int Account => _journal.DefaultAccountId;

    /// <summary>
    /// DaysLeft of 0 ends the trial. When a test hands this to the write gate, every later write
    /// ends in Strings.TrialEnded.
    /// </summary>
    private static TrialStatus EndedTrial { get; } = new()
    {
        StartedAt = DateTimeOffset.UtcNow.AddDays(-20), DaysLeft = 0, ShouldWarn = false,
    };

    /// <summary>Waits for a change a view model starts without awaiting it.</summary>
    private static async Task Until(Func<bool> done)
    {
        // Checks up to 200 times, 25 ms apart, which is about five seconds. Waiting stops early
        // when xUnit cancels the test.
        for (var i = 0; i < 200 && !done(); i++)
            await Task.Delay(25, TestContext.Current.CancellationToken);
        // A final check, so a wait that runs out fails the test instead of letting it continue on
        // stale data.
        Assert.True(done());
    }

    /// <summary>
    /// Flips a rule's switch, whose recalculation runs in the background and ends by reloading the
    /// journal, and waits for that reload: its last step replaces the violation markers. So no
    /// work is left running on the journal when the test reads it or removes it.
    /// </summary>
    private static async Task ToggleAndWaitForReload(MainWindowViewModel window, Action toggle)
    {
        // Compared by reference, not by content. The marker list can hold the same points before
        // and after a reload, for example none at all, so only a new instance proves that the
        // reload ran.
        var markers = window.WarningViolationMarkerPoints;
        toggle();
        await Until(() => !ReferenceEquals(window.WarningViolationMarkerPoints, markers));
    }

    /// <summary>
    /// Reads violations from the journal rather than from a view model, so the checks prove that
    /// the recalculation was stored.
    /// </summary>
    private IReadOnlyList<int> ViolatedRules(int tradeId) =>
        new RuleViolationRepository(_journal.Factory).GetActiveByTradeId(tradeId).Select(v => v.RuleId).ToList();

    /// <summary>
    /// Fills the add form as a user would. Any field that fill does not set keeps the form's
    /// default, which is why the defaults test can read them back. Single throws if the type is not
    /// offered exactly once.
    /// </summary>
    private static async Task AddRule(RulesViewModel rules, RuleType type, string name, Action<RulesViewModel>? fill = null)
    {
        rules.StartAdd();
        rules.SelectedRuleType = rules.RuleTypes.Single(option => option.Type == type);
        rules.NewRuleName = name;
        // Runs after the type and name are set and just before saving, so it can change the chosen
        // type's parameter fields.
        fill?.Invoke(rules);
        await rules.AddRuleCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task A_rule_of_each_type_is_added_and_the_trades_are_recalculated()
    {
        // Quantity 5 is above the form's default maximum size of 3, so the MaxPositionSize rule
        // must flag this trade.
        var big = _journal.Trade(Account, Monday, quantity: 5);
        var rules = TestMainWindow.Build(_journal).Rules;

        foreach (var option in rules.RuleTypes)
            await AddRule(rules, option.Type, option.Label, form => form.NewSeverity = "critical");

        Assert.Null(rules.FormError);
        // The section lists the rules in the order they were added, which is the order of
        // RuleTypes.
        Assert.Equal(rules.RuleTypes.Select(option => option.Type), rules.Items.Select(item => item.Rule.RuleType));
        // The form's defaults, read back from the journal.
        object[] defaults =
        [
            new MaxPositionSizeParams(3), new SizeAboveMedianParams(2, 50), new RevengeTradeParams(15),
            new MaxTradesPerDayParams(4), new TradingHoursParams(new(9, 30), new(12, 0), "America/New_York"),
            new EntryWithoutPlanParams(true, true), new TradingJournal.Core.Discipline.SizeUpAfterLossesParams(2),
        ];
        // The expected parameter list follows the order of RuleTypes, one default set per type, so
        // stored rules must come back in the order they were inserted.
        Assert.Equal(defaults, new DisciplineRuleRepository(_journal.Factory).GetAll(Account).Select(rule => rule.Params));
        Assert.All(rules.Items, item => Assert.Equal("critical", item.Severity));
        // Adding a rule recalculates existing trades, so the violation of 5 against the default 3
        // is already stored.
        Assert.Contains(rules.Items.Single(item => item.Rule.RuleType == RuleType.MaxPositionSize).Id, ViolatedRules(big));
    }

    [Fact]
    public async Task Editing_a_rule_recalculates_its_violations()
    {
        // Quantity 5 breaks the default maximum of 3 as soon as the rule is added.
        var big = _journal.Trade(Account, Monday, quantity: 5);
        var rules = TestMainWindow.Build(_journal).Rules;
        await AddRule(rules, RuleType.MaxPositionSize, "Size");

        // Editing loads the stored parameters into the form; the default maximum appears as the
        // text "3".
        rules.Items.Single().EditCommand.Execute(null);
        Assert.Equal("3", rules.MaxQuantity);
        // 10 is above the trade's quantity of 5, so once the save recalculates, the violation must
        // go away.
        rules.MaxQuantity = "10";
        await rules.SaveRuleCommand.ExecuteAsync(null);

        Assert.Equal(new MaxPositionSizeParams(10), rules.Items.Single().Rule.Params);
        Assert.False(rules.IsEditing);
        Assert.Empty(ViolatedRules(big));
    }

    [Fact]
    public async Task Disabling_and_enabling_a_rule_recalculates_its_violations()
    {
        var big = _journal.Trade(Account, Monday, quantity: 5);
        var window = TestMainWindow.Build(_journal);
        var rules = window.Rules;
        await AddRule(rules, RuleType.MaxPositionSize, "Size");

        // Disabling starts a background recalculation. The test waits for its reload before
        // reading violations or ending, so nothing is still writing to the journal when it is
        // disposed.
        await ToggleAndWaitForReload(window, () => rules.Items.Single().IsEnabled = false);
        Assert.Empty(ViolatedRules(big));
        // Reload reads the rules again from the journal, so the next check proves that the switch
        // was stored, not just set on the item.
        rules.Reload();
        Assert.False(rules.Items.Single().Rule.IsEnabled);

        await ToggleAndWaitForReload(window, () => rules.Items.Single().IsEnabled = true);
        // Turning the rule back on restores the one violation of quantity 5 against 3.
        Assert.Single(ViolatedRules(big));
    }

    [Fact]
    public async Task Deleting_a_rule_asks_with_the_count_of_affected_trades()
    {
        // Both trades, at 5 and 6, exceed the default 3. The confirmation should therefore report
        // two affected trades.
        var big = _journal.Trade(Account, Monday, quantity: 5);
        _journal.Trade(Account, Monday.AddDays(1), quantity: 6);
        var rules = TestMainWindow.Build(_journal).Rules;
        await AddRule(rules, RuleType.MaxPositionSize, "Size");
        int? asked = null;
        bool answer = false;
        // The closure reads answer at each call, so the first delete is refused and the second,
        // after answer is set, is accepted.
        rules.ConfirmDeleteInteraction = count => { asked = count; return Task.FromResult(answer); };

        await rules.Items.Single().DeleteCommand.ExecuteAsync(null);
        // The count comes from the stored violations. A refused deletion leaves the rule in the
        // list.
        Assert.Equal(2, asked);
        Assert.Single(rules.Items);

        answer = true;
        await rules.Items.Single().DeleteCommand.ExecuteAsync(null);
        Assert.Empty(rules.Items);
        // An accepted deletion also clears that rule's violations.
        Assert.Empty(ViolatedRules(big));
    }

    [Fact]
    public async Task An_auto_tag_rule_is_enabled_and_disabled_with_its_tags_recalculated()
    {
        // A trade with no stop loss, which is what the NoStopLoss auto-tag rule looks for.
        var noStop = _journal.Trade(Account, Monday, stopLoss: null);
        var results = new AutoTagResultRepository(_journal.Factory);
        // The journal comes with this auto-tag rule already in it, so the test looks it up by type
        // instead of creating it.
        var ruleId = new TagRuleRepository(_journal.Factory).GetAll(Account)
            .Single(rule => rule.RuleType == TagRuleType.NoStopLoss).Id;
        var window = TestMainWindow.Build(_journal);
        var item = window.AutoTagRules.Items.Single(candidate => candidate.Id == ruleId);
        // The seeded rule starts disabled, so the trade has no auto-tag result yet.
        Assert.False(item.IsEnabled);

        await ToggleAndWaitForReload(window, () => item.IsEnabled = true);
        // Enabling the rule writes exactly one result for the trade.
        Assert.Single(results.GetActiveByTradeId(noStop));

        await ToggleAndWaitForReload(window, () => item.IsEnabled = false);
        // Disabling the rule removes that result again.
        Assert.Empty(results.GetActiveByTradeId(noStop));
    }

    /// <summary>The tags section with its add interaction answering as the tag creation dialog would for <paramref name="name"/>.</summary>
    private static TagsViewModel TagsWithAddDialog(MainWindowViewModel window, Func<string> name)
    {
        // name is read each time the dialog is opened, so a test can change it between two adds.
        var tags = window.TagsSection;
        tags.AddTagInteraction = () =>
        {
            // The dialog is built from the window's own account, groups, active tags, tag
            // repository and write gate, just as the real window fills it.
            var dialog = new TagCreationDialogViewModel(window.AccountId, window.LocalizedTagGroups,
                window.Tags.GetActive(window.AccountId), window.Tags, window.WriteGate);
            dialog.SelectedGroup = dialog.Groups.Single(group => group.Code == "pattern");
            dialog.InputName = name();
            // Creates the tag, or reuses an existing tag with an equivalent name. Result is the
            // tag handed back to the section.
            dialog.CreateOrUseCommand.Execute(null);
            return Task.FromResult(dialog.Result);
        };
        return tags;
    }

    private TagListItemViewModel Select(TagsViewModel tags, string name)
    {
        // Single throws if no tag, or more than one tag, shows that name. The ! below relies on
        // the select command having set SelectedTag.
        var item = tags.Items.Single(candidate => candidate.DisplayName == name);
        item.SelectCommand.Execute(null);
        return tags.SelectedTag!;
    }

    [Fact]
    public async Task A_tag_is_added_and_an_equivalent_name_reuses_it()
    {
        var window = TestMainWindow.Build(_journal);
        var name = "Opening drive";
        var tags = TagsWithAddDialog(window, () => name);
        // The count from before the adds, so the check below proves that only one tag was created.
        var before = window.Tags.GetAll(Account).Count;

        await tags.AddTagCommand.ExecuteAsync(null);
        Assert.Equal((Strings.MessageTagCreated, "Opening drive"), (tags.StatusMessage, tags.SelectedTag?.DisplayName));
        // Spacing, case and a hyphen differ from the first name, but the names are equivalent, so
        // the second add must reuse the tag.
        name = "  opening-DRIVE ";
        await tags.AddTagCommand.ExecuteAsync(null);

        Assert.Equal(before + 1, window.Tags.GetAll(Account).Count);
        // The reused tag is selected under its stored name, not under the text that was typed.
        Assert.Equal("Opening drive", tags.SelectedTag?.DisplayName);
    }

    [Fact]
    public void A_tag_is_renamed_and_archived()
    {
        var groupId = new TagRepository(_journal.Factory).GetGroups().Single(group => group.Code == "pattern").Id;
        new TagRepository(_journal.Factory).Create(Account, groupId, "Breakout");
        var tags = TestMainWindow.Build(_journal).TagsSection;

        Select(tags, "Breakout");
        tags.Name = "Range breakout";
        tags.RenameCommand.Execute(null);
        Assert.Equal((Strings.MessageTagRenamed, "Range breakout"), (tags.StatusMessage, tags.SelectedTag?.DisplayName));

        // Archiving hides the tag, because ShowArchived is off.
        tags.ArchiveCommand.Execute(null);
        Assert.Equal(Strings.MessageTagArchived, tags.StatusMessage);
        Assert.DoesNotContain(tags.Items, item => item.DisplayName == "Range breakout");
        // Turning ShowArchived on brings the tag back into the list, now marked as archived.
        tags.ShowArchived = true;
        Assert.True(Select(tags, "Range breakout").IsArchived);
    }

    [Fact]
    public async Task A_tag_is_deleted_when_unused_or_after_confirming_its_removal_from_trades_and_kept_while_a_rule_writes_it()
    {
        var repository = new TagRepository(_journal.Factory);
        var groupId = repository.GetGroups().Single(group => group.Code == "pattern").Id;
        // Unused is on no trade. Used is put on one trade below, so only Used should need
        // confirmation that it will be removed from trades.
        repository.Create(Account, groupId, "Unused");
        var used = repository.Create(Account, groupId, "Used");
        var trade = _journal.Trade(Account, Monday);
        repository.SetTradeTags(trade, [used]);
        var tags = TestMainWindow.Build(_journal).TagsSection;
        (string, int)? asked = null;
        // Records the tag name and the trade count it is asked about, and always confirms.
        tags.ConfirmRemoveFromTradesInteraction = (name, trades) => { asked = (name, trades); return Task.FromResult(true); };

        Select(tags, "Unused");
        await tags.DeleteCommand.ExecuteAsync(null);
        Assert.Equal(Strings.MessageTagDeleted, tags.StatusMessage);
        Select(tags, "Used");
        await tags.DeleteCommand.ExecuteAsync(null);
        // The prompt names the tag and the single trade that carries it.
        Assert.Equal(("Used", 1), asked);
        Assert.Equal(Strings.Format(Strings.MessageTagRemovedFromTrades, 1), tags.StatusMessage);
        // A trade with no tags may be missing from the map. The ?? [] treats that the same as an
        // empty list.
        Assert.Empty(repository.GetTagIdsByTradeIds([trade]).GetValueOrDefault(trade) ?? []);

        // The seeded tag an auto-tag rule writes cannot be deleted.
        var seeded = tags.Items.First(item => item.IsWrittenByARule);
        seeded.SelectCommand.Execute(null);
        // A tag written by a rule cannot be deleted. Running the command anyway must leave it
        // stored, as the next check shows.
        Assert.False(tags.CanDelete);
        await tags.DeleteCommand.ExecuteAsync(null);
        Assert.Contains(repository.GetAll(Account), tag => tag.Id == seeded.Id);
        // Both user tags are gone from the journal, not just hidden.
        Assert.DoesNotContain(repository.GetAll(Account), tag => tag.Name is "Unused" or "Used");
    }

    /// <summary>The strategies section with its form answering as the strategy dialog would.</summary>
    private static StrategiesViewModel StrategiesWithForm(MainWindowViewModel window, Func<string> name)
    {
        var strategies = window.Strategies;
        // Fills the dialog's form with the current name and a fixed description, then saves.
        // IsConfirmed is returned as the dialog's answer.
        strategies.FormInteraction = form =>
        {
            form.Name = name();
            form.Description = "First range of the day";
            form.SaveCommand.Execute(null);
            return Task.FromResult(form.IsConfirmed);
        };
        return strategies;
    }

    [Fact]
    public async Task A_strategy_is_added_and_edited()
    {
        var name = "ORB";
        var strategies = StrategiesWithForm(TestMainWindow.Build(_journal), () => name);

        await strategies.AddStrategyCommand.ExecuteAsync(null);
        // A newly added strategy becomes the selected one. Edit then works on it.
        Assert.Equal(("ORB", "First range of the day"), (strategies.SelectedStrategy?.Name, strategies.SelectedStrategy?.Description));
        name = "Opening range";
        await strategies.EditStrategyCommand.ExecuteAsync(null);

        // The edit renamed the stored strategy and did not add a second one.
        Assert.Equal("Opening range", Assert.Single(new StrategyRepository(_journal.Factory).GetAll(Account)).Name);
        Assert.Equal("Opening range", strategies.SelectedStrategyName);
    }

    [Fact]
    public void A_strategy_is_archived_and_deleted_only_while_unused()
    {
        var repository = new StrategyRepository(_journal.Factory);
        var used = repository.Create(Account, "Used");
        repository.Create(Account, "Spare");
        repository.Create(Account, "Old");
        // This trade uses Used, which keeps that strategy from being deleted.
        _journal.Trade(Account, Monday, strategyId: used);
        var strategies = TestMainWindow.Build(_journal).Strategies;
        void Pick(string name) => strategies.Items.Single(item => item.Name == name).SelectCommand.Execute(null);

        Pick("Old");
        // Old is archived only. It leaves the list but stays in the journal.
        strategies.ArchiveStrategyCommand.Execute(null);
        Pick("Spare");
        Assert.True(strategies.CanDeleteSelection);
        strategies.DeleteStrategyCommand.Execute(null);
        Pick("Used");
        // A strategy with trades cannot be deleted, and the command run next must leave it in
        // place.
        Assert.False(strategies.CanDeleteSelection);
        strategies.DeleteStrategyCommand.Execute(null);

        Assert.Equal(["Used"], strategies.Items.Select(item => item.Name));
        // Spare is deleted, Old is stored as archived, and Used is untouched. Sorting by name
        // keeps the check independent of storage order.
        Assert.Equal([("Old", true), ("Used", false)],
            repository.GetAll(Account).Select(s => (s.Name, s.IsArchived)).OrderBy(s => s.Name));
    }

    [Fact]
    public void Checklist_items_are_added_edited_made_required_moved_and_archived()
    {
        var strategyId = new StrategyRepository(_journal.Factory).Create(Account, "ORB");
        var strategies = TestMainWindow.Build(_journal).Strategies;
        // Selecting the strategy loads its checklist; new items are added to that strategy.
        strategies.Items.Single().SelectCommand.Execute(null);
        foreach (var text in new[] { "Trend up", "Range set", "Volume" })
        {
            strategies.NewChecklistItemText = text;
            strategies.AddChecklistItemCommand.Execute(null);
        }

        strategies.ChecklistItems[0].Text = "Trend is up";
        strategies.ChecklistItems[1].IsRequired = true;
        // The list [Trend is up, Range set, Volume] becomes [Trend is up, Volume, Range set].
        // Archiving the first item then leaves Volume at 0 and Range set at 1.
        strategies.ChecklistItems[2].MoveUpCommand.Execute(null);
        strategies.ChecklistItems[0].ArchiveCommand.Execute(null);

        // Stored items leave out the archived one, and their sort orders close the gap, starting
        // from 0.
        var stored = new ChecklistRepository(_journal.Factory).GetItemsForStrategy(strategyId);
        Assert.Equal([("Volume", false, 0), ("Range set", true, 1)],
            stored.Select(item => (item.Text, item.IsRequired, item.SortOrder)));
        Assert.Equal(["Volume", "Range set"], strategies.ChecklistItems.Select(item => item.Text));
    }

    [Fact]
    public async Task A_refused_write_ends_in_the_refusal_text()
    {
        var repository = new TagRepository(_journal.Factory);
        var used = repository.Create(Account, repository.GetGroups().Single(group => group.Code == "pattern").Id, "Used");
        repository.SetTradeTags(_journal.Trade(Account, Monday), [used]);
        var window = TestMainWindow.Build(_journal);
        var tags = window.TagsSection;
        // The trial ends while the confirmation is open.
        tags.ConfirmRemoveFromTradesInteraction = (_, _) =>
        {
            // The trial ends after the delete command has asked for confirmation, so the write
            // that follows meets the closed gate.
            window.WriteGate.UpdateTrial(EndedTrial);
            return Task.FromResult(true);
        };

        Select(tags, "Used");
        await tags.DeleteCommand.ExecuteAsync(null);
        // The rule is added after the trial has ended, so it must be refused too.
        window.Rules.StartAdd();
        window.Rules.NewRuleName = "Size";
        await window.Rules.AddRuleCommand.ExecuteAsync(null);

        Assert.Equal(Strings.TrialEnded, tags.FormError);
        Assert.Equal(Strings.TrialEnded, window.Rules.FormError);
        // A refused write leaves the tag stored and adds no rule.
        Assert.Contains(repository.GetAll(Account), tag => tag.Id == used);
        Assert.Empty(window.Rules.Items);
    }

    [Fact]
    public async Task An_empty_name_ends_in_the_validation_message()
    {
        // A tag must exist so that the rename below has a selection to work on.
        new TagRepository(_journal.Factory).Create(Account,
            new TagRepository(_journal.Factory).GetGroups().Single(group => group.Code == "pattern").Id, "Breakout");
        var window = TestMainWindow.Build(_journal);
        var strategies = window.Strategies;
        StrategyFormDialogViewModel? form = null;
        strategies.FormInteraction = shown =>
        {
            // The dialog is kept because the strategy's validation message is shown on the dialog,
            // not on the section.
            form = shown;
            shown.Name = "  ";
            shown.SaveCommand.Execute(null);
            return Task.FromResult(shown.IsConfirmed);
        };

        // Saving without a name, since StartAdd leaves the name empty.
        window.Rules.StartAdd();
        await window.Rules.AddRuleCommand.ExecuteAsync(null);
        Select(window.TagsSection, "Breakout");
        // A name of only spaces counts as empty.
        window.TagsSection.Name = " ";
        window.TagsSection.RenameCommand.Execute(null);
        await strategies.AddStrategyCommand.ExecuteAsync(null);

        Assert.Equal(Strings.ValidationRuleName, window.Rules.FormError);
        Assert.Equal(Strings.ValidationTagName, window.TagsSection.FormError);
        Assert.Equal(Strings.ValidationStrategyNameRequired, form?.FormError);
        // A strategy that failed validation is not added.
        Assert.Empty(strategies.Items);
    }

    [Fact]
    public async Task A_count_beyond_the_integer_range_ends_in_the_parameter_message()
    {
        var rules = TestMainWindow.Build(_journal).Rules;

        // 99999999999 is more than int.MaxValue (2147483647). It must end in the parameter
        // message, not in an exception.
        await AddRule(rules, RuleType.MaxTradesPerDay, "Count", form => form.MaxCount = "99999999999");

        Assert.Equal(Strings.ValidationRuleParam, rules.FormError);
        Assert.Empty(rules.Items);
    }

    [Fact]
    public async Task A_duplicate_name_ends_in_the_taken_message()
    {
        var repository = new TagRepository(_journal.Factory);
        var groupId = repository.GetGroups().Single(group => group.Code == "pattern").Id;
        repository.Create(Account, groupId, "Breakout");
        repository.Create(Account, groupId, "Pullback");
        var strategyRepository = new StrategyRepository(_journal.Factory);
        // ORB is archived, so it is not in the list, yet a new strategy still may not take its
        // name.
        strategyRepository.Archive(strategyRepository.Create(Account, "ORB"));
        var window = TestMainWindow.Build(_journal);
        var strategies = window.Strategies;
        StrategyFormDialogViewModel? form = null;
        strategies.FormInteraction = shown =>
        {
            form = shown;
            // Differs from ORB only in case.
            shown.Name = "orb";
            shown.SaveCommand.Execute(null);
            return Task.FromResult(shown.IsConfirmed);
        };

        Select(window.TagsSection, "Pullback");
        // Equivalent to Breakout apart from the hyphen and case. The message names the existing
        // tag as it is stored.
        window.TagsSection.Name = "break-out";
        window.TagsSection.RenameCommand.Execute(null);
        await strategies.AddStrategyCommand.ExecuteAsync(null);

        Assert.Equal(Strings.Format(Strings.ValidationTagNameTaken, "Breakout"), window.TagsSection.FormError);
        // The strategy message repeats the name as it was typed, "orb".
        Assert.Equal(Strings.Format(Strings.ValidationStrategyNameTakenArchived, "orb"), form?.FormError);
        // The refused strategy was not stored, so only the archived ORB remains.
        Assert.Single(strategyRepository.GetAll(Account));
    }
}
