/*
 * Stores the account list as AES-CBC encrypted JSON in accounts.dat. The 16-byte IV is written in
 * front of the ciphertext, and a random 32-byte key kept in accounts.key is created on first use.
 * Every save rewrites the whole file, and deleting an account loads, filters and saves. Migration
 * merges a plain accounts.json into the encrypted list, keeping the stored entry when a username
 * clashes, and then deletes the plain file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Steam_Card_Farmer.Models;

namespace Steam_Card_Farmer.Services;

/// <summary>
/// 加密保存账户（AES，密钥首次生成后保存在应用数据目录）
/// </summary>
public class AccountStorage : IAccountStorage
{
    private static readonly string DataFile = Path.Combine(AppConstants.AppDataFolder, "accounts.dat");
    private static readonly string KeyFile = Path.Combine(AppConstants.AppDataFolder, "accounts.key");
    private static readonly string PlainFile = Path.Combine(AppConstants.AppDataFolder, "accounts.json");

    /// <summary>
    /// 保存全部账户
    /// </summary>
    public async Task SaveAccountsAsync(IEnumerable<AccountData> accounts)
    {
        using var aes = Aes.Create();
        aes.Key = await GetKeyAsync();
        var list = accounts.ToList();
        // The new Aes instance's random IV is prepended so that loading can split it off as the
        // first 16 bytes.
        var data = aes.IV.Concat(aes.EncryptCbc(JsonSerializer.SerializeToUtf8Bytes(list), aes.IV)).ToArray();
        await File.WriteAllBytesAsync(DataFile, data);
        LogService.Instance.Log($"已保存 {list.Count} 个账户: {string.Join(", ", list.Select(a => a.Username))}");
    }

    /// <summary>
    /// 读取全部账户（文件不存在时为空）
    /// </summary>
    public async Task<List<AccountData>> LoadAccountsAsync()
    {
        if (!File.Exists(DataFile)) return new List<AccountData>();
        var data = await File.ReadAllBytesAsync(DataFile);
        using var aes = Aes.Create();
        aes.Key = await GetKeyAsync();
        // Splits the layout written by SaveAccountsAsync: the IV is the first 16 bytes and the
        // ciphertext is the rest.
        var plain = aes.DecryptCbc(data[16..], data[..16]);
        return JsonSerializer.Deserialize<List<AccountData>>(plain) ?? new List<AccountData>();
    }

    /// <summary>
    /// 删除一个账户
    /// </summary>
    public async Task DeleteAccountAsync(string username)
    {
        var accounts = await LoadAccountsAsync();
        // Saves only when an entry matched, so deleting an unknown username leaves the file
        // untouched.
        if (accounts.RemoveAll(a => a.Username == username) > 0)
        {
            await SaveAccountsAsync(accounts);
        }
    }

    /// <summary>
    /// 把旧版明文账户文件转为加密文件并删除明文文件
    /// </summary>
    public async Task MigrateToEncryptedStorageAsync()
    {
        if (!File.Exists(PlainFile)) return;
        var accounts = JsonSerializer.Deserialize<List<AccountData>>(await File.ReadAllTextAsync(PlainFile)) ?? new();
        var stored = await LoadAccountsAsync();
        await SaveAccountsAsync(stored.Concat(accounts.Where(a => stored.All(s => s.Username != a.Username))));
        File.Delete(PlainFile);
        LogService.Instance.Log($"已将 {accounts.Count} 个账户迁移到加密存储");
    }

    private static async Task<byte[]> GetKeyAsync()
    {
        // The key is created only once. Replacing or deleting this file leaves an existing
        // accounts.dat unreadable.
        if (File.Exists(KeyFile)) return await File.ReadAllBytesAsync(KeyFile);
        Directory.CreateDirectory(AppConstants.AppDataFolder);
        var key = RandomNumberGenerator.GetBytes(32);
        await File.WriteAllBytesAsync(KeyFile, key);
        return key;
    }
}
