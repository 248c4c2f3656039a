// Stands in for NxtPlatform's rights API: GET /v1/users/{subject}/rights answers a user's Data Link rights per
// tenant (customer number) from the data file, and only to that user's own live access token.
using System.Text.Json.Nodes;

static class Rights
{
    public static void MapRights(this WebApplication app, StandIns s) =>
        app.MapGet("/v1/users/{subject}/rights", (string subject, HttpRequest request) =>
        {
            var user = s.BearerUser(request);
            if (user is null) return Results.Unauthorized();
            if (user != subject) return Results.StatusCode(StatusCodes.Status403Forbidden);
            lock (s.Gate)
            {
                var tenants = s.User(user)?["rights"]?.DeepClone() ?? new JsonObject();
                return Results.Text(new JsonObject { ["tenants"] = tenants }.ToJsonString(), "application/json");
            }
        });
}
