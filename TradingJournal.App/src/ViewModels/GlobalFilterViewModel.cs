/*
 * Keeps the shared instrument, strategy and period filters and turns them into a subset of trades.
 * Rebuild refills both pickers from the loaded trades and puts the previous choice back, and Apply
 * runs the period filter first, then the instrument and strategy checks. Each picker change calls
 * the changed callback, except while Rebuild runs, which _rebuilding guards. The period view model
 * receives the same callback directly. Bar visibility is read from settings once at construction
 * and written back on each change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Resources;
using TradingJournal.App.Settings;
using TradingJournal.Core.Domain;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Filtros globais das telas de dados: uma barra com a lista de instrumentos, a de estratégias e o
/// período. A tela não tem passo de aplicar: escolher já dispara o aviso de mudança. Se a barra
/// fica visível ou recolhida é guardado nas preferências.
/// </summary>
public sealed partial class GlobalFilterViewModel : ObservableObject
{
    private readonly AppScopedSettings _settings;
    private readonly Action _changed;
    /// <summary>
    /// The caller's symbol extractor is used both to build the instrument list and to match trades,
    /// so both sides compare the same key.
    /// </summary>
    private readonly Func<Trade, string> _symbolOf;

    // Reconstruir as listas reescreve SelectedSymbol/SelectedStrategy, e cada escrita desses
    // pickers dispararia a notificação que as telas ouvem — durante a reconstrução ela fica calada.
    private bool _rebuilding;

    public GlobalFilterViewModel(AppScopedSettings settings, Func<Trade, string> symbolOf, Action changed)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(symbolOf);
        ArgumentNullException.ThrowIfNull(changed);
        _settings = settings;
        _symbolOf = symbolOf;
        _changed = changed;
        // The period view model calls the callback itself, bypassing PickerChanged, so its changes
        // are not muted by _rebuilding.
        Period = new PeriodFilterViewModel(changed);
        Period.PropertyChanged += (_, args) =>
        {
            // Only the period's IsFiltering is forwarded, because the combined IsFiltering here
            // depends on it.
            if (args.PropertyName == nameof(IsFiltering))
            {
                OnPropertyChanged(nameof(IsFiltering));
            }
        };

        // Nasce neutro, antes das listas existirem: o primeiro Rebuild trata de escolher o que veio.
        _selectedSymbol = new SymbolFilterOption(null, Strings.FilterAll);
        _selectedStrategy = new StrategyFilterOption(null, false, Strings.FilterAll);
        // RestoreVisible sets the field directly, so reading the preference doesn't immediately
        // save it back.
        RestoreVisible();
    }

    /// <summary>
    /// As opções da lista de instrumentos: a primeira é "Todos", e as demais vêm uma por
    /// instrumento distinto presente nas operações, em ordem alfabética.
    /// </summary>
    public ObservableCollection<SymbolFilterOption> Symbols { get; } = new();

    /// <summary>
    /// As opções da lista de estratégias: a primeira é "Todas", depois uma por estratégia distinta
    /// presente nas operações, em ordem alfabética, e por último "sem estratégia" quando há
    /// operação sem estratégia.
    /// </summary>
    public ObservableCollection<StrategyFilterOption> Strategies { get; } = new();

    /// <summary>O recorte de período.</summary>
    public PeriodFilterViewModel Period { get; }

    private void PickerChanged()
    {
        if (!_rebuilding)
        {
            _changed();
        }

        // IsFiltering is raised even during a rebuild, so the indicator stays in step when a
        // selection falls back to "All".
        OnPropertyChanged(nameof(IsFiltering));
    }

    /// <summary>Se algum dos três filtros está restringindo.</summary>
    public bool IsFiltering
        => SelectedSymbol?.Symbol is not null
           || SelectedStrategy is { StrategyId: not null } or { WithoutStrategy: true }
           || Period.IsFiltering;

    [ObservableProperty] private SymbolFilterOption _selectedSymbol;

    [ObservableProperty] private StrategyFilterOption _selectedStrategy;

    partial void OnSelectedSymbolChanged(SymbolFilterOption value) => PickerChanged();

    partial void OnSelectedStrategyChanged(StrategyFilterOption value) => PickerChanged();

    private bool _isBarVisible;

    /// <summary>Mostra ou recolhe a barra; a escolha fica guardada nas preferências.</summary>
    public bool IsBarVisible
    {
        get => _isBarVisible;
        set
        {
            // When SetProperty returns false the value didn't change, so nothing is saved and the
            // tip isn't re-raised.
            if (!SetProperty(ref _isBarVisible, value))
            {
                return;
            }

            // bool.ToString writes "True" or "False", which bool.TryParse in RestoreVisible reads
            // back.
            _settings.Set("ui.filters_visible", value.ToString());
            OnPropertyChanged(nameof(ToggleTip));
        }
    }

    /// <summary>A dica do botão que mostra ou esconde a barra.</summary>
    public string ToggleTip => IsBarVisible ? Strings.ActionHideFilters : Strings.ActionShowFilters;

    [RelayCommand]
    private void ToggleBar() => IsBarVisible = !IsBarVisible;

    private void RestoreVisible()
    {
        // Sem a chave atual, vale a preferência antiga das telas de operações. Inválido, é
        // preferência ausente.
        var stored = _settings.Get("ui.filters_visible") ?? _settings.Get("ui.trades.filters_visible");
        // A missing or unparsable value leaves the bar at its default of false, hidden.
        if (stored is not null && bool.TryParse(stored, out var visible))
        {
            _isBarVisible = visible;
        }
    }

    /// <summary>Operações que passam por todos os filtros e pelo período, na ordem recebida.</summary>
    public IReadOnlyList<Trade> Apply(IReadOnlyList<Trade> all)
    {
        ArgumentNullException.ThrowIfNull(all);
        // ToList fixes the result, so later filter changes don't alter a list that was already
        // returned.
        return Period.Apply(all).Where(Matches).ToList();
    }

    private bool Matches(Trade trade)
    {
        var symbol = SelectedSymbol?.Symbol;
        if (symbol is not null && _symbolOf(trade) != symbol)
        {
            return false;
        }

        var strategy = SelectedStrategy;
        if (strategy is null)
        {
            // Sem escolha nenhuma, a operação passa.
            return true;
        }

        if (strategy.WithoutStrategy)
        {
            // The "without strategy" option keeps only trades whose StrategyId is null.
            return trade.StrategyId is null;
        }

        // "All" has a null StrategyId, so the pattern fails and every trade passes. For example,
        // option 3 keeps trades with StrategyId 3 and rejects trades whose StrategyId is null.
        return strategy.StrategyId is not int id || trade.StrategyId == id;
    }

    /// <summary>
    /// Reconstrói as listas de instrumentos e estratégias presentes em <paramref name="all"/> e
    /// reconduz a escolha anterior a uma entrada que ainda exista; sem ela, volta à primeira opção.
    /// </summary>
    /// <param name="all">Todas as operações carregadas, antes dos filtros.</param>
    /// <param name="strategiesById">Tabela de estratégias, para o nome de cada uma.</param>
    public void Rebuild(IReadOnlyList<Trade> all, IReadOnlyDictionary<int, Strategy> strategiesById)
    {
        ArgumentNullException.ThrowIfNull(all);
        ArgumentNullException.ThrowIfNull(strategiesById);

        // The current choices are captured before the collections are replaced, because replacing
        // them can overwrite the selections.
        var chosenSymbol = SelectedSymbol?.Symbol;
        var chosenStrategy = SelectedStrategy;

        var symbols = new List<SymbolFilterOption> { new(null, Strings.FilterAll) };
        // Distinct uses the default string equality, and only the ordering is culture-aware.
        symbols.AddRange(all.Select(_symbolOf)
            .Distinct()
            .OrderBy(symbol => symbol, StringComparer.CurrentCulture)
            .Select(symbol => new SymbolFilterOption(symbol, symbol)));

        // Só entram estratégias usadas por alguma operação e presentes na tabela; "sem estratégia"
        // vem por último, quando alguma operação não tem estratégia.
        var strategies = new List<StrategyFilterOption> { new(null, false, Strings.FilterAll) };
        // Ids missing from strategiesById are dropped, so such trades can be reached only through
        // "All".
        strategies.AddRange(all.Select(trade => trade.StrategyId).OfType<int>().Distinct()
            .Select(id => (id, name: strategiesById.TryGetValue(id, out var strategy) ? strategy.Name : null))
            .Where(pair => pair.name is not null)
            .OrderBy(pair => pair.name, StringComparer.CurrentCulture)
            .Select(pair => new StrategyFilterOption(pair.id, false, pair.name!)));
        if (all.Any(trade => trade.StrategyId is null))
        {
            strategies.Add(new StrategyFilterOption(null, true, Strings.FilterWithoutStrategy));
        }

        // Replacing the items and reassigning the selections write SelectedSymbol and
        // SelectedStrategy. The flag keeps those writes from calling _changed, and finally resets
        // it even if something throws.
        _rebuilding = true;
        try
        {
            ReplaceIfChanged(Symbols, symbols);
            ReplaceIfChanged(Strategies, strategies);

            // Symbols[0] is always the "All" option. For example, if "ABC" was chosen but no
            // longer appears in the trades, the picker falls back to "All".
            SelectedSymbol = Symbols.FirstOrDefault(option => option.Symbol == chosenSymbol) ?? Symbols[0];
            // Both StrategyId and WithoutStrategy are compared, because "All" and "without
            // strategy" both carry a null id.
            SelectedStrategy = Strategies.FirstOrDefault(option =>
                chosenStrategy is not null
                && option.StrategyId == chosenStrategy.StrategyId
                && option.WithoutStrategy == chosenStrategy.WithoutStrategy) ?? Strategies[0];
        }
        finally
        {
            _rebuilding = false;
        }
    }

    // Recriar os itens a cada recarga faz o item que a lista do Avalonia ainda lembra sumir.
    // Lista que não mudou não mexe, para a fonte da escolha não trocar à toa.
    private static void ReplaceIfChanged<T>(ObservableCollection<T> target, IReadOnlyList<T> wanted)
    {
        // This compares with the default equality of T, so the lists are rebuilt only when some
        // item differs by that equality.
        if (target.SequenceEqual(wanted))
        {
            return;
        }

        target.Clear();
        foreach (var item in wanted)
        {
            target.Add(item);
        }
    }
}
