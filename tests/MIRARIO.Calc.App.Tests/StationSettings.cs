/*
 * Builds AppSettings aimed at a test station process, with its token and URL, unless primaryUrl
 * replaces the URL.
 */
using MIRARIO.Calc.App.Services;
using MIRARIO.Tests;

namespace MIRARIO.Calc.App.Tests;

internal static class StationSettings
{
    /// <summary>App settings pointing at this station.</summary>
    public static AppSettings Settings(this StationProcess station, string? primaryUrl = null) => new()
    {
        PrintStationUrl = primaryUrl ?? station.Url,
        PrintStationToken = station.Token,
        RegistrationCode = "app-tests",
        PrintOperator = "测试员"
    };
}
