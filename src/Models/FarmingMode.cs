namespace Steam_Card_Farmer.Models;

/// <summary>
/// 挂卡方式
/// </summary>
public enum FarmingMode
{
    /// <summary>
    /// 单账号按顺序挂卡
    /// </summary>
    SingleSequential = 0,

    /// <summary>
    /// 多账号按顺序挂卡
    /// </summary>
    MultiSequential = 1,

    /// <summary>
    /// 指定id挂卡
    /// </summary>
    SpecificId = 2
}
