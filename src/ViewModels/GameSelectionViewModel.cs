/*
 * Edits one account session's farming mode and game selection through a list that is the session's
 * own FarmableGames, so adding or removing manual games changes the session at once. FilteredGames
 * is rebuilt from that list whenever the search text, the mode or the list itself changes. Save
 * checks the inputs the chosen mode needs, then writes the threshold, SpecificAppId, mode and
 * blacklist to the session and raises RequestSave. Cancel puts back the manual games captured at
 * construction and reads account-game selection back from the blacklist. Save, once its checks
 * pass, and Cancel both detach the CollectionChanged handler before closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SukiUI.Toasts;
using Steam_Card_Farmer.Models;

namespace Steam_Card_Farmer.ViewModels
{
    /// <summary>
    /// 游戏选择窗口的 ViewModel
    /// 用于账户级游戏选择和模式切换
    /// </summary>
    public partial class GameSelectionViewModel : ObservableObject
    {
        /// <summary>
        /// Games is the session's own FarmableGames collection, not a copy, so every add or remove
        /// here changes the session at once. Cancel has to undo additions and removals explicitly
        /// for that reason.
        /// </summary>
        private readonly AccountSession _session;
        /// <summary>
        /// When this is null, added games get a placeholder name instead of loaded details.
        /// </summary>
        private readonly Services.ISteamService? _steamService;
        private readonly ISukiToastManager _toastManager;

        // 搜索文本
        [ObservableProperty]
        private string _searchText = string.Empty;

        // 当前已保存模式
        [ObservableProperty]
        private FarmingMode _selectedMode;

        /// <summary>
        /// Raw text of the app id box; AddSpecificGameAsync parses it and clears it only after a
        /// successful add.
        /// </summary>
        [ObservableProperty]
        private string _newAppIdText = string.Empty;

        /// <summary>
        /// The constructor replaces this default with the session's threshold; Save parses it only
        /// in MultiSequential mode.
        /// </summary>
        [ObservableProperty]
        private string _bulkHoursThresholdText = "3";

        /// <summary>
        /// 账户关联的游戏列表（原始数据）
        /// </summary>
        public ObservableCollection<FarmingGame> Games { get; }

        /// <summary>
        /// 过滤后的游戏列表（用于 UI 展示）
        /// </summary>
        public ObservableCollection<FarmingGame> FilteredGames { get; } = new();

        /// <summary>
        /// 是否为指定ID模式（用于 UI 展示）
        /// </summary>
        public bool IsSpecificIdMode => SelectedMode == FarmingMode.SpecificId;
        
        /// <summary>
        /// 是否为多账户顺序模式（用于 UI 展示）
        /// </summary>
        public bool IsMultiSequentialMode => SelectedMode == FarmingMode.MultiSequential;

        /// <summary>
        /// 请求保存（用于通知 View 关闭窗口）
        /// </summary>
        public event EventHandler? RequestSave;

        /// <summary>
        /// 关联账户的显示摘要
        /// </summary>
        public string AccountSummary
        {
            get
            {
                // An empty or null persona name falls back to the bare username.
                if (!string.IsNullOrEmpty(_session.PersonaName))
                {
                    return $"{_session.PersonaName} ({_session.Username})";
                }
                return _session.Username;
            }
        }

        /// <summary>
        /// 窗口标题（包含账户名）
        /// </summary>
        public string WindowTitle => $"挂卡游戏选择 - {AccountSummary}";

        /// <summary>
        /// 过滤名称改变触发的过滤方法
        /// </summary>
        partial void OnSearchTextChanged(string value)
        {
            // Rebuilds on every change of the search text, so filtering follows typing directly.
            UpdateFilteredGames();
        }

        /// <summary>
        /// 模式改变触发的方法
        /// </summary>
        partial void OnSelectedModeChanged(FarmingMode value)
        {
            // These computed flags have no backing field, so their change must be raised by hand;
            // the filter is then rebuilt because the mode decides between manual and fetched
            // games.
            OnPropertyChanged(nameof(IsSpecificIdMode));
            OnPropertyChanged(nameof(IsMultiSequentialMode));
            UpdateFilteredGames();
        }

        /// <summary>
        /// Snapshot of the manual games and their selection at open time. Cancel puts exactly these
        /// back, in this order.
        /// </summary>
        private readonly List<(FarmingGame Game, bool IsSelected)> _savedManualGames;

        /// <summary>
        /// 构造函数
        /// </summary>
        public GameSelectionViewModel(AccountSession session, Services.ISteamService? steamService, ISukiToastManager toastManager)
        {
            // Required because Games, the mode and the threshold are all read from it.
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _steamService = steamService;  // 测试时可为 null
            _toastManager = toastManager ?? throw new ArgumentNullException(nameof(toastManager));

            // 引用 Session 中的游戏列表
            Games = _session.FarmableGames;

            // 从 Session 恢复当前模式
            _selectedMode = _session.FarmingMode;

            // 恢复时间上限
            _bulkHoursThresholdText = _session.BulkHoursThreshold.ToString("F1");

            // 记录已保存的手动游戏及其选择状态，用于取消时还原
            _savedManualGames = Games.Where(g => g.IsManuallyAdded).Select(g => (g, g.IsSelected)).ToList();

            // 监听游戏列表变化（保存或取消关闭时退订）
            Games.CollectionChanged += OnGamesChanged;

            // 初始化过滤列表
            UpdateFilteredGames();
        }

        /// <summary>
        /// 游戏列表变化时重建过滤列表
        /// </summary>
        private void OnGamesChanged(object? sender, NotifyCollectionChangedEventArgs e) => UpdateFilteredGames();

        /// <summary>
        /// 更新过滤后的游戏列表（根据当前模式和搜索文本过滤）
        /// </summary>
        private void UpdateFilteredGames()
        {
            // Rebuilds from scratch each time, so FilteredGames keeps the order of Games.
            FilteredGames.Clear();

            // Drops underscores and non-word characters, then lowercases; for example "Half-Life
            // 2" and "half life2" both become "halflife2". .NET treats letters of any script as
            // word characters, so CJK text is kept.
            var searchNormalized = System.Text.RegularExpressions.Regex.Replace(SearchText ?? string.Empty, @"[\W_]+", "").ToLowerInvariant();
            // Mode filtering runs before the search, so a search never shows games from the other
            // group.
            foreach (var game in Games)
            {
                // 单序/多序 模式下：跳过手动添加的游戏（只显示从账户拉取的）
                if (SelectedMode != FarmingMode.SpecificId && game.IsManuallyAdded)
                    continue;
                    
                // 指定ID 模式下：只显示手动添加的游戏（不显示拉取的游戏）
                if (SelectedMode == FarmingMode.SpecificId && !game.IsManuallyAdded)
                    continue;
                    
                // A search made only of spaces or symbols normalizes to empty and shows every game
                // the mode allows.
                if (string.IsNullOrEmpty(searchNormalized))
                {
                    FilteredGames.Add(game);
                }
                else
                {
                    // 名称匹配：容忍符号差异（例如 "贱人" 匹配 "贱 · 人"）
                    // 搜索时统一移除半角符号（\W）与下划线，并统一转为小写进行不区分大小写比较
                    var gameNormalized = System.Text.RegularExpressions.Regex.Replace(game.Name ?? string.Empty, @"[\W_]+", "")
                        .ToLowerInvariant();
                    
                    // AppID 匹配：直接比较（AppID 不含符号）
                    var appIdMatches = game.AppId.ToString().Contains(SearchText?.Trim() ?? "");
                    
                    // The app id test uses the trimmed raw text as a substring, so "44" matches
                    // both 440 and 1440.
                    if (gameNormalized.Contains(searchNormalized) || appIdMatches)
                    {
                        FilteredGames.Add(game);
                    }
                }
            }
        }

        /// <summary>
        /// 添加指定游戏ID
        /// </summary>
        [RelayCommand]
        private async Task AddSpecificGameAsync()
        {
            // Rejects non-numeric text, zero, negatives and values above the uint range.
            if (!uint.TryParse(NewAppIdText?.Trim(), out uint appId) || appId == 0)
            {
                _toastManager.CreateToast()
                    .OfType(NotificationType.Warning)
                    .WithTitle("添加失败")
                    .WithContent("请输入有效的游戏 ID（正整数）")
                    .Dismiss().ByClicking()
                    .Dismiss().After(TimeSpan.FromSeconds(3))
                    .Queue();
                return;
            }

            // 检查是否已存在（仅判断手动添加的）
            if (Games.Any(g => g.AppId == appId && g.IsManuallyAdded))
            {
                // Only manual entries count as duplicates, so an id already present as a fetched
                // account game can still be added manually.
                _toastManager.CreateToast()
                    .OfType(NotificationType.Warning)
                    .WithTitle("添加失败")
                    .WithContent($"游戏 ID {appId} 已在列表中")
                    .Dismiss().ByClicking()
                    .Dismiss().After(TimeSpan.FromSeconds(3))
                    .Queue();
                return;
            }

            // 只加入内存列表，不直接 Save
            var newGame = new FarmingGame
            {
                AppId = appId,
                Name = $"加载中... (AppID {appId})",
                RemainingDrops = 0,
                IsSelected = true,
                IsManuallyAdded = true
            };
            // Goes straight into the session list, which is why Cancel has to remove it again if
            // the window is cancelled.
            Games.Add(newGame);
            UpdateFilteredGames();
            // Cleared only here, so rejected input stays in the box for correction.
            NewAppIdText = string.Empty;

            // 成功提示
            _toastManager.CreateToast()
                .OfType(NotificationType.Success)
                .WithTitle("添加成功")
                .WithContent($"已添加游戏 ID: {appId}，正在加载详情...")
                .Dismiss().ByClicking()
                .Dismiss().After(TimeSpan.FromSeconds(2))
                .Queue();

            // 异步加载游戏名称
            if (_steamService != null)
            {
                try
                {
                    // Runs after the success toast, so the game is already listed under its
                    // loading name while the details load.
                    await _steamService.LoadGameDetailsAsync(new List<FarmingGame> { newGame });
                }
                catch (Exception ex)
                {
                    Services.LogService.Instance.Log($"[WARNING] 加载游戏信息失败: {ex.Message}", _session.Username);
                    // On failure the loading text is replaced, so the row never stays in the
                    // loading state.
                    newGame.Name = $"AppID {appId} (手动添加)";
                }
            }
            else
            {
                // 无 Steam 服务时直接使用占位名称
                newGame.Name = $"AppID {appId} (手动添加)";
            }
            // 注意：不调用 Save()，避免在用户尚未保存前就写入配置文件
        }

        /// <summary>
        /// 移除单个游戏
        /// </summary>
        [RelayCommand]
        private void RemoveGame(FarmingGame? game)
        {
            // A null command parameter is ignored without a toast.
            if (game == null) return;
            
            // 只能移除手动添加的游戏
            if (!game.IsManuallyAdded)
            {
                _toastManager.CreateToast()
                    .OfType(NotificationType.Warning)
                    .WithTitle("移除失败")
                    .WithContent("只能移除手动添加的游戏")
                    .Dismiss().ByClicking()
                    .Dismiss().After(TimeSpan.FromSeconds(3))
                    .Queue();
                return;
            }
            
            // Removed from the session at once; Cancel returns it only if it was present when the
            // window opened.
            Games.Remove(game);
            UpdateFilteredGames();
            
            _toastManager.CreateToast()
                .OfType(NotificationType.Information)
                .WithTitle("已移除")
                .WithContent($"已移除游戏 ID: {game.AppId}")
                .Dismiss().ByClicking()
                .Dismiss().After(TimeSpan.FromSeconds(2))
                .Queue();
        }

        /// <summary>
        /// 全选或取消全选游戏（仅限当前过滤列表中的游戏）
        /// </summary>
        [RelayCommand]
        private void ToggleSelectAll()
        {
            // With nothing visible there is nothing to toggle.
            if (FilteredGames.Count == 0) return;
            
            // True only when every visible game is selected. For example, with 2 of 3 selected all
            // 3 become selected; pressing again deselects all 3. Games hidden by the filter keep
            // their state.
            var allSelected = FilteredGames.Any(g => !g.IsSelected) == false;
            foreach (var game in FilteredGames)
            {
                game.IsSelected = !allSelected;
            }
        }

        /// <summary>
        /// 保存设置并关闭窗口
        /// </summary>
        [RelayCommand]
        private void Save(Action? closeAction)
        {
            // 1. 批量模式下保存时间上限
            if (SelectedMode == FarmingMode.MultiSequential)
            {
                // Accepted range is greater than 0 up to 100 inclusive, parsed with the current
                // culture.
                if (!double.TryParse(BulkHoursThresholdText?.Trim(), out double threshold) || threshold <= 0 || threshold > 100)
                {
                    _toastManager.CreateToast()
                        .OfType(NotificationType.Warning)
                        .WithTitle("验证失败")
                        .WithContent("请输入有效的时间上限（0.1 ~ 100 小时）")
                        .Dismiss().ByClicking()
                        .Dismiss().After(TimeSpan.FromSeconds(3))
                        .Queue();
                    return;
                }
                // Written only in MultiSequential mode; other modes leave the session's previous
                // threshold as it was.
                _session.BulkHoursThreshold = threshold;
            }

            // 2. 指定ID模式下：将当前选中的手动游戏ID设为挂卡目标
            if (SelectedMode == FarmingMode.SpecificId)
            {
                // Fetched games are ignored here even when selected.
                var selectedGames = Games.Where(g => g.IsSelected && g.IsManuallyAdded).ToList();
                if (selectedGames.Count == 0)
                {
                    _toastManager.CreateToast()
                        .OfType(NotificationType.Warning)
                        .WithTitle("验证失败")
                        .WithContent("指定ID模式下请添加并选择至少一个游戏")
                        .Dismiss().ByClicking()
                        .Dismiss().After(TimeSpan.FromSeconds(3))
                        .Queue();
                    return;
                }
                // Only the first selected manual game in list order becomes the target, even when
                // several are selected.
                _session.SpecificAppId = selectedGames.First().AppId;
            }
            else
            {
                // Any mode other than SpecificId clears the target id.
                _session.SpecificAppId = 0;
            }

            // 3. 验证通过后再更新会话模式
            _session.FarmingMode = SelectedMode;

            // 4. 同步游戏选择状态（反转为黑名单）
            _session.BlacklistedAppIds.Clear();
            // The blacklist was cleared above and is rebuilt in full, so reselecting a game
            // removes it from the blacklist.
            foreach (var game in Games)
            {
                // 手动添加的游戏不参与黑名单（它们通过 SpecificAppId 单独管理）
                if (!game.IsSelected && !game.IsManuallyAdded)
                {
                    _session.BlacklistedAppIds.Add(game.AppId);
                }
            }

            // 5. 通知监听者进行文件持久化
            RequestSave?.Invoke(this, EventArgs.Empty);

            // 6. 弹出保存成功提示
            var modeName = SelectedMode switch
            {
                FarmingMode.SingleSequential => "单游戏顺序挂机",
                FarmingMode.MultiSequential => $"批量挂游戏时长 (上限 {_session.BulkHoursThreshold:F1}h)",
                FarmingMode.SpecificId => $"指定ID挂机 (已选 {Games.Count(g => g.IsSelected && g.IsManuallyAdded)} 个)",
                _ => "已保存"
            };
            // A failed check returns before this point, so the window stays open and the handler
            // stays attached.
            _toastManager.CreateToast()
                .OfType(NotificationType.Success)
                .WithTitle("游戏选择")
                .WithContent($"模式: {modeName}")
                .Dismiss().ByClicking()
                .Dismiss().After(TimeSpan.FromSeconds(3))
                .Queue();

            // 7. 关闭窗口
            Games.CollectionChanged -= OnGamesChanged;
            // Detached first so that later changes to the session list no longer rebuild this
            // window's filtered list.
            closeAction?.Invoke();
        }

        /// <summary>
        /// 取消并退出
        /// </summary>
        [RelayCommand]
        private void Cancel(Action? closeAction)
        {
            // 还原打开时的手动游戏：撤销本次新增与移除，按原顺序与选择状态放回
            foreach (var game in Games.Where(g => g.IsManuallyAdded).ToList())
            {
                // Copied with ToList because removing while enumerating Games would throw; each
                // removal also triggers a filter rebuild.
                Games.Remove(game);
            }
            // The same objects are re-added at the end of Games, keeping their order among
            // themselves but not their positions among the fetched games.
            foreach (var (game, isSelected) in _savedManualGames)
            {
                // Undoes selection changes made to manual games while the window was open.
                game.IsSelected = isSelected;
                Games.Add(game);
            }

            // 还原选择状态
            foreach (var game in Games.Where(g => !g.IsManuallyAdded))
            {
                // Only unselected account games are ever put in the blacklist, so the blacklist
                // gives back their selection.
                game.IsSelected = !_session.BlacklistedAppIds.Contains(game.AppId);
            }
            // Detached here for the same reason as in Save, since Cancel always reaches this
            // point.
            Games.CollectionChanged -= OnGamesChanged;
            closeAction?.Invoke();
        }
    }
}
