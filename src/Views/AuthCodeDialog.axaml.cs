/*
 * Asks for one Steam Guard code, wording the prompt for an app code or an e-mail code and focusing
 * the input when the window opens. OK closes with the trimmed text as the result, and Cancel
 * closes with null.
 */
using Avalonia.Interactivity;
using SukiUI.Controls;

namespace Steam_Card_Farmer.Views;

/// <summary>
/// Steam Guard 验证码对话框（取消时结果为 null）
/// </summary>
public partial class AuthCodeDialog : SukiWindow
{
    /// <summary>
    /// 为账户询问邮箱验证码或手机验证器验证码
    /// </summary>
    public AuthCodeDialog(string username, bool isAppCode)
    {
        InitializeComponent();
        PromptText.Text = isAppCode
            ? $"请输入账户 {username} 的手机验证器（Steam 令牌）验证码"
            : $"请输入 Steam 发送到账户 {username} 邮箱的验证码";
        Opened += (_, _) => CodeTextBox.Focus();
    }

    private void OnOkClick(object? sender, RoutedEventArgs e) => Close(CodeTextBox.Text?.Trim());

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(null);
}
