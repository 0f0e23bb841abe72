/*
 * Contract for persisting account data: saving and loading all accounts, deleting one by username,
 * and migrating to encrypted storage.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Steam_Card_Farmer.Models;

namespace Steam_Card_Farmer.Services;

public interface IAccountStorage
{
    Task SaveAccountsAsync(IEnumerable<AccountData> accounts);
    Task<List<AccountData>> LoadAccountsAsync();
    Task DeleteAccountAsync(string username);
    Task MigrateToEncryptedStorageAsync();
}
