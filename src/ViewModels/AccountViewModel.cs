/*
 * Wraps one AccountSession as an account card for the UI. It forwards session values as bindable
 * properties and reloads the avatar and current-game bitmaps from the Steam CDN when the session
 * changes. Commands are handed back to the owning MainViewModel, which opens game selection and
 * saves every account. Any session PropertyChanged raises a change for all properties, rechecks
 * whether game selection can run and starts an unawaited image load. FarmableGames collection
 * changes refresh only RemainingDrops. GetModelForSaving takes a snapshot of the session for
 * MainViewModel.SaveAccountsAsync.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Steam_Card_Farmer.Models;
using Steam_Card_Farmer.Services;

namespace Steam_Card_Farmer.ViewModels;

/// <summary>
/// 账户卡片
/// </summary>
public partial class AccountViewModel : ObservableObject
{
    /// <summary>
    /// One static client is shared by every card for all image downloads.
    /// </summary>
    private static readonly HttpClient Http = new();
    private readonly MainViewModel _owner;
    /// <summary>
    /// The hash and app ID last loaded let LoadImagesAsync skip downloads when nothing relevant
    /// changed; an app ID of 0 means no icon is shown.
    /// </summary>
    private string? _avatarHash;
    private uint _iconAppId;

    /// <summary>
    /// 包装一个账户会话
    /// </summary>
    public AccountViewModel(AccountSession session, MainViewModel owner)
    {
        Session = session;
        _owner = owner;
        session.PropertyChanged += (_, _) =>
        {
            // An empty property name tells bindings that every property may have changed, because
            // almost all properties here read straight through to the session.
            OnPropertyChanged(string.Empty);
            // The command's CanExecute reads LoggedIn, so it must be re-queried whenever the
            // session changes.
            EditGameSelectionCommand.NotifyCanExecuteChanged();
            // Not awaited; download errors are caught in LoadBitmapAsync, so a failed image never
            // reaches this handler.
            _ = LoadImagesAsync();
        };
        // RemainingDrops sums over the collection, so adding or removing games must raise it
        // separately from session property changes.
        session.FarmableGames.CollectionChanged += (_, _) => OnPropertyChanged(nameof(RemainingDrops));
    }

    /// <summary>
    /// 账户会话
    /// </summary>
    public AccountSession Session { get; }

    /// <summary>
    /// 登录用户名
    /// </summary>
    public string Username => Session.Username;

    /// <summary>
    /// Steam 账户名
    /// </summary>
    public string? AccountName => Session.AccountName;

    /// <summary>
    /// 该账户的 Steam 服务
    /// </summary>
    public ISteamService SteamService => Session.SteamService;

    /// <summary>
    /// 头像
    /// </summary>
    [ObservableProperty]
    private Bitmap? _avatarImage;

    /// <summary>
    /// 当前游戏图片
    /// </summary>
    [ObservableProperty]
    private Bitmap? _playableGameIcon;

    /// <summary>
    /// 状态行（有个人资料名称时带上名称）
    /// </summary>
    public string Fetching => string.IsNullOrEmpty(Session.PersonaName) ? Session.Status : $"{Session.PersonaName} · {Session.Status}";

    /// <summary>
    /// 剩余卡牌掉落总数
    /// </summary>
    public int RemainingDrops => Session.FarmableGames.Where(g => !g.IsManuallyAdded).Sum(g => g.RemainingDrops);

    /// <summary>
    /// 是否已连接
    /// </summary>
    public bool Connected => Session.Connected;

    /// <summary>
    /// 是否已登录
    /// </summary>
    public bool LoggedIn => Session.LoggedIn;

    /// <summary>
    /// true 为隐身
    /// </summary>
    public bool PersonaState => Session.LoginPersonaState == LoginPersonaState.Invisible;

    /// <summary>
    /// 没有游戏图片时显示的文字
    /// </summary>
    public string PlayableGameName => Session.IdlingGames.Count == 0 ? "未在挂卡" : CurrentGameName;

    /// <summary>
    /// 当前挂卡游戏名称（同时挂多个时为第一个）
    /// </summary>
    public string CurrentGameName => Session.IdlingGames.FirstOrDefault()?.Name ?? string.Empty;

    /// <summary>
    /// 当前游戏已玩小时数
    /// </summary>
    public double CurrentGameTime => Session.IdlingGames.FirstOrDefault()?.HoursPlayed ?? 0;

    /// <summary>
    /// 在线与隐身之间切换，告知 Steam 并保存
    /// </summary>
    [RelayCommand]
    private async Task ResetSelectedPersonaState()
    {
        // PersonaState true means invisible, so true switches to Online and false to Invisible.
        Session.LoginPersonaState = PersonaState ? LoginPersonaState.Online : LoginPersonaState.Invisible;
        // Steam is told only while logged in; otherwise only the stored choice changes and is
        // saved.
        if (Session.LoggedIn) SteamService.SetPersonaState(Session.LoginPersonaState);
        LogService.Instance.Log($"在线状态切换为 {Session.LoginPersonaState}", Username);
        // Saves every account through the owner, not just this one.
        await _owner.SaveAccountsAsync();
    }

    /// <summary>
    /// 打开游戏选择（登录后可用）
    /// </summary>
    [RelayCommand(CanExecute = nameof(LoggedIn))]
    private void EditGameSelection() => _owner.RequestGameSelection(Session);

    /// <summary>
    /// 打开挂卡游戏列表
    /// </summary>
    [RelayCommand]
    private void OpenGamesList() => _owner.RequestGameSelection(Session);

    /// <summary>
    /// 要保存的账户数据
    /// </summary>
    public AccountData GetModelForSaving() => new()
    {
        Username = Session.Username,
        AccountName = Session.AccountName,
        PersonaName = Session.PersonaName,
        Password = Session.Password,
        RefreshToken = Session.RefreshToken,
        LoginPersonaState = Session.LoginPersonaState,
        FarmingMode = Session.FarmingMode,
        BulkHoursThreshold = Session.BulkHoursThreshold,
        SpecificAppId = Session.SpecificAppId,
        BlacklistedAppIds = Session.BlacklistedAppIds.ToList(),
        ManualAppIds = Session.FarmableGames.Where(g => g.IsManuallyAdded).Select(g => g.AppId).ToList()
    };

    private async Task LoadImagesAsync()
    {
        var cdn = AppSettings.Instance.SteamCdnUrl;
        // The remembered hash and app ID are updated before the await, so a second call that
        // arrives during a download for the same value does not start it again.
        if (Session.AvatarHash != _avatarHash)
        {
            _avatarHash = Session.AvatarHash;
            // The first two characters of the hash name the folder, e.g. hash "ab12…" gives
            // ".../avatars/ab/ab12…_full.jpg"; a null hash clears the avatar.
            AvatarImage = _avatarHash == null ? null : await LoadBitmapAsync($"{cdn}/steamcommunity/public/images/avatars/{_avatarHash[..2]}/{_avatarHash}_full.jpg");
        }
        // Only the first idling game sets the icon; with none, appId is 0 and the icon is cleared.
        var appId = Session.IdlingGames.FirstOrDefault()?.AppId ?? 0;
        if (appId != _iconAppId)
        {
            _iconAppId = appId;
            PlayableGameIcon = appId == 0 ? null : await LoadBitmapAsync($"{cdn}/steam/apps/{appId}/capsule_sm_120.jpg");
        }
    }

    private async Task<Bitmap?> LoadBitmapAsync(string url)
    {
        try
        {
            // The whole image is downloaded into memory before decoding; any download or decode
            // error is logged as a warning and yields null, which clears the image.
            return new Bitmap(new MemoryStream(await Http.GetByteArrayAsync(url)));
        }
        catch (Exception ex)
        {
            LogService.Instance.Log($"[WARNING] 加载图片失败: {ex.Message}", Username);
            return null;
        }
    }
}
