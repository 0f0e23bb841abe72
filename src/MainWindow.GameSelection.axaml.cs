/*
 * Opens a modal game-selection dialog for an account session, and lets a double-tap on an account
 * start that edit through the account's command. The dialog's view model gets the session, the
 * matching account's Steam service and the toast manager.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using SukiUI.Controls;
using Steam_Card_Farmer.Models;
using Steam_Card_Farmer.ViewModels;
using Steam_Card_Farmer.Views;

namespace Steam_Card_Farmer
{
    public partial class MainWindow : SukiWindow
    {
        private async void OnShowGameSelectionRequested(object? sender, AccountSession session)
        {
            if (DataContext is not MainViewModel mainVM) return;
            
            // We need the SteamService to fetch games.
            var steamService = mainVM.Accounts.FirstOrDefault(x => x.AccountName == session.AccountName)?.SteamService;
            
            var modal = new GameSelectionViewModel(session, steamService, mainVM.ToastManager);
            // Each save request rewrites every account's saved model, not only this session's.
            modal.RequestSave += async (_, _) => await mainVM.AccountService.SaveAccountsAsync(mainVM.Accounts.Select(x => x.GetModelForSaving()));

            var window = new GameSelectionWindow { DataContext = modal };
            
            // Blocks this handler until the dialog closes.
            await window.ShowDialog(this);
        }
        
        private void OnAccountDoubleTapped(object? sender, TappedEventArgs e)
        {
            if (sender is Control control && control.DataContext is AccountViewModel vm)
            {
                // Trigger edit if the command allows it
                if (vm.EditGameSelectionCommand.CanExecute(null))
                {
                    vm.EditGameSelectionCommand.Execute(null);
                }
            }
        }
    }
}
