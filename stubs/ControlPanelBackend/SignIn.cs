// Stand-in for the sign-in service: OpenID Connect discovery, authorize (a form that lists the
// users of the settings), token, userinfo and end-session. It checks no password and signs no
// token; the tokens carry sub, userName, avatar, role and permissions. A cookie keeps who signed
// in on this browser until end-session.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Primitives;

namespace ControlPanelBackend;

public static class SignIn
{
    public record User(string Sub, string UserName, string Avatar, string[] Roles, long Permissions);

    /// <summary>
    /// Codes stay here until the token endpoint redeems them and never expire, while a standard
    /// OpenID Connect provider lets an authorization code live only briefly.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (User User, string Nonce, string ClientId)> codes = new();

    public static void MapSignIn(this WebApplication app)
    {
        var users = app.Configuration.GetSection("Users").Get<User[]>();

        app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var issuer = Issuer(request);
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = issuer,
                ["authorization_endpoint"] = issuer + "/connect/authorize",
                ["token_endpoint"] = issuer + "/connect/token",
                ["userinfo_endpoint"] = issuer + "/connect/userinfo",
                ["end_session_endpoint"] = issuer + "/connect/endsession",
                ["jwks_uri"] = issuer + "/connect/jwks",
                ["response_types_supported"] = new[] { "code" },
                ["subject_types_supported"] = new[] { "public" },
                ["id_token_signing_alg_values_supported"] = new[] { "none" },
                ["code_challenge_methods_supported"] = new[] { "S256" },
            });
        });

        // Lists no keys, since the tokens are unsigned, while a standard provider lists its
        // signing keys here.
        app.MapGet("/connect/jwks", () => Results.Json(new { keys = Array.Empty<object>() }));

        app.MapGet("/connect/authorize", (HttpRequest request) =>
        {
            // A silent sign-in gets a code for the user of the sign-in cookie, or needs the form.
            if (request.Query["prompt"] == "none")
            {
                var user = users.FirstOrDefault(u => u.Sub == request.Cookies[Cookie]);
                return user == null
                    ? Results.Redirect($"{request.Query["redirect_uri"]}?error=login_required&state={Uri.EscapeDataString(request.Query["state"])}")
                    : Grant(user, request.Query);
            }

            var hidden = string.Concat(request.Query.Select(q =>
                $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(q.Key)}\" value=\"{WebUtility.HtmlEncode(q.Value)}\">"));
            var buttons = string.Concat(users.Select(u =>
                $"<button name=\"user\" value=\"{WebUtility.HtmlEncode(u.Sub)}\">{WebUtility.HtmlEncode(u.UserName)} ({string.Join(", ", u.Roles)}, permissions {u.Permissions})</button><br>"));
            return Results.Content(
                $"<!DOCTYPE html><html><body><h3>Sign in as</h3><form method=\"post\">{hidden}{buttons}</form></body></html>",
                "text/html");
        });

        app.MapPost("/connect/authorize", async (HttpRequest request, HttpResponse response) =>
        {
            var form = await request.ReadFormAsync();
            response.Cookies.Append(Cookie, form["user"], new CookieOptions { HttpOnly = true, Path = "/connect" });
            return Grant(users.First(u => u.Sub == form["user"]), form);
        });

        app.MapPost("/connect/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            // Only the code is checked here, while a standard OpenID Connect provider also checks
            // the PKCE code_verifier, the redirect_uri and the client.
            if (!codes.TryRemove(form["code"].ToString(), out var grant))
            {
                return Results.BadRequest(new { error = "invalid_grant" });
            }

            var token = Token(grant.User, Issuer(request), grant.ClientId, grant.Nonce);
            return Results.Json(new Dictionary<string, object>
            {
                ["id_token"] = token,
                ["access_token"] = token,
                ["token_type"] = "Bearer",
                ["expires_in"] = 3600,
                ["scope"] = "openid profile",
            });
        });

        app.MapGet("/connect/userinfo", (HttpRequest request) =>
        {
            // The bearer token is read without checking its signature, audience or expiry. A
            // malformed token, or one for an unknown user, throws here instead of getting the 401
            // that a standard provider returns.
            var payload = request.Headers.Authorization.ToString().Split('.')[1];
            var claims = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(Base64Url(payload));
            var user = users.First(u => u.Sub == claims["sub"].GetString());
            return Results.Json(Claims(user));
        });

        app.MapGet("/connect/endsession", (HttpResponse response, string post_logout_redirect_uri, string state) =>
        {
            response.Cookies.Delete(Cookie, new CookieOptions { Path = "/connect" });
            return Results.Redirect($"{post_logout_redirect_uri}?state={Uri.EscapeDataString(state ?? "")}");
        });
    }

    private const string Cookie = "signin";

    private static IResult Grant(User user, IEnumerable<KeyValuePair<string, StringValues>> request)
    {
        var values = request.ToDictionary(v => v.Key, v => v.Value.ToString());
        var code = Guid.NewGuid().ToString("N");
        codes[code] = (user, values.GetValueOrDefault("nonce"), values.GetValueOrDefault("client_id"));
        return Results.Redirect($"{values["redirect_uri"]}?code={code}&state={Uri.EscapeDataString(values["state"])}");
    }

    private static string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static Dictionary<string, object> Claims(User user) => new()
    {
        ["sub"] = user.Sub,
        ["userName"] = user.UserName,
        ["avatar"] = user.Avatar,
        ["role"] = user.Roles,
        ["permissions"] = user.Permissions,
    };

    private static string Token(User user, string issuer, string clientId, string nonce)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = Claims(user);
        claims["iss"] = issuer;
        claims["aud"] = clientId;
        claims["nonce"] = nonce;
        claims["iat"] = now;
        claims["exp"] = now + 3600;
        return $"{Base64Url(new { alg = "none", typ = "JWT" })}.{Base64Url(claims)}.";
    }

    private static string Base64Url(object value) =>
        Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64Url(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
    }
}
