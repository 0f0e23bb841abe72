using System.Linq;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Steam_Card_Farmer.ViewModels;

/// <summary>
/// 拖动手柄：选中且未在搜索时显示（IsSelected, MainViewModel）
/// </summary>
public static class DragHandleVisibilityConverter
{
    /// <summary>
    /// 实例
    /// </summary>
    public static readonly IMultiValueConverter Instance = new FuncMultiValueConverter<object?, bool>(values =>
    {
        var list = values.ToList();
        return list[0] is true && list[1] is MainViewModel { IsSearchActive: false };
    });
}

/// <summary>
/// 大于 0 为 true
/// </summary>
public static class IntToBoolConverter
{
    /// <summary>
    /// 实例
    /// </summary>
    public static readonly IValueConverter Instance = new FuncValueConverter<int, bool>(value => value > 0);
}

/// <summary>
/// 连接状态颜色：已连接绿色，否则灰色
/// </summary>
public static class BoolToColorConverter
{
    /// <summary>
    /// 实例
    /// </summary>
    public static readonly IMultiValueConverter Instance = new FuncMultiValueConverter<object?, Color>(values =>
        values.FirstOrDefault() is true ? Color.Parse("#FF22C55E") : Color.Parse("#FF9CA3AF"));
}

/// <summary>
/// 连接状态文字
/// </summary>
public static class BoolToConnectionTextConverter
{
    /// <summary>
    /// 实例
    /// </summary>
    public static readonly IValueConverter Instance = new FuncValueConverter<bool, string>(connected => connected ? "已连接" : "未连接");
}

/// <summary>
/// 登录状态文字
/// </summary>
public static class BoolToLoginTextConverter
{
    /// <summary>
    /// 实例
    /// </summary>
    public static readonly IValueConverter Instance = new FuncValueConverter<bool, string>(loggedIn => loggedIn ? "已登录" : "未登录");
}

/// <summary>
/// 在线状态按钮提示（true 为隐身）
/// </summary>
public static class BoolToPersonaStateTooltipConverter
{
    /// <summary>
    /// 实例
    /// </summary>
    public static readonly IValueConverter Instance = new FuncValueConverter<bool, string>(invisible =>
        invisible ? "当前隐身，点击切换为在线" : "当前在线，点击切换为隐身");
}

/// <summary>
/// 在线状态文字（LoggedIn, PersonaState）
/// </summary>
public static class BoolToPersonaStateTextConverter
{
    /// <summary>
    /// 实例
    /// </summary>
    public static readonly IMultiValueConverter Instance = new FuncMultiValueConverter<object?, string>(values =>
    {
        var list = values.ToList();
        return list[0] is not true ? "离线" : list[1] is true ? "隐身" : "在线";
    });
}

/// <summary>
/// 当前游戏文字（CurrentGameName, CurrentGameTime）
/// </summary>
public static class GameInfoToTextConverter
{
    /// <summary>
    /// 实例
    /// </summary>
    public static readonly IMultiValueConverter Instance = new FuncMultiValueConverter<object?, string>(values =>
    {
        var list = values.ToList();
        return $"{list[0]} · {list[1]:F1} 小时";
    });
}
