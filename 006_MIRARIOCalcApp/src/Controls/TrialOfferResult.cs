namespace MIRARIO.Calc.App.Controls;

/// <summary>
/// The choice of the trial-offer dialog. Later is 0, so a window closed without a choice
/// (title bar, Esc) reads as Later; Skip is the name the main window tests for it.
/// </summary>
public enum TrialOfferResult
{
    Later = 0,
    Skip = Later,
    Trial,
    Buy,
}
