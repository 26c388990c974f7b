// Stand-in for the GitHub and GitLab OAuth device flow (RFC 8628): a code's first poll answers
// authorization_pending, the next one hands out a token for user "octocat".
using static Graft.Stubs.Hosting.StandInServer;

namespace Graft.Stubs.Hosting;

internal static class DeviceFlowApi
{
    private const string GrantType = "urn:ietf:params:oauth:grant-type:device_code";

    public static void Map(WebApplication app, Store store)
    {
        app.MapPost("/login/device/code", (Delegate)((HttpContext c) => StartAsync(c, store, "/login/device")));
        app.MapPost("/oauth/authorize_device", (Delegate)((HttpContext c) => StartAsync(c, store, "/oauth/device")));
        // GitHub answers a pending poll with 200, GitLab with 400.
        app.MapPost("/login/oauth/access_token", (Delegate)((HttpContext c) => PollAsync(c, store, pendingStatus: 200)));
        app.MapPost("/oauth/token", (Delegate)((HttpContext c) => PollAsync(c, store, pendingStatus: 400)));
    }

    private static async Task<IResult> StartAsync(HttpContext context, Store store, string verificationPath)
    {
        var form = await context.Request.ReadFormAsync();
        if (string.IsNullOrWhiteSpace(form["client_id"]))
        {
            return Results.Json(new { error = "unauthorized_client", error_description = "client_id is missing" }, statusCode: 400);
        }

        var code = new DeviceCode(Guid.NewGuid().ToString("N"), Random.Shared.Next(1000, 9999) + "-" + Random.Shared.Next(1000, 9999));
        lock (store.Gate)
        {
            store.DeviceCodes[code.Code] = code;
        }

        var verification = BaseUrl(context.Request) + verificationPath;
        return Results.Json(new
        {
            device_code = code.Code,
            user_code = code.UserCode,
            verification_uri = verification,
            verification_uri_complete = verification + "?user_code=" + code.UserCode,
            expires_in = 900,
            interval = 1,
        });
    }

    private static async Task<IResult> PollAsync(HttpContext context, Store store, int pendingStatus)
    {
        var form = await context.Request.ReadFormAsync();
        if (form["grant_type"] != GrantType)
        {
            return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
        }

        // Unlike GitHub and GitLab, polling never checks client_id, and a code never expires: the
        // advertised expires_in of 900 is not enforced, so expired_token is never returned.
        lock (store.Gate)
        {
            if (!store.DeviceCodes.TryGetValue(form["device_code"].ToString(), out var code))
            {
                return Results.Json(new { error = "incorrect_device_code", error_description = "The device code is not known." }, statusCode: 400);
            }

            if (code.Polls++ == 0)
            {
                return Results.Json(new { error = "authorization_pending", error_description = "The user has not yet approved the code." }, statusCode: pendingStatus);
            }

            store.DeviceCodes.Remove(code.Code);
            var token = "octocat-" + Guid.NewGuid().ToString("N");
            store.IssuedTokens.Add(token);
            return Results.Json(new { access_token = token, token_type = "bearer", scope = "repo" });
        }
    }
}
