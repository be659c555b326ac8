/*
 * Names the three license editions: Standard, Pro and Enterprise.
 */
namespace MIRARIO.Calc.App.Licensing;

public enum LicenseEdition
{
    Standard,

    Pro,

    Enterprise,
}
