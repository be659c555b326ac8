// STAND-IN for the licence server (always refuses): only the routes the code calls.
namespace MIRARIO.CloudStub;

public static class LicenseRoutes
{
    public static void Map(WebApplication app, string dataDir)
    {
    }
}
