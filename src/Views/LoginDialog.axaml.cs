/*
 * Collects a new account either as typed username, password, optional code and persona state, or
 * by QR sign-in. The dialog closes with true to log in and false to cancel, and the caller then
 * reads the typed fields or QrAuthResult. The first time the QR tab, at index 1, is selected, it
 * starts its own SteamClient with a background callback pump. It shows the challenge as a QR
 * image, redrawn when the URL changes, and waits for approval. Closing the dialog cancels the
 * token, which ends the pump loop and the polling.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using QRCoder;
using SteamKit2;
using SteamKit2.Authentication;
using SukiUI.Controls;
using Steam_Card_Farmer.Models;
using Steam_Card_Farmer.Services;

namespace Steam_Card_Farmer.Views;

/// <summary>
/// 添加账户对话框：用户名密码，或扫码登录
/// </summary>
public partial class LoginDialog : SukiWindow
{
    /// <summary>
    /// Once set, it also marks that QR sign-in has started, and it is never cleared, so revisiting
    /// the tab does not start a second session.
    /// </summary>
    private CancellationTokenSource? _qrCts;

    /// <summary>
    /// 创建对话框，关闭时停止扫码
    /// </summary>
    public LoginDialog()
    {
        InitializeComponent();
        // Stops the pump and any QR polling; does nothing if the QR tab was never opened.
        Closed += (_, _) => _qrCts?.Cancel();
    }

    /// <summary>
    /// 用户名
    /// </summary>
    public string Username => UsernameTextBox.Text?.Trim() ?? string.Empty;

    /// <summary>
    /// 密码
    /// </summary>
    public string Password => PasswordTextBox.Text ?? string.Empty;

    /// <summary>
    /// 预先输入的 Steam Guard 验证码
    /// </summary>
    public string? AuthCode => AuthCodeTextBox.Text?.Trim();

    /// <summary>
    /// 登录后的在线状态
    /// </summary>
    public LoginPersonaState SelectedLoginPersonaState => InvisibleRadioButton.IsChecked == true ? LoginPersonaState.Invisible : LoginPersonaState.Online;

    /// <summary>
    /// 扫码登录的结果（未扫码为 null）
    /// </summary>
    public LoginResult? QrAuthResult { get; private set; }

    private void OnLoginClick(object? sender, RoutedEventArgs e) => Close(true);

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);

    private void OnLoginTabsSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is TabControl { SelectedIndex: 1 } && _qrCts == null) _ = StartQrAuthAsync();
    }

    private async Task StartQrAuthAsync()
    {
        _qrCts = new CancellationTokenSource();
        var token = _qrCts.Token;
        var client = new SteamClient();
        var manager = new CallbackManager(client);
        var connected = new TaskCompletionSource();
        manager.Subscribe<SteamClient.ConnectedCallback>(_ => connected.TrySetResult());
        // ConnectedCallback fires only through this pump; each wait lasts up to one second, so
        // cancellation is noticed within about a second.
        _ = Task.Run(() =>
        {
            while (!token.IsCancellationRequested) manager.RunWaitCallbacks(TimeSpan.FromSeconds(1));
        });
        try
        {
            client.Connect();
            // Waiting with the token lets a close during connect end through
            // OperationCanceledException, which is silently ignored.
            await connected.Task.WaitAsync(token);
            var auth = await client.Authentication.BeginAuthSessionViaQRAsync(new AuthSessionDetails { DeviceFriendlyName = "Steam 挂卡助手" });
            ShowQrCode(auth.ChallengeURL);
            // The handler is set after the first image is drawn; the change can arrive off the UI
            // thread, so the redraw is posted to it.
            auth.ChallengeURLChanged = () => Dispatcher.UIThread.Post(() => ShowQrCode(auth.ChallengeURL));
            var result = await auth.PollingWaitForResultAsync(token);
            LogService.Instance.Log("扫码登录已确认", result.AccountName);
            QrAuthResult = new LoginResult
            {
                Success = true,
                Result = EResult.OK,
                Message = SteamResultHelper.GetLoginErrorMessage(EResult.OK),
                AccountName = result.AccountName,
                RefreshToken = result.RefreshToken,
                AccessToken = result.AccessToken
            };
            // QrAuthResult is set before closing with true so the caller can read it.
            Close(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LogService.Instance.Log($"[ERROR] 扫码登录失败: {ex.Message}");
            // On error the dialog stays open and shows the message in place of the QR prompt.
            QrStatusText.Text = $"扫码登录失败: {ex.Message}";
        }
        finally
        {
            // The temporary client is disconnected on success, cancel and error alike.
            client.Disconnect();
        }
    }

    private void ShowQrCode(string url)
    {
        // Encodes the URL with medium error correction at 8 pixels per module as a PNG and decodes
        // it into the image.
        QrImage.Source = new Bitmap(new MemoryStream(PngByteQRCodeHelper.GetQRCode(url, QRCodeGenerator.ECCLevel.M, 8)));
        QrStatusText.Text = "请使用 Steam 手机应用扫描二维码";
        LogService.Instance.Log("二维码已更新");
    }
}
