namespace MIRARIO.Calc.App.Services;

/// <summary>The kind of document published for "扫码核对" (the <c>caseType</c> of case-post).</summary>
public static class CaseType
{
    /// <summary>The people's mediation agreement.</summary>
    public const int MediationAgreement = 2;
}
