/*
 * Hosts game selection for one account. Save and Cancel both get the window's Close as their
 * command parameter, so their bound commands can close it. On opening, its toasts go to the
 * owner's MainViewModel toast manager. Checking a mode radio button copies that button's
 * FarmingMode tag into the GameSelectionViewModel, while unchecking is ignored.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SukiUI.Controls;
using Steam_Card_Farmer.Models;
using Steam_Card_Farmer.ViewModels;

namespace Steam_Card_Farmer.Views;

/// <summary>
/// 挂卡游戏选择窗口
/// </summary>
public partial class GameSelectionWindow : SukiWindow
{
    /// <summary>
    /// 创建窗口；保存与取消都以关闭窗口为参数
    /// </summary>
    public GameSelectionWindow()
    {
        InitializeComponent();
        SaveButton.CommandParameter = CancelButton.CommandParameter = new Action(Close);
        Opened += (_, _) => ToastHost.Manager = (Owner?.DataContext as MainViewModel)?.ToastManager;
    }

    private void OnModeChecked(object? sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { IsChecked: true, Tag: FarmingMode mode } && DataContext is GameSelectionViewModel vm)
        {
            vm.SelectedMode = mode;
        }
    }
}
