/*
 * Wraps one GameDefinition as a display card, deriving fallback text and turning user actions into
 * events. Description, Domain and IconText fall back to a fixed text, the raw address, or the
 * uppercased first letter of the name when the stored value is blank or unparsable. Only
 * IsFavorite writes to the shared model; the other actions just raise events for the owner.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using IdleHub.Models;

namespace IdleHub.ViewModels;

public sealed class GameCardViewModel : ObservableObject
{
    public GameCardViewModel(GameDefinition game)
    {
        Game = game;
    }

    public GameDefinition Game { get; }

    public string Name => Game.Name;

    public string Description =>
        string.IsNullOrWhiteSpace(Game.Description) ? "Jogo web" : Game.Description;

    public string Domain => Uri.TryCreate(Game.StartUrl, UriKind.Absolute, out var uri)
        ? uri.Host
        : Game.StartUrl;

    public string IconText =>
        string.IsNullOrWhiteSpace(Game.IconText)
            ? Game.Name.Substring(0, 1).ToUpperInvariant()
            : Game.IconText;

    public bool IsFavorite
    {
        get => Game.IsFavorite;
        set
        {
            // Setting the same value returns early, so UpdatedAt and notifications stay untouched.
            if (Game.IsFavorite == value)
            {
                return;
            }

            Game.IsFavorite = value;
            Game.UpdatedAt = DateTimeOffset.UtcNow;
            OnPropertyChanged();
        }
    }

    public event EventHandler? FavoriteChanged;
    public event EventHandler? OpenRequested;
    public event EventHandler? NewAccountRequested;
    public event EventHandler? RemoveRequested;

    public void ToggleFavorite()
    {
        IsFavorite = !IsFavorite;
        FavoriteChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Open()
    {
        OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    public void NewAccount()
    {
        NewAccountRequested?.Invoke(this, EventArgs.Empty);
    }

    public void Remove()
    {
        RemoveRequested?.Invoke(this, EventArgs.Empty);
    }
}
