/*
 * Pushes one LicenseState into the window title, the badge and the licence card. The channel
 * helpers build the title, badge and summary text, and the hardware code comes from the shared
 * LicenseService.
 */
using Avalonia.Controls;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
    /// <summary>把授权状态写到标题、标题栏徽标与配置页的授权卡片。</summary>
    private void UpdateLicenseUi(LicenseState state)
    {
        // The view model's calculation engine is refreshed before any label changes.
        _viewModel.RefreshCalcEngine();
        Title = LicenseChannel.Title(state);
        if (EditionBadgeText is not null)
        {
            EditionBadgeText.Text = LicenseChannel.Badge(state);
        }

        // Each named control is checked for null, so a missing control is skipped and the others
        // still update.
        if (LicenseStatusText is not null)
        {
            LicenseStatusText.Text = DescribeLicenseStatusWord(state);
            // Active is green, NotActivated is neutral, and every other status uses the error
            // brush.
            LicenseStatusText.Foreground = state.Status == LicenseStatus.Active
                ? PrintOkBrush
                : state.Status == LicenseStatus.NotActivated ? PrintNeutralBrush : PrintErrorBrush;
        }

        if (LicenseSummaryText is not null)
        {
            LicenseSummaryText.Text = LicenseChannel.Summary(state);
        }

        if (LicenseDetailText is not null)
        {
            // When the payload carries an expiry, the date is appended to the detail text as
            // yyyy-MM-dd.
            LicenseDetailText.Text = state.ExpireAt is { } expireAt
                ? $"{state.Detail}（到期 {expireAt:yyyy-MM-dd}）"
                : state.Detail;
        }

        if (MachineCodeText is not null)
        {
            MachineCodeText.Text = LicenseService.Instance.Hardware.DisplayCode;
        }
    }
}
