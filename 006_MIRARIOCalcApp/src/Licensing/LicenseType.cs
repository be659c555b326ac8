/*
 * Lists license terms: perpetual, annual, half-year, quarter, month, and trial.
 */
namespace MIRARIO.Calc.App.Licensing;

public enum LicenseType
{
    Perpetual,

    Annual,

    HalfYear,

    Quarter,

    Month,

    Trial,
}
