// Stand-in for the GitHub, GitLab and Git LFS servers: a small in-memory program that answers
// only the calls Graft's hosting providers (004_GraftHosting) and `git lfs` make. Not a real host.
//
// Start: dotnet run --project stubs/HostingServer -- --urls http://127.0.0.1:PORT
// (without --urls it takes a free port on 127.0.0.1 and prints it).
//
// - GitHub REST under /api/v3, GitHub device flow at /login/device/code and
//   /login/oauth/access_token; GitLab REST under /api/v4, GitLab device flow at
//   /oauth/authorize_device and /oauth/token; Git LFS batch and locking API under
//   /<owner>/<repo>.git/info/lfs/.
// - Tokens: any non-empty bearer token that does not contain "bad" is accepted, and so is every
//   token the device flow issued. The user a token signs in as is the token's text before its
//   first '-' (token "alice-1" is user "alice"); device-flow tokens belong to "octocat".
//   A token containing "bad" answers 401.
// - Git LFS: a request with Basic credentials acts as that user name, a bearer token as its user,
//   no credentials as "anonymous". Locks and objects are kept per repository.
// - Repositories need no set-up: one comes into being on the first call naming it. GitHub and
//   GitLab share the one store, so a pull request is also a merge request.
// - Sign-in and CI are plain stand-ins: a device code's first poll answers pending, the next the
//   token; each new pull request (and each new GitLab pipeline on a ref) records a pipeline run
//   with a "build" job that passed and a "test" job that failed. A pull request's file list is one
//   added file named after its head branch; with --git-root <folder>, a bare repository
//   <folder>/<owner>/<repo>.git (pushed to by a test) gives the head commit and the changed files instead.
using System.Text;
using System.Text.Json;

namespace Graft.Stubs.Hosting;

public static class StandInServer
{
    public const string LoginKey = "login";

    /// <summary>Builds the server; the caller starts it. Binds 127.0.0.1 on a free port unless --urls says otherwise.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls("http://127.0.0.1:0");
        }

        var app = builder.Build();
        var store = new Store { GitRoot = app.Configuration["git-root"] };
        DeviceFlowApi.Map(app, store);
        GitHubApi.Map(app.MapGroup("/api/v3").AddEndpointFilter(Authorize(store, "Bad credentials")), store);
        GitLabApi.Map(app.MapGroup("/api/v4").AddEndpointFilter(Authorize(store, "401 Unauthorized")), store);
        LfsApi.Map(app, store);
        return app;
    }

    private static Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object?>> Authorize(Store store, string message) =>
        async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
            if (store.UserOfToken(token) is not { } login)
            {
                return Results.Json(new { message }, statusCode: 401);
            }

            context.HttpContext.Items[LoginKey] = login;
            return await next(context);
        };

    public static string Login(HttpContext context) => (string)context.Items[LoginKey]!;

    public static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    public static string? Iso(DateTimeOffset? time) => time?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    public static async Task<JsonElement> ReadJsonAsync(HttpRequest request)
    {
        try
        {
            using var document = await JsonDocument.ParseAsync(request.Body);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return default;
        }
    }

    public static string? Str(this JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    public static int PerPage(HttpRequest request, int fallback) =>
        int.TryParse(request.Query["per_page"], out var count) && count > 0 ? count : fallback;

    public static IResult Message(int status, string message) => Results.Json(new { message }, statusCode: status);

    public static string Decode(string segment) => Uri.UnescapeDataString(segment);

    public static string Utf8(byte[] bytes) => Encoding.UTF8.GetString(bytes);
}
