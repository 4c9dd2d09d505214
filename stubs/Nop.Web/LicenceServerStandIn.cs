// Stand-in for the plug-in's licence server, which can't be had: it refuses every request, with a reason.
namespace Nop.Web;

/// <summary>The licence server's endpoints</summary>
public static class LicenceServerStandIn
{
    public static void Map(WebApplication app) =>
        app.MapPost("/licence-server/{request}", (string request) => Results.Json(new
        {
            status = "NotLicensed",
            errors = new[] { $"The licence server stand-in refuses every request ({request})." }
        }, statusCode: StatusCodes.Status403Forbidden));
}
