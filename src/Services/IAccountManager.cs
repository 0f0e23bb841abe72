/*
 * Contract for managing farming accounts: an observable account list that bound views can track,
 * plus adding, removing, starting and stopping sessions.
 */
using Steam_Card_Farmer.Models;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Threading.Tasks;

namespace Steam_Card_Farmer.Services;

public interface IAccountManager
{
    ObservableCollection<AccountSession> Accounts { get; }
    AccountSession AddAccount(string username, string password);
    void RemoveAccount(AccountSession session);
    Task StartAccountAsync(AccountSession session);
    void StopAccount(AccountSession session);
}
