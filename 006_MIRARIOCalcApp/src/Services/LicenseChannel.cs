/*
 * Builds the window title, badge and summary texts from a license state; a null Payload counts as
 * unlicensed whatever EditionName holds.
 */
using MIRARIO.Calc.App.Licensing;

namespace MIRARIO.Calc.App.Services;

public static class LicenseChannel
{
    public static string Title(LicenseState state)
    {
        if (state.Payload is null)
        {
            return EditionInfo.UnlicensedTitle;
        }

        // A licensed title shows the state's edition name in place of the channel name.
        return $"{EditionInfo.ProductName}（{state.EditionName}）";
    }

    public static string Badge(LicenseState state) =>
        state.Payload is null ? "未授权" : state.EditionName;

    public static string Summary(LicenseState state)
    {
        var edition = state.Payload is null ? "未授权" : state.EditionName;
        var timeRule = string.Empty;
        return $"安装包：{EditionInfo.ChannelName} ｜ 授权版本：{edition}{timeRule}";
    }
}
