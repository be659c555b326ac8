namespace MIRARIO.Calc.App.Controls;

/// <summary>
/// The choice of the trial-offer dialog. Later is 0, so a window closed without a choice
/// (title bar, Esc) reads as Later.
/// </summary>
public enum TrialOfferResult
{
    Later = 0,
    Trial,
    Buy,
}
