/*
 * Runs each repository's SQL against a freshly migrated journal file: trades with executions, tags
 * and merges, checklists and their answers, violations and auto-tag results with dismissals,
 * attachments and the screenshot backfill, account deletion and account copy.
 */
using Dapper;
using TradingJournal.Core.Discipline;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Tagging;
using TradingJournal.Data;
using TradingJournal.Data.Migrations;
using TradingJournal.Data.Repositories;

namespace TradingJournal.Tests.Data;

public sealed class RepositoryTests : IDisposable
{
    /// <summary>
    /// 15:00 UTC is 10:00 in New York on this Monday.
    /// </summary>
    private static readonly DateTimeOffset Monday = new(2024, 3, 4, 15, 0, 0, TimeSpan.Zero);

    private readonly TestJournal _journal = new();

    public void Dispose() => _journal.Dispose();

    /// <summary>
    /// Every service is built on repositories that share the one journal factory, so they see each
    /// other's writes.
    /// </summary>
    private DisciplineService Discipline() => new(
        new TradeRepository(_journal.Factory), new DisciplineRuleRepository(_journal.Factory),
        new RuleViolationRepository(_journal.Factory), new TagRepository(_journal.Factory),
        new ChecklistRepository(_journal.Factory));

    private AutoTagService AutoTags() => new(
        new TradeRepository(_journal.Factory), new TagRuleRepository(_journal.Factory),
        new AutoTagResultRepository(_journal.Factory));

    [Fact]
    public void TradeKeepsItsExecutionRolesAndMergedTagsResolveToTheTarget()
    {
        var accountId = _journal.DefaultAccountId;
        var tradeId = _journal.Trade(accountId, Monday);
        var executions = new ExecutionRepository(_journal.Factory);
        // The entry is inserted before the exit. Reading back must return that order with each
        // role kept.
        foreach (var role in new[] { ExecutionRole.Entry, ExecutionRole.Exit })
        {
            executions.Insert(new Execution
            {
                TradeId = tradeId, AccountId = accountId, InstrumentId = _journal.Instrument("ES").Id,
                Side = role == ExecutionRole.Entry ? "buy" : "sell", Role = role, Quantity = 1, Price = 5000,
                ExecutedAt = Monday, ExternalId = "x-" + role, CreatedAt = Monday,
            });
        }

        Assert.Equal([ExecutionRole.Entry, ExecutionRole.Exit], executions.GetByTradeId(tradeId).Select(e => e.Role));
        Assert.Equal(TradeStatus.Closed, new TradeRepository(_journal.Factory).GetById(tradeId)!.Status);

        var tags = new TagRepository(_journal.Factory);
        var fomo = tags.Create(accountId, 4, "FOMO");
        var greed = tags.Create(accountId, 4, "Greed");
        tags.SetTradeTags(tradeId, [fomo]);
        // After fomo is merged into greed, the trade's stored link to fomo is reported as greed.
        tags.Merge(fomo, greed);

        Assert.Equal([greed], tags.GetTagIdsByTradeIds([tradeId])[tradeId]);
        Assert.Equal(new TagUsage(0, 0, 1), tags.CountUsage(greed));
        // Delete returns false for greed.
        Assert.False(tags.Delete(greed));
        // Merging greed back into fomo throws, since fomo already points at greed.
        Assert.Throws<InvalidOperationException>(() => tags.Merge(greed, fomo));
    }

    [Fact]
    public void ChecklistCountsFollowTheLiveRequiredItemsOfTheTradesStrategy()
    {
        var accountId = _journal.DefaultAccountId;
        var strategyId = new StrategyRepository(_journal.Factory).Create(accountId, "Breakout");
        var checklists = new ChecklistRepository(_journal.Factory);
        // Two of the three items are required. "Calm" is optional and plays no part in the counts.
        var trend = checklists.AddItem(strategyId, "Trend agrees", true, 0);
        var level = checklists.AddItem(strategyId, "At a level", true, 1);
        checklists.AddItem(strategyId, "Calm", false, 2);
        var tradeId = _journal.Trade(accountId, Monday);

        // The bulk edit sets the strategy and writes the answers inside its own transaction.
        new BulkTradeEditService(_journal.Factory).Apply(accountId, [tradeId],
            new BulkTradeEdit { Strategy = new StrategyChange(strategyId, [(trend, true), (level, false)]) });

        // Answering level false leaves the trade incomplete. Trend, answered true, is the only
        // required item satisfied.
        Assert.Equal((2, 1, 2), checklists.GetRequiredItemCounts([tradeId])[tradeId]);
        Assert.False(checklists.GetCompletionForTrades([tradeId])[tradeId]);
        // Each answer keeps a snapshot of the item text as it was when answered.
        Assert.Equal("At a level", checklists.GetResultsForTrade(tradeId).Single(r => r.ChecklistItemId == level).ItemTextSnapshot);

        // Archiving hides level from the strategy's item list. The counts then cover only trend,
        // answered true, so the trade becomes complete.
        checklists.ArchiveItem(level);

        Assert.Equal(2, checklists.GetItemsForStrategy(strategyId).Count);
        Assert.Equal((1, 1, 1), checklists.GetRequiredItemCounts([tradeId])[tradeId]);
        Assert.True(checklists.GetCompletionForTrades([tradeId])[tradeId]);
    }

    [Fact]
    public void DismissedViolationStaysDismissedWhenTheTradeIsEvaluatedAgain()
    {
        var accountId = _journal.DefaultAccountId;
        var rules = new DisciplineRuleRepository(_journal.Factory);
        var ruleId = rules.Insert(new DisciplineRule
        {
            AccountId = accountId, RuleType = RuleType.MaxPositionSize, Name = "Max size",
            Params = new MaxPositionSizeParams(1), Severity = "critical",
        });
        // A quantity of 2 exceeds the rule's limit of 1, so evaluation must record one violation
        // with that detail.
        var tradeId = _journal.Trade(accountId, Monday, quantity: 2);
        var violations = new RuleViolationRepository(_journal.Factory);
        var discipline = Discipline();

        discipline.EvaluateSingle(tradeId);

        var active = Assert.Single(violations.GetActiveByTradeId(tradeId));
        Assert.Equal(new MaxPositionSizeDetail(2, 1), active.Detail);
        // ToSeveritiesByTradeId groups the active violations' severities by trade.
        Assert.Equal(new HashSet<string> { "critical" },
            RuleViolationRepository.ToSeveritiesByTradeId(violations.GetActiveViolations(accountId))[tradeId]);

        violations.Dismiss(active.Id);
        // Re-evaluating after a dismissal must not bring back an active violation for the same
        // rule and trade.
        discipline.EvaluateSingle(tradeId);

        Assert.Empty(violations.GetActiveViolations(accountId));
        // Dismissed violations are listed with the trade's instrument symbol.
        Assert.Equal("ES", Assert.Single(violations.GetAllDismissed(accountId)).InstrumentSymbol);

        violations.Restore(active.Id);
        Assert.Single(violations.GetActiveByTradeId(tradeId));
        // Restore makes the violation active again, and the rule counts one trade with violations.
        Assert.Equal(1, rules.CountTradesWithViolations(ruleId));

        rules.Delete(ruleId);
        // Deleting the rule also takes its violations out of the active list.
        Assert.Empty(violations.GetActiveViolations(accountId));
    }

    [Fact]
    public void DismissedAutoTagResultStaysDismissedWhenTheTradeIsEvaluatedAgain()
    {
        var accountId = _journal.DefaultAccountId;
        var tagRules = new TagRuleRepository(_journal.Factory);
        var noStop = tagRules.GetAll(accountId).Single(rule => rule.RuleType == TagRuleType.NoStopLoss);
        // The seeded no-stop-loss rule is switched on here before the trade is evaluated.
        tagRules.Update(noStop with { IsEnabled = true });
        // A trade with no stop loss is what the rule reacts to.
        var tradeId = _journal.Trade(accountId, Monday, stopLoss: null);
        var results = new AutoTagResultRepository(_journal.Factory);
        var tags = new TagRepository(_journal.Factory);
        var autoTags = AutoTags();

        autoTags.EvaluateSingle(tradeId);

        var result = Assert.Single(results.GetActiveByTradeId(tradeId));
        Assert.IsType<NoStopLossDetail>(result.Detail);
        // The rule's tag shows up among the trade's effective tags, although no tag was set on the
        // trade by hand.
        Assert.Equal([noStop.TagId], tags.GetEffectiveTagIdsByTradeIds([tradeId])[tradeId]);

        results.Dismiss(result.Id);
        // Re-evaluating after a dismissal must not create a fresh active result.
        autoTags.EvaluateSingle(tradeId);

        Assert.Empty(results.GetTradeIdsWithActiveResults(accountId));
        // With the only result dismissed, the trade has no entry at all in the effective-tag map.
        Assert.False(tags.GetEffectiveTagIdsByTradeIds([tradeId]).ContainsKey(tradeId));
        Assert.Equal(tradeId, Assert.Single(results.GetAllDismissed(accountId)).TradeId);

        results.Restore(result.Id);
        Assert.Equal([tradeId], results.GetTradeIdsWithActiveResults(accountId));
    }

    [Fact]
    public void BackfillMovesScreenshotFilesIntoTheJournal()
    {
        // This journal stops at version 21, where attachment rows still point at files on disk.
        using var journal = new TestJournal(version: 21);
        var tradeId = journal.Trade(journal.DefaultAccountId, Monday);
        var image = new byte[] { 1, 2, 3 };
        Directory.CreateDirectory(Path.Combine(journal.Directory, "attachments", tradeId.ToString()));
        File.WriteAllBytes(Path.Combine(journal.Directory, "attachments", tradeId.ToString(), "a.png"), image);
        using (var connection = journal.Factory.Open())
        {
            connection.Execute(
                "INSERT INTO attachments (trade_id, role, relative_path, created_at) VALUES (@tradeId, 'entry', @path, '2024-03-04T15:00:00Z');",
                new { tradeId, path = $"{tradeId}/a.png" });
        }

        // The thumbnail function here reverses the bytes, so the stored thumbnail can be told
        // apart from the image. Migration to the latest version runs only after the backfill.
        var result = new AttachmentBackfill(journal.Factory, bytes => [.. bytes.Reverse()]).Run();
        using (var connection = journal.Factory.Open())
            new MigrationRunner().Migrate(connection);

        Assert.Equal(new AttachmentBackfillResult(1, true), result);
        // The backfill removes the attachments folder once its files are in the journal.
        Assert.False(Directory.Exists(Path.Combine(journal.Directory, "attachments")));
        var repository = new AttachmentRepository(journal.Factory);
        var attachment = Assert.Single(repository.GetByTradeId(tradeId));
        Assert.Equal(AttachmentRole.Entry, attachment.Role);
        // The image is stored as the file's own bytes, and the thumbnail as their reverse.
        Assert.Equal(image, repository.GetImage(attachment.Id));
        Assert.Equal(new byte[] { 3, 2, 1 }, repository.GetThumbnail(attachment.Id));

        var service = new AttachmentService(repository);
        service.Add(tradeId, [9, 9], [9], AttachmentRole.Exit, "b.png");
        // A second exit attachment on the same trade is refused.
        Assert.Throws<InvalidOperationException>(() => service.Add(tradeId, [9, 9], [9], AttachmentRole.Exit, "c.png"));
        Assert.Equal([tradeId], service.GetTradeIdsWithAttachments(journal.DefaultAccountId));
    }

    [Fact]
    public void DeletingAnAccountRemovesWhatItsCountsPromised()
    {
        var accounts = new AccountRepository(_journal.Factory);
        // A lower-case currency code is accepted.
        var accountId = accounts.Create("Second", "usd");
        new StrategyRepository(_journal.Factory).Create(accountId, "Breakout");
        new DisciplineRuleRepository(_journal.Factory).Insert(new DisciplineRule
        {
            AccountId = accountId, RuleType = RuleType.MaxPositionSize, Name = "Max size",
            Params = new MaxPositionSizeParams(1),
        });
        var tradeId = _journal.Trade(accountId, Monday, quantity: 2);
        new AttachmentService(new AttachmentRepository(_journal.Factory)).Add(tradeId, [1], [1], AttachmentRole.Entry, null);
        // Evaluating the trade over its size limit creates the violation the deletion counts
        // include.
        Discipline().EvaluateSingle(tradeId);

        // The counts report what deletion will remove, including the seeded tag rules every
        // account gets.
        Assert.Equal(new AccountDeletionCounts(1, 1, AccountSeeder.RuleCount, 1, 1), accounts.CountForDeletion(accountId));

        accounts.Delete(accountId);

        Assert.Null(accounts.GetById(accountId));
        Assert.Null(new TradeRepository(_journal.Factory).GetById(tradeId));
        // The default account cannot be deleted.
        Assert.Throws<InvalidOperationException>(() => accounts.Delete(_journal.DefaultAccountId));
    }

    [Fact]
    public void AccountCopyTakesStrategiesTagsAndTradesOnce()
    {
        var accounts = new AccountRepository(_journal.Factory);
        var sourceId = _journal.DefaultAccountId;
        var targetId = accounts.Create("Target", "USD");
        var strategyId = new StrategyRepository(_journal.Factory).Create(sourceId, "Breakout");
        new ChecklistRepository(_journal.Factory).AddItem(strategyId, "Trend agrees", true, 0);
        var tags = new TagRepository(_journal.Factory);
        var fomo = tags.Create(sourceId, 4, "FOMO");
        var tradeId = _journal.Trade(sourceId, Monday, strategyId: strategyId);
        tags.SetTradeTags(tradeId, [fomo]);
        new ExecutionRepository(_journal.Factory).Insert(new Execution
        {
            TradeId = tradeId, AccountId = sourceId, InstrumentId = _journal.Instrument("ES").Id, Side = "buy",
            Role = ExecutionRole.Entry, Quantity = 1, Price = 5000, ExecutedAt = Monday, ExternalId = "e1",
            CreatedAt = Monday,
        });
        var trades = new TradeRepository(_journal.Factory);
        var discipline = Discipline();
        var copy = new AccountCopyService(_journal.Factory, accounts,
            new AccountService(accounts, trades, new AppSettingsRepository(_journal.Factory), discipline),
            discipline, AutoTags());
        // Inventory lists what the source holds for copying. ES appears with one trade.
        var inventory = copy.Inventory(sourceId, targetId);
        var day = trades.GetById(tradeId)!.TradingDay;
        var options = new AccountCopyOptions
        {
            Strategies = [strategyId],
            Tags = [fomo],
            Trades = new TradeSelection(day, day, [_journal.Instrument("ES").Id]),
        };

        Assert.Equal(new CopyInstrumentItem(_journal.Instrument("ES").Id, "ES", 1), Assert.Single(inventory.Instruments));
        // Tag group 4 has the code "emotion".
        Assert.Contains(inventory.Tags, tag => tag.Id == fomo && tag.GroupCode == "emotion");

        var first = copy.Copy(sourceId, targetId, options);
        // Running the same copy twice checks that nothing is duplicated.
        var second = copy.Copy(sourceId, targetId, options);

        Assert.Equal(new AccountCopyResult(new(1, 0), new(1, 0), new(1, 0), CopyCount.None, CopyCount.None), first);
        // In the first run each of strategies, tags and trades counts one copied. In the second
        // each counts one already present and nothing new is copied, so the target still holds a
        // single trade and strategy.
        Assert.Equal(new AccountCopyResult(new(0, 1), new(0, 1), new(0, 1), CopyCount.None, CopyCount.None), second);
        var copied = Assert.Single(trades.GetAll(targetId));
        var targetStrategy = Assert.Single(new StrategyRepository(_journal.Factory).GetAll(targetId));
        // The copied trade points at the target's own strategy, not the source one, and the
        // strategy brings its checklist item along.
        Assert.Equal(targetStrategy.Id, copied.StrategyId);
        Assert.Single(new ChecklistRepository(_journal.Factory).GetItemsForStrategy(targetStrategy.Id));
        var targetTag = tags.GetAll(targetId).Single(tag => tag.Name == "FOMO");
        // The copied trade's tag is the target account's FOMO tag.
        Assert.Equal([targetTag.Id], tags.GetTagIdsByTradeIds([copied.Id])[copied.Id]);
    }
}
