/*
 * Code-behind for the main window: it makes sure only one copy runs, then hands start-up to the
 * MainViewModel and turns the view model's events (add, remove, Steam Guard code, show window)
 * into dialogs. Dialogs are bridged to awaitable code through TaskCompletionSource objects that
 * the dialog buttons complete. A tray icon with a theme-coloured exit glyph lets the window hide
 * to the tray on minimise. The account list has two pointer gestures that share state fields:
 * press-and-drag range selection, and drag-handle reordering, which sets _isReordering so the
 * range-selection handlers stand aside until the drag finishes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Steam_Card_Farmer.ViewModels;
using Steam_Card_Farmer.Models;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia;
using Avalonia.Controls.Notifications;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Styling;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using Avalonia.VisualTree;

namespace Steam_Card_Farmer
{
    /// <summary>
    /// 主窗口
    /// </summary>
    public partial class MainWindow : SukiUI.Controls.SukiWindow
    {
        /// <summary>
        /// Static so the open lock stream lives as long as the process; while it stays open, no
        /// other instance can open instance.lock.
        /// </summary>
        private static FileStream? _instanceLock;
        /// <summary>
        /// Created once by InitializeTrayIcon; later DataContext changes find it non-null and skip
        /// creating it again.
        /// </summary>
        private TrayIcon? _trayIcon;
        /// <summary>
        /// Kept so UpdateTrayMenuIconColor can redraw the exit item's icon when the OS theme
        /// changes.
        /// </summary>
        private NativeMenuItem? _exitMenuItem;
        private StreamGeometry? _exitGeometry;
        /// <summary>
        /// True while a drag-handle reorder is in progress; the list's pointer handlers return
        /// early, so a reorder drag never turns into a range selection.
        /// </summary>
        private bool _isReordering;
        /// <summary>
        /// Range-selection state: set on a left press over an item, cleared on release or when a
        /// move arrives without the left button held; an anchor of -1 means none.
        /// </summary>
        private bool _isDraggingSelection;
        private int _selectionStartIndex = -1;
        
        public MainWindow()
        {
            InitializeComponent();
            Title = $"Steam 挂卡助手 Ver.{AppConstants.AppVersion}";
            DataContextChanged += OnDataContextChanged;
            Loaded += OnWindowLoaded;
            // Tunnel routing with handledEventsToo makes these handlers run before the ListBoxItem
            // does and still fire when the item marks the press as handled, which range selection
            // depends on.
            AccountsListBox.AddHandler(PointerPressedEvent, OnAccountsListBoxPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
            AccountsListBox.AddHandler(PointerMovedEvent, OnAccountsListBoxPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
            AccountsListBox.AddHandler(PointerReleasedEvent, OnAccountsListBoxPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        }
        
        /// <summary>
        /// async void because it is an event handler; the lock check runs before InitializeAsync,
        /// so a second instance never starts the view model's work.
        /// </summary>
        private async void OnWindowLoaded(object? sender, RoutedEventArgs e)
        {
            Services.LogService.Instance.Log("MainWindow Loaded 事件触发");
            
            // Ensure single instance using file lock
            if (!TryAcquireSingleInstanceLock())
            {
                // Another process holds the lock. The countdown dialog decides when to leave, and
                // the Environment.Exit after it covers the case where no dialog could be shown (no
                // MainViewModel), since the dialog method then returns at once.
                Services.LogService.Instance.Log("[WARNING] 检测到程序已运行");
                
                // Show countdown dialog
                await ShowCountdownExitDialogAsync();
                
                // Force exit
                Environment.Exit(0);
                return;
            }
            
            // Initialize after UI is fully ready
            if (DataContext is MainViewModel viewModel)
            {
                Services.LogService.Instance.Log("调用 ViewModel.InitializeAsync");
                await viewModel.InitializeAsync();
            }
            else
            {
                Services.LogService.Instance.Log("DataContext 不是 MainViewModel");
            }
        }
        
        /// <summary>
        /// Returns true when this process now owns the exclusive lock file, and false when opening
        /// it throws IOException, which the sharing mode causes while another instance holds it.
        /// Other exception types, such as access denied, are not caught here.
        /// </summary>
        private bool TryAcquireSingleInstanceLock()
        {
            var appData = AppConstants.AppDataFolder;
            if (!Directory.Exists(appData))
            {
                // The folder must exist first; FileStream does not create missing folders, and the
                // resulting DirectoryNotFoundException, being an IOException, would be read below
                // as another instance running.
                Directory.CreateDirectory(appData);
            }
            
            var lockFilePath = Path.Combine(appData, "instance.lock");
            
            try
            {
                // 使用 FileMode.OpenOrCreate 和 FileShare.None 
                // 这样第二个实例无法打开这个文件，会抛出 IOException
                // DeleteOnClose 确保程序退出时文件自动删除
                _instanceLock = new FileStream(lockFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
                return true;
            }
            catch (IOException)
            {
                // 文件被另一个实例锁住，说明已有实例在运行
                return false;
            }
        }

        /// <summary>
        /// Shows a one-button alert and returns a task that completes when the button is pressed;
        /// with no MainViewModel there is no dialog host, so the task completes immediately.
        /// </summary>
        private Task ShowAlertDialogAsync(string title, string message)
        {
            var tcs = new TaskCompletionSource<bool>();
            
            if (DataContext is MainViewModel vm)
            {
                vm.DialogManager.CreateDialog()
                    .WithTitle(title)
                    .WithContent(message)
                    .WithActionButton("确定", _ => tcs.TrySetResult(true), true)
                    .TryShow();
            }
            else
            {
                tcs.TrySetResult(true);
            }

            return tcs.Task;
        }
        
        /// <summary>
        /// Tells the user another instance exists and exits the process either when the button is
        /// pressed or after ten one-second ticks. The loop checks the task after each delay, so a
        /// click returns early; if there is no MainViewModel, nothing is shown and the method
        /// returns at once.
        /// </summary>
        private async Task ShowCountdownExitDialogAsync()
        {
            if (DataContext is MainViewModel viewModel)
            {
                var tcs = new TaskCompletionSource<bool>();
                // Kept in a variable so the loop can rewrite its text each second.
                var messageBlock = new TextBlock
                {
                    Text = "Steam 挂卡助手已经在运行中。\n\n请检查系统托盘区域（右下角小图标），或者结束现有进程后重试。\n\n10 秒后自动退出...",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    MaxWidth = 400
                };
                
                viewModel.DialogManager.CreateDialog()
                    .WithTitle("程序已运行")
                    .WithContent(messageBlock)
                    .WithActionButton("立即退出", _ => 
                    {
                        tcs.TrySetResult(true);
                        Environment.Exit(0);
                    }, true)
                    .TryShow();
                
                // Countdown
                for (int i = 10; i > 0; i--)
                {
                    // The text update goes through the UI dispatcher; with i counting from 10 down
                    // to 1, the label reads 10, 9, ... 1 before the final exit.
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        messageBlock.Text = $"Steam 挂卡助手已经在运行中。\n\n请检查系统托盘区域（右下角小图标），或者结束现有进程后重试。\n\n{i} 秒后自动退出...";
                    });
                    await Task.Delay(1000);
                    
                    if (tcs.Task.IsCompleted) return;
                }
                
                // Reached after the tenth delay with no click, roughly ten seconds after the
                // dialog appeared.
                Environment.Exit(0);
            }
        }
        
        /// <summary>
        /// Wires the view model's requests to this window whenever DataContext becomes a
        /// MainViewModel; the tray icon inside is guarded so it is built only once.
        /// </summary>
        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            if (DataContext is MainViewModel viewModel)
            {
                // 订阅添加账户请求事件
                viewModel.AddAccountRequested += async (s, args) => await ShowAddAccountDialogAsync();
                viewModel.RemoveAccountRequested += OnRemoveAccountRequested;
                viewModel.AuthCodeRequired += OnAuthCodeRequired;
                viewModel.ShowGameSelectionRequested += OnShowGameSelectionRequested;

                // Subscribe to ShowWindowRequested event
                viewModel.ShowWindowRequested += (s, args) => 
                {
                    // Show undoes the Hide done on minimise-to-tray; setting Normal and calling
                    // Activate bring the window back to the front.
                    Show();
                    WindowState = WindowState.Normal;
                    Activate();
                };
                
                // Initialize tray icon
                InitializeTrayIcon(viewModel);
            }
        }

        /// <summary>
        /// Builds the tray icon, its click action and a two-item menu (show, exit). Any failure,
        /// such as a missing asset, is logged and leaves the app running without a tray icon;
        /// _trayIcon may then already be set, so a later call returns at the guard.
        /// </summary>
        private void InitializeTrayIcon(MainViewModel viewModel)
        {
            if (_trayIcon != null) return;
            
            try
            {
                _trayIcon = new TrayIcon();
                
                // Windows loads the .ico asset for the tray; other platforms load the .png.
                var iconUri = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) 
                    ? new Uri("avares://Steam_Card_Farmer/icon.ico")
                    : new Uri("avares://Steam_Card_Farmer/icon.png");
                    
                using (var stream = Avalonia.Platform.AssetLoader.Open(iconUri))
                {
                    _trayIcon.Icon = new WindowIcon(stream);
                    _trayIcon.ToolTipText = "Steam 挂卡助手";
                    
                    _trayIcon.Clicked += (s, e) => 
                    {
                        viewModel.ShowApplicationCommand.Execute(null);
                    };
                    
                    var menu = new NativeMenu();
                    
                    var showItem = new NativeMenuItem("显示主窗口");
                    showItem.Click += (s, e) => viewModel.ShowApplicationCommand.Execute(null);
                    
                    // A second stream is opened from the same asset for the menu item's bitmap.
                    using (var iconStream = Avalonia.Platform.AssetLoader.Open(iconUri))
                    {
                        showItem.Icon = new Bitmap(iconStream);
                        menu.Add(showItem);

                        var exitItem = new NativeMenuItem("退出");
                        exitItem.Click += (s, e) => viewModel.ExitApplicationCommand.Execute(null);
                        
                        StreamGeometry? geometry = null;
                        // The exit glyph comes from the IconLogout application resource when
                        // present; otherwise the inline path data is parsed, so geometry is set on
                        // both paths.
                        if (Application.Current!.TryGetResource("IconLogout", null, out var resource) && resource is StreamGeometry geom)
                        {
                            geometry = geom;
                        }
                        else
                        {
                            Services.LogService.Instance.Log("[WARNING] 无法从资源中找到 IconLogout，使用默认路径");
                            geometry = StreamGeometry.Parse("M17,7L15.59,8.41L18.17,11H8V13H18.17L15.59,15.58L17,17L22,12L17,7M4,5H12V3H4C2.9,3 2,3.9 2,5V19C2,20.1 2.9,21 4,21H12V19H4V5Z");
                        }
                        
                        menu.Add(exitItem);
                        
                        _trayIcon.Menu = menu;
                        
                        // 设置 IsVisible = true 必须在菜单初始化之后，以确保主图标和菜单项图标都能正确加载
                        _trayIcon.IsVisible = true;
                        
                        // Stored so theme changes can redraw the exit icon later.
                        _exitMenuItem = exitItem;
                        if (geometry != null)
                        {
                            _exitGeometry = geometry;
                        }

                        // The icon is coloured for the current theme now, and the
                        // ColorValuesChanged handler marshals later updates onto the UI thread
                        // before touching the menu item.
                        var platformSettings = TopLevel.GetTopLevel(this)?.PlatformSettings;
                        if (platformSettings != null)
                        {
                            UpdateTrayMenuIconColor(platformSettings.GetColorValues().ThemeVariant);
                            platformSettings.ColorValuesChanged += (s, e) => 
                                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => 
                                    UpdateTrayMenuIconColor(e.ThemeVariant));
                        }
                        else
                        {
                             // Fallback
                             UpdateTrayMenuIconColor(PlatformThemeVariant.Light);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Services.LogService.Instance.Log($"[ERROR] 初始化托盘图标失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Redraws the exit menu icon in white for a dark platform theme and black otherwise; it
        /// does nothing until InitializeTrayIcon has stored both the item and its geometry.
        /// </summary>
        private void UpdateTrayMenuIconColor(PlatformThemeVariant variant)
        {
            if (_exitMenuItem == null || _exitGeometry == null) return;

            var color = variant == PlatformThemeVariant.Dark ? Brushes.White : Brushes.Black;
            // Regenerate bitmap with new color
            _exitMenuItem.Icon = CreateBitmapFromGeometry(_exitGeometry, color, new Size(24, 24));
        }

        /// <summary>
        /// Rasterises a vector path into a bitmap of the given size at 96 DPI, one device pixel per
        /// unit.
        /// </summary>
        private Bitmap CreateBitmapFromGeometry(StreamGeometry geometry, IBrush brush, Size size)
        {
            var bitmap = new RenderTargetBitmap(PixelSize.FromSize(size, 1), new Vector(96, 96));
            using (var context = bitmap.CreateDrawingContext())
            {
                var bounds = geometry.Bounds;
                // If geometry bounds are empty, default to 24x24
                if (bounds.Width <= 0 || bounds.Height <= 0) bounds = new Rect(0, 0, 24, 24);

                // Scale to fit 85% of the target size (approx 20px for 24px target)
                double scaleX = (size.Width * 0.85) / bounds.Width;
                double scaleY = (size.Height * 0.85) / bounds.Height;
                // Taking the smaller axis ratio keeps the aspect ratio. Example: the 24 by 24
                // fallback bounds in a 24 by 24 target give scaleX = scaleY = 20.4 / 24 = 0.85, so
                // the path is scaled to 20.4 units wide.
                double scale = Math.Min(scaleX, scaleY);
                
                // Calculate centered position
                double scaledWidth = bounds.Width * scale;
                double scaledHeight = bounds.Height * scale;
                // Each offset is half the leftover space minus the scaled bounds origin; for the
                // same example, x = (24 - 20.4) / 2 - 0 = 1.8.
                double x = (size.Width - scaledWidth) / 2 - (bounds.X * scale);
                double y = (size.Height - scaledHeight) / 2 - (bounds.Y * scale);

                // Translation and scale are combined into one matrix that is pushed for the draw
                // call and popped when the using block ends.
                using (context.PushTransform(Matrix.CreateTranslation(x, y) * Matrix.CreateScale(scale, scale)))
                {
                    context.DrawGeometry(brush, null, geometry);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Runs the view model's exit command, the same command the tray exit item triggers.
        /// </summary>
        private void OnExitMenuItemPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                vm.ExitApplicationCommand.Execute(null);
            }
        }
        
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            base.OnClosing(e);
        }

        /// <summary>
        /// When minimise-to-tray is configured, minimising hides the window and resets the state to
        /// Normal, so a later Show from the tray restores a normal window rather than a minimised
        /// one. Setting WindowState here re-enters this method, but the new value is Normal, so the
        /// branch is skipped.
        /// </summary>
        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == WindowStateProperty)
            {
                if ((WindowState)change.NewValue! == WindowState.Minimized && 
                    Services.AppSettings.Instance.MinimizeBehavior == Services.MinimizeBehavior.Tray)
                {
                    Hide();
                    WindowState = WindowState.Normal;
                }
            }
        }
        
        /// <summary>
        /// Only a confirmed dialog reaches ConfirmRemoveAccountAsync; cancelling, or having no
        /// MainViewModel (which resolves the confirmation as false), leaves the account untouched.
        /// </summary>
        private async void OnRemoveAccountRequested(object? sender, AccountViewModel account)
        {
            // MainWindow should only handle the UI (Show Dialog)
            if (await ShowConfirmationDialogAsync("确认移除账户", 
                $"确定要移除账户 {account.Username} 吗？\n\n此操作将停止该账户的挂卡任务，断开其连接，并从本地配置文件中删除该账户的信息。\n\n此操作无法撤销。"))
            {
                if (DataContext is MainViewModel viewModel)
                {
                    await viewModel.ConfirmRemoveAccountAsync(account);
                    Services.LogService.Instance.Log($"[INFO] 账户 {account.Username} 已被移除");
                }
            }
        }

        /// <summary>
        /// Resolves to true only for the confirm button; the cancel button and a missing
        /// MainViewModel both give false.
        /// </summary>
        private Task<bool> ShowConfirmationDialogAsync(string title, string message)
        {
            var tcs = new TaskCompletionSource<bool>();

            if (DataContext is MainViewModel vm)
            {
                vm.DialogManager.CreateDialog()
                    .WithTitle(title)
                    .WithContent(message)
                    .WithActionButton("取消", _ => tcs.TrySetResult(false), true)
                    .WithActionButton("确认移除", _ => tcs.TrySetResult(true), true)
                    .TryShow();
            }
            else
            {
                 tcs.TrySetResult(false);
            }

            return tcs.Task;
        }
        
        /// <summary>
        /// 处理需要 Steam Guard 验证码的事件
        /// </summary>
        private async void OnAuthCodeRequired(object? sender, AuthCodeRequiredEventArgs e)
        {
            // Fills AuthCode and Cancelled on the event args and then completes their
            // TaskCompletionSource, which is how the waiting login code receives the result; a
            // blank or whitespace entry counts as a cancel.
            Services.LogService.Instance.Log("OnAuthCodeRequired 被调用", e.Username);
            
            // The modal dialog is shown through the UI dispatcher because the event may be raised
            // from a non-UI thread.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var dialog = new Views.AuthCodeDialog(e.Username, e.IsAppCode);
                var result = await dialog.ShowDialog<string?>(this);
                
                e.AuthCode = result;
                e.Cancelled = string.IsNullOrWhiteSpace(result);
                
                Services.LogService.Instance.Log(
                    e.Cancelled ? "用户取消输入" : "用户输入了验证码",
                    e.Username);
                
                // Completing the source last means AuthCode and Cancelled are already set when the
                // waiting side resumes.
                e.TaskCompletionSource.TrySetResult(result);
            });
        }
        
        /// <summary>
        /// Shows the add account dialog
        /// </summary>
        public async Task ShowAddAccountDialogAsync()
        {
            // A successful QR sign-in wins over any typed credentials; otherwise a non-blank
            // username is required, and a blank auth code is passed as null. The inner catch
            // reports add-account failures with a toast that dismisses on click or after five
            // seconds, while the outer catch only logs errors from the dialog steps outside it.
            try
            {
                Services.LogService.Instance.Log("ShowAddAccountDialogAsync 被调用");
                
                // 获取 MainViewModel
                if (DataContext is not MainViewModel viewModel)
                {
                    Services.LogService.Instance.Log("DataContext 不是 MainViewModel");
                    return;
                }
                
                // 显示登录对话框
                var dialog = new Views.LoginDialog();
                Services.LogService.Instance.Log("显示登录对话框");
                // A false result (closed or cancelled) ends the flow with no account added.
                var dialogResult = await dialog.ShowDialog<bool>(this);
                Services.LogService.Instance.Log($"对话框结果: {dialogResult}");
                if (!dialogResult)
                {
                    Services.LogService.Instance.Log("用户取消");
                    return;
                }
                
                // 优先检查 QR 扫码登录结果
                if (dialog.QrAuthResult != null && dialog.QrAuthResult.Success)
                {
                    Services.LogService.Instance.Log($"检测到 QR 扫码登录: {dialog.QrAuthResult.AccountName}", dialog.QrAuthResult.AccountName);
                    await viewModel.AddAccountWithQrResultAsync(dialog.QrAuthResult, dialog.SelectedLoginPersonaState);
                    return;
                }
                
                // 使用用户名密码登录
                if (string.IsNullOrWhiteSpace(dialog.Username))
                {
                    Services.LogService.Instance.Log("用户名为空");
                    return;
                }
                
                var username = dialog.Username;
                var password = dialog.Password;
                // Blank codes become null, so no code is passed on to
                // AddAccountWithCredentialsAsync.
                var authCode = string.IsNullOrWhiteSpace(dialog.AuthCode) ? null : dialog.AuthCode;
                
                // Only the password length is logged, never the password itself.
                Services.LogService.Instance.Log($"用户名: {username}, 密码长度: {password.Length}, 验证码: {(authCode != null ? "有" : "无")}", username);
                
                try
                {
                    Services.LogService.Instance.Log("开始添加账户并登录", username);
                    await viewModel.AddAccountWithCredentialsAsync(username, password, authCode, dialog.SelectedLoginPersonaState);
                    Services.LogService.Instance.Log("添加账户完成", username);
                }
                catch (Exception ex)
                {
                    Services.LogService.Instance.Log($"[ERROR] 添加账户失败: {ex.Message}", username);
                    Services.LogService.Instance.Log($"[ERROR] 异常类型: {ex.GetType().Name}", username);
                    Services.LogService.Instance.Log($"[ERROR] 堆栈跟踪: {ex.StackTrace}", username);
                    
                    viewModel.ToastManager.CreateToast()
                        .WithTitle("添加账户失败")
                        .WithContent($"发生错误: {ex.Message}")
                        .OfType(NotificationType.Error)
                        .Dismiss().ByClicking()
                        .Dismiss().After(TimeSpan.FromSeconds(5))
                        .Queue();
                }
            }
            catch (Exception ex)
            {
                Services.LogService.Instance.Log($"[ERROR] ShowAddAccountDialogAsync 发生未捕获的异常: {ex.Message}");
                Services.LogService.Instance.Log($"[ERROR] 异常类型: {ex.GetType().Name}");
                Services.LogService.Instance.Log($"[ERROR] 堆栈跟踪: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Begins a range selection by recording the index of the item under a left press as the
        /// anchor. It is skipped while a reorder drag owns the pointer, and presses outside any
        /// item set nothing.
        /// </summary>
        private void OnAccountsListBoxPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (_isReordering) return;

            if (sender is not ListBox listBox) return;

            var point = e.GetCurrentPoint(listBox);
            if (!point.Properties.IsLeftButtonPressed) return;

            if ((e.Source as Visual)?.FindAncestorOfType<ListBoxItem>() is { } item)
            {
                _isDraggingSelection = true;
                _selectionStartIndex = listBox.IndexFromContainer(item);
            }
        }

        /// <summary>
        /// While the left button stays down, replaces the selection with every index between the
        /// anchor and the item under the pointer. Example: anchor 2 with the pointer over index 5
        /// selects 2, 3, 4, 5; moving back to 0 clears and selects 0, 1, 2. A move without the
        /// button held ends the gesture, which covers a release the list never saw.
        /// </summary>
        private void OnAccountsListBoxPointerMoved(object? sender, PointerEventArgs e)
        {
            if (_isReordering) return;

            if (!_isDraggingSelection || sender is not ListBox listBox) return;
            
            var point = e.GetCurrentPoint(listBox);
            if (!point.Properties.IsLeftButtonPressed)
            {
                _isDraggingSelection = false;
                _selectionStartIndex = -1;
                return;
            }

            var elementUnderMouse = listBox.InputHitTest(point.Position) as Visual;
            var item = elementUnderMouse?.FindAncestorOfType<ListBoxItem>();
            
            if (item != null)
            {
                var endIndex = listBox.IndexFromContainer(item);
                if (endIndex != -1 && _selectionStartIndex != -1)
                {
                    var selection = listBox.Selection;
                    // Batching makes the clear and the reselection one change instead of a
                    // notification per index.
                    selection.BeginBatchUpdate();
                    try
                    {
                        selection.Clear();
                        // Select everything between start and end
                        int min = Math.Min(_selectionStartIndex, endIndex);
                        int max = Math.Max(_selectionStartIndex, endIndex);
                        
                        for (int i = min; i <= max; i++)
                        {
                            selection.Select(i);
                        }
                    }
                    finally
                    {
                        selection.EndBatchUpdate();
                    }
                }
            }
        }

        private void OnAccountsListBoxPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            // Runs on every release, so the next press starts with a fresh anchor.
            _isDraggingSelection = false;
            _selectionStartIndex = -1;
        }

        /// <summary>
        /// Enter in the search box clears the search rather than submitting it, and the key is
        /// marked handled.
        /// </summary>
        private void OnAccountSearchKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            ClearAccountSearch();
            e.Handled = true;
        }

        private void OnClearAccountSearchClick(object? sender, RoutedEventArgs e)
        {
            ClearAccountSearch();
        }

        /// <summary>
        /// Empties SearchText on the view model and returns focus to the search box.
        /// </summary>
        private void ClearAccountSearch()
        {
            if (DataContext is MainViewModel viewModel)
            {
                viewModel.SearchText = string.Empty;
            }

            AccountSearchTextBox.Focus();
        }

        /// <summary>
        /// Starts a reorder drag from an account's handle; it is refused, with the press marked
        /// handled, while IsSearchActive is true. _isReordering stays set for the whole awaited
        /// DoDragDrop and is cleared in finally, even if the drag throws.
        /// </summary>
        private async void OnDragHandlePointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is MainViewModel vm && vm.IsSearchActive)
            {
                e.Handled = true;
                return;
            }

            if (sender is Border border && border.DataContext is AccountViewModel account)
            {
                var point = e.GetCurrentPoint(this);
                if (!point.Properties.IsLeftButtonPressed) return;

                _isReordering = true;
                e.Handled = true;
                
                var data = new DataObject();
                // The account travels under the key "AccountViewModel", which DragOver and Drop
                // look for.
                data.Set("AccountViewModel", account);
                
                try
                {
                    await DragDrop.DoDragDrop(e, data, DragDropEffects.Move);
                }
                catch (Exception ex)
                {
                     Services.LogService.Instance.Log($"[ERROR] DragDrop failed: {ex.Message}");
                }
                finally
                {
                    _isReordering = false;
                }
            }
        }

        /// <summary>
        /// Shows the move effect only for payloads carrying an account, and no effect while a
        /// search is active.
        /// </summary>
        private void OnAccountsListBoxDragOver(object? sender, DragEventArgs e)
        {
            if (DataContext is MainViewModel vm && vm.IsSearchActive)
            {
                e.DragEffects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            if (e.Data.Contains("AccountViewModel"))
            {
                e.DragEffects = DragDropEffects.Move;
            }
            else
            {
                e.DragEffects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Moves the dragged account to the index of the account under the drop point, then saves
        /// the order. Drops outside any item, onto the same account, or where either account is
        /// missing from Accounts change nothing. Example: dragging the account at index 0 onto the
        /// one at index 3 calls Move(0, 3).
        /// </summary>
        private async void OnAccountsListBoxDrop(object? sender, DragEventArgs e)
        {
            if (sender is not ListBox listBox || DataContext is not MainViewModel vm)
            {
                return;
            }

            if (vm.IsSearchActive)
            {
                e.DragEffects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            if (e.Data.Contains("AccountViewModel") && e.Data.Get("AccountViewModel") is AccountViewModel sourceAccount)
            {
                // To determine the target index, we hit-test the drop position
                
                var point = e.GetPosition(listBox);
                var elementUnderMouse = listBox.InputHitTest(point) as Visual; // Find pointer over
                
                // If we are over a list box item
                ListBoxItem? targetItem = null;
                
                if (elementUnderMouse != null)
                {
                     targetItem = elementUnderMouse.FindAncestorOfType<ListBoxItem>();
                }

                if (targetItem != null)
                {
                    if (targetItem.DataContext is AccountViewModel targetAccount)
                    {
                         if (sourceAccount != targetAccount)
                         {
                             var oldIndex = vm.Accounts.IndexOf(sourceAccount);
                             var newIndex = vm.Accounts.IndexOf(targetAccount);
                             
                             if (oldIndex != -1 && newIndex != -1)
                             {
                                vm.Accounts.Move(oldIndex, newIndex);
                                // Saving right after the move stores the new order.
                                await vm.SaveAccountsAsync();
                             }
                         }
                    }
                }
            }
        }
    }
}
