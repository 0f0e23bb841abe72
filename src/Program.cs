/*
 * Entry point that configures Avalonia with platform detection and trace logging, then runs it
 * under the classic desktop lifetime.
 */
using System;
using Avalonia;

namespace Steam_Card_Farmer;

/// <summary>
/// 程序入口
/// </summary>
internal static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    /// <summary>
    /// Avalonia 配置（设计器也使用）
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
