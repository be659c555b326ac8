// STAND-IN for the case-publish and agreement-text service: only the routes the code calls.
namespace MIRARIO.CloudStub;

public static class CasePublishRoutes
{
    public static void Map(WebApplication app, string dataDir)
    {
    }
}
