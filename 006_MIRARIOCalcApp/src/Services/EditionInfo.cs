/*
 * Holds fixed channel and product texts for this build; UnlicensedTitle joins the product name
 * with the channel name.
 */
namespace MIRARIO.Calc.App.Services;

public static class EditionInfo
{
    public const bool IsTrialChannel = false;
    public const string ChannelName = "正式版";
    public const string ChannelCalcText = "按授权选择本地/云端";
    public const string ProductName = "交通事故赔偿计算系统";

    public static string UnlicensedTitle => $"{ProductName}（{ChannelName}·未授权）";
}
