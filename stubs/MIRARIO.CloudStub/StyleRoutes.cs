// STAND-IN for the document-style server (region style packages): only the routes the code calls.
namespace MIRARIO.CloudStub;

public static class StyleRoutes
{
    public static void Map(WebApplication app, string dataDir)
    {
    }
}
