using CommunityToolkit.Mvvm.ComponentModel;

namespace Steam_Card_Farmer.Models;

/// <summary>
/// 可挂卡的游戏
/// </summary>
public partial class FarmingGame : ObservableObject
{
    /// <summary>
    /// 游戏 AppID
    /// </summary>
    public uint AppId { get; set; }

    /// <summary>
    /// 游戏名称
    /// </summary>
    [ObservableProperty]
    private string _name = string.Empty;

    /// <summary>
    /// 剩余卡牌掉落数
    /// </summary>
    [ObservableProperty]
    private int _remainingDrops;

    /// <summary>
    /// 已玩小时数（批量模式使用）
    /// </summary>
    [ObservableProperty]
    private double _hoursPlayed;

    /// <summary>
    /// 是否选中挂卡
    /// </summary>
    [ObservableProperty]
    private bool _isSelected = true;

    /// <summary>
    /// 是否为手动添加的游戏
    /// </summary>
    public bool IsManuallyAdded { get; set; }
}
