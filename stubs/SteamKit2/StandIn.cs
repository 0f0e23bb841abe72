// Stand-in for Steam's account records (not reachable here): data-file loading, the token rule, and what the stand-in saw (idling, persona states).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SteamKit2;

public static class StandIn
{
    static readonly ConcurrentDictionary<string, IReadOnlyList<uint>> idling = new(StringComparer.OrdinalIgnoreCase);
    static readonly ConcurrentDictionary<string, EPersonaState> personas = new(StringComparer.OrdinalIgnoreCase);
    public static IReadOnlyDictionary<string, IReadOnlyList<uint>> Idling => idling;
    public static IReadOnlyDictionary<string, EPersonaState> PersonaStates => personas;
    internal static void SetIdling(string name, IReadOnlyList<uint> apps) => idling[name] = apps;
    internal static void SetPersona(string name, EPersonaState s) => personas[name] = s;

    public static string DataFile => Environment.GetEnvironmentVariable("STEAM_STANDIN_FILE") is { Length: > 0 } p
        ? p : Path.Combine(AppContext.BaseDirectory, "steam-standin.json");

    internal sealed record Data(string? QrApprover, List<Acct>? Accounts);
    internal sealed record Acct(string Name, string Password, ulong SteamId, string? PersonaName, string? AvatarHash,
        bool PlayingElsewhere, string? Guard, string? Code, string? Email, string? LogOnResult);

    internal static Data Load() => JsonSerializer.Deserialize<Data>(File.ReadAllText(DataFile), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    internal static Acct? Find(string? name, Data? d = null) =>
        (d ?? Load()).Accounts?.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Tokens here are SHA-256 hex of a fixed prefix, name and password, so they are identical on
    /// every sign-in and never expire, unlike tokens Steam issues.
    /// </summary>
    public static string RefreshToken(string name, string password) => Hash("refresh:" + name + ":" + password);
    public static string AccessToken(string name, string password) => Hash("access:" + name + ":" + password);
    static string Hash(string s) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
}
