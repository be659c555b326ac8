/*
 * Enums for classifying compensation items and choosing the insurance standard.
 */
namespace MIRARIO.Calc.Core.Rules;

public enum CompensationCategory
{
    Excluded = 0,
    Medical = 1,
    DisabilityDeath = 2,
    Property = 3,
}

public enum TrafficInsuranceStandard
{
    Legacy = 1,
    Current = 2,
}
