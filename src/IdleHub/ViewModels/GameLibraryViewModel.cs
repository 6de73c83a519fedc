/*
 * Keeps the game list loaded from the store and projects it into VisibleGames as cards for the
 * current section and search text. Each mutation saves the whole list through the store and then
 * calls Refresh, which rebuilds every card. Changes to SearchText or Section also call Refresh
 * through the generated change hooks. Card actions are re-raised as this object's events carrying
 * the card, leaving their handling to the listener.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IdleHub.Models;
using IdleHub.Services;

namespace IdleHub.ViewModels;

public sealed partial class GameLibraryViewModel : ObservableObject
{
    private readonly IGameDefinitionStore _store;
    private readonly List<GameDefinition> _games = [];
    /// <summary>
    /// Ordered ids set by SetRecent; ids with no matching game are skipped when the Recent section
    /// is listed.
    /// </summary>
    private List<string> _recentGameIds = [];

    public ObservableCollection<GameCardViewModel> VisibleGames { get; } = [];

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private WorkspaceSection section = WorkspaceSection.Games;

    public GameLibraryViewModel(IGameDefinitionStore store)
    {
        _store = store;
        Load();
    }

    public event EventHandler? AddGameRequested;
    public event EventHandler<GameCardViewModel>? OpenRequested;
    public event EventHandler<GameCardViewModel>? NewAccountRequested;
    public event EventHandler<GameCardViewModel>? RemoveRequested;

    /// <summary>
    /// True only when nothing is shown and no search is active; an empty search result is reported
    /// by HasSearchResults instead.
    /// </summary>
    public bool IsEmpty => VisibleGames.Count == 0 && string.IsNullOrWhiteSpace(SearchText);

    public string EmptyMessage => Section switch
    {
        WorkspaceSection.Favorites => "Você ainda não adicionou favoritos.",
        WorkspaceSection.Recent => "Nenhum jogo aberto recentemente.",
        _ => "Nenhum jogo na biblioteca",
    };

    public bool HasSearchResults => !string.IsNullOrWhiteSpace(SearchText) && VisibleGames.Count == 0;

    public bool ShowAddGame => Section is WorkspaceSection.Games or WorkspaceSection.Favorites;

    [RelayCommand]
    private void AddGame()
    {
        AddGameRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void OpenGame(GameCardViewModel card)
    {
        if (card is not null)
        {
            OpenRequested?.Invoke(this, card);
        }
    }

    [RelayCommand]
    private void NewAccount(GameCardViewModel card)
    {
        if (card is not null)
        {
            NewAccountRequested?.Invoke(this, card);
        }
    }

    [RelayCommand]
    private void ToggleFavorite(GameCardViewModel card)
    {
        if (card is null)
        {
            return;
        }

        // The card changes the shared GameDefinition, so saving _games persists it; after Refresh
        // this card object is no longer in VisibleGames.
        card.ToggleFavorite();
        _store.SaveGames(_games);
        Refresh();
    }

    [RelayCommand]
    private void RemoveGame(GameCardViewModel card)
    {
        if (card is not null)
        {
            RemoveRequested?.Invoke(this, card);
        }
    }

    public void Load()
    {
        // Replaces rather than merges the list; the constructor calls it so VisibleGames is filled
        // once construction finishes.
        _games.Clear();
        _games.AddRange(_store.LoadGames());
        Refresh();
    }

    public void Add(GameDefinition game)
    {
        _games.Add(game);
        _store.SaveGames(_games);
        Refresh();
    }

    public void RemoveCard(GameCardViewModel card)
    {
        _games.Remove(card.Game);
        _store.SaveGames(_games);
        Refresh();
    }

    public GameDefinition? Find(string id)
    {
        return _games.FirstOrDefault(game => game.Id == id);
    }

    public IReadOnlyList<GameDefinition> Games => _games;

    public void Refresh()
    {
        var query = SearchText.Trim();
        // Recent keeps the order of _recentGameIds, and OfType drops ids Find cannot resolve, such
        // as a removed game.
        IEnumerable<GameDefinition> source = Section switch
        {
            WorkspaceSection.Favorites => _games.Where(game => game.IsFavorite),
            WorkspaceSection.Recent => _recentGameIds.Select(Find).OfType<GameDefinition>(),
            _ => _games,
        };

        var filtered = source.Where(game =>
            string.IsNullOrWhiteSpace(query) ||
            game.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
            game.Description.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
            (Uri.TryCreate(game.StartUrl, UriKind.Absolute, out var uri) &&
             uri.Host.Contains(query, StringComparison.CurrentCultureIgnoreCase))).ToList();

        VisibleGames.Clear();
        foreach (var game in filtered)
        {
            AddCard(game);
        }

        // These computed properties depend on VisibleGames, SearchText or Section and raise no
        // change notification of their own.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasSearchResults));
        OnPropertyChanged(nameof(EmptyMessage));
        OnPropertyChanged(nameof(ShowAddGame));
    }

    public void SetRecent(IEnumerable<string> gameIds)
    {
        // ToList copies the ids; outside the Recent section the new list takes effect on the next
        // Refresh.
        _recentGameIds = gameIds.ToList();
        if (Section == WorkspaceSection.Recent)
        {
            Refresh();
        }
    }

    private void AddCard(GameDefinition game)
    {
        var card = new GameCardViewModel(game);
        // Persists and rebuilds the cards, so a card unfavorited in the Favorites section
        // disappears.
        card.FavoriteChanged += (_, _) =>
        {
            _store.SaveGames(_games);
            Refresh();
        };
        card.OpenRequested += (_, _) => OpenRequested?.Invoke(this, card);
        card.NewAccountRequested += (_, _) => NewAccountRequested?.Invoke(this, card);
        card.RemoveRequested += (_, _) => RemoveRequested?.Invoke(this, card);
        VisibleGames.Add(card);
    }

    partial void OnSearchTextChanged(string value)
    {
        Refresh();
    }

    partial void OnSectionChanged(WorkspaceSection value)
    {
        Refresh();
    }
}
