// STAND-IN for the party self-print service: only the routes the code calls.
namespace MIRARIO.CloudStub;

public static class PartyPrintRoutes
{
    public static void Map(WebApplication app, string dataDir)
    {
    }
}
