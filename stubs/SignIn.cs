// Stands in for Visma.Connect, the OpenID Connect sign-in: /connect/authorize signs the configured user in at
// once (no page) and redirects back with a code; /connect/token redeems that code (PKCE S256) or a refresh token
// (rotated) for opaque tokens and an HS256-signed id_token.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

/// <summary>
/// Answers OpenID Connect authorize and token requests: authorize stores a five-minute code tied to
/// the client, redirect URI and PKCE challenge, and token redeems that code or a refresh token once
/// for a new access token, a replacement refresh token and an id_token.
/// </summary>
static class SignIn
{
    public static void MapSignIn(this WebApplication app, StandIns s)
    {
        // In this stub, authorize signs the configured user in at once, with no sign-in page or
        // consent, unlike a real OpenID Connect provider. It also ignores any nonce parameter, so
        // no nonce ever appears in the id_token, whereas such a provider puts the nonce it was
        // sent into the id_token.
        app.MapGet("/connect/authorize", (HttpRequest request) =>
        {
            var q = request.Query;
            string clientId = q["client_id"].ToString(), redirectUri = q["redirect_uri"].ToString(), state = q["state"].ToString();
            if (!IsRegistered(s, clientId, redirectUri))
            {
                // Never redirect to a URI the client did not register.
                return Results.Text($"Unknown client '{clientId}', or redirect URI '{redirectUri}' is not registered for it.", statusCode: 400);
            }

            var (error, description) =
                q["response_type"] != "code" ? ("unsupported_response_type", "Only response_type=code is supported.")
                : string.IsNullOrEmpty(q["code_challenge"]) || q["code_challenge_method"] != "S256" ? ("invalid_request", "PKCE with code_challenge_method=S256 is required.")
                : (null, null);
            var answer = new Dictionary<string, string?> { ["error"] = error, ["error_description"] = description };
            if (error is null)
            {
                var code = StandIns.NewToken();
                s.Codes[code] = new Grant(s.SignInUser, clientId, q["scope"].ToString(), DateTimeOffset.UtcNow.AddMinutes(5), redirectUri, q["code_challenge"]);
                answer = new() { ["code"] = code };
            }

            if (!string.IsNullOrEmpty(state)) answer["state"] = state;
            return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, answer));
        });

        app.MapPost("/connect/token", async (HttpRequest request) =>
        {
            if (!request.HasFormContentType) return Refuse(400, "invalid_request");
            var form = await request.ReadFormAsync();
            var clientId = form["client_id"].ToString();
            if (Client(s, clientId) is not { } client) return Refuse(401, "invalid_client");
            if (client["secret"]?.ToString() is { } secret && form["client_secret"] != secret) return Refuse(401, "invalid_client");

            var now = DateTimeOffset.UtcNow;
            Grant? grant;
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    // A code is redeemed once: taken out whether or not the rest checks out.
                    grant = s.Codes.TryRemove(form["code"].ToString(), out var code) && code.Client == clientId && code.Expires > now &&
                            code.RedirectUri == form["redirect_uri"] && code.Challenge == S256(form["code_verifier"].ToString()) ? code : null;
                    break;
                case "refresh_token":
                    grant = s.RefreshTokens.TryRemove(form["refresh_token"].ToString(), out var refresh) && refresh.Client == clientId ? refresh : null;
                    break;
                default:
                    return Refuse(400, "unsupported_grant_type");
            }

            if (grant is null) return Refuse(400, "invalid_grant");

            var accessToken = StandIns.NewToken();
            var refreshToken = StandIns.NewToken();
            s.AccessTokens[accessToken] = grant with { Expires = now.AddSeconds(s.TokenSeconds) };
            s.RefreshTokens[refreshToken] = grant with { Expires = DateTimeOffset.MaxValue };
            return Results.Json(new
            {
                access_token = accessToken,
                token_type = "Bearer",
                expires_in = s.TokenSeconds,
                refresh_token = refreshToken,
                id_token = IdToken(s, $"{request.Scheme}://{request.Host}", grant, now),
                scope = grant.Scope,
            });
        });
    }

    private static JsonObject? Client(StandIns s, string clientId)
    {
        lock (s.Gate) return s.Data["clients"]?[clientId] as JsonObject;
    }

    private static bool IsRegistered(StandIns s, string clientId, string redirectUri)
    {
        lock (s.Gate) return Client(s, clientId)?["redirectUris"] is JsonArray uris && uris.Any(uri => uri?.ToString() == redirectUri);
    }

    private static string S256(string verifier) => WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    private static IResult Refuse(int status, string error) => Results.Json(new { error }, statusCode: status);

    private static string IdToken(StandIns s, string issuer, Grant grant, DateTimeOffset now)
    {
        static string Part(object value) => WebEncoders.Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(value));
        var unsigned = Part(new { alg = "HS256", typ = "JWT" }) + "." + Part(new
        {
            iss = issuer,
            sub = grant.User,
            aud = grant.Client,
            iat = now.ToUnixTimeSeconds(),
            exp = now.AddSeconds(s.TokenSeconds).ToUnixTimeSeconds(),
            name = s.User(grant.User)?["name"]?.ToString(),
        });
        return unsigned + "." + WebEncoders.Base64UrlEncode(HMACSHA256.HashData(s.IdTokenKey, Encoding.ASCII.GetBytes(unsigned)));
    }
}
