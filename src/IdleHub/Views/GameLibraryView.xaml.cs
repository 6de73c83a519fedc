/*
 * Forwards clicks on game cards to the GameLibraryViewModel commands, passing the clicked card's
 * view model as the command parameter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IdleHub.ViewModels;

namespace IdleHub.Views;

public partial class GameLibraryView : UserControl
{
    public GameLibraryView()
    {
        InitializeComponent();
    }

    private void OnFavoriteClick(object sender, MouseButtonEventArgs e)
    {
        // Does nothing unless the clicked element holds a card and this control's DataContext is
        // the library view model.
        if (sender is FrameworkElement fe && fe.DataContext is GameCardViewModel card)
            if (DataContext is GameLibraryViewModel vm)
                vm.ToggleFavoriteCommand.Execute(card);
    }

    private void OnMenuClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.ContextMenu is not null)
        {
            // Anchors the menu to the button so it opens there on a normal click, not only on
            // right-click.
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.IsOpen = true;
        }
    }

    private void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        // The menu item's DataContext is the card whose button opened the menu.
        if (sender is MenuItem mi && mi.DataContext is GameCardViewModel card)
            if (DataContext is GameLibraryViewModel vm)
                vm.RemoveGameCommand.Execute(card);
    }
}
