/*
 * Lists the license states: not activated, active, or one of five other conditions such as expiry
 * or tampering.
 */
namespace MIRARIO.Calc.App.Licensing;

public enum LicenseStatus
{
    NotActivated,

    Active,

    Expired,

    MachineMismatch,

    InvalidCode,

    Tampered,

    TimeRolledBack,
}
