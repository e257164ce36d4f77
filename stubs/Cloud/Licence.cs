// Stand-in for the licence server that Services/Licensing/TokenService.cs posts the licence key
// to. It refuses every key (403): no licence is valid against it.
namespace Cloud;

public static class Licence
{
    /// <summary>The request bodies received, oldest first.</summary>
    public static readonly System.Collections.Concurrent.ConcurrentQueue<string> Requests = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/ident/api.php", async (HttpRequest request) =>
        {
            Requests.Enqueue(await new StreamReader(request.Body).ReadToEndAsync());
            return Results.Json(new { error = "licence refused" }, statusCode: StatusCodes.Status403Forbidden);
        });
    }
}
