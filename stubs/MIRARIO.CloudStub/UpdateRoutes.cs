// STAND-IN for the update server (manifest and package): only the routes the code calls.
namespace MIRARIO.CloudStub;

public static class UpdateRoutes
{
    public static void Map(WebApplication app, string dataDir)
    {
    }
}
