// Stand-in for the Zaldelin sign-in service: a plain OpenID Connect provider for a public client
// using the authorization code flow with PKCE (what the desktop's Duende OidcClient does). The
// authorize page asks for e-mail, first and last name; whoever fills it in is signed in. Codes and
// access tokens live in memory; id tokens are RS256 JWTs signed with a key made at start.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZaldelinServer;

public static class Oidc
{
    private record Identity(string Subject, string Email, string GivenName, string FamilyName);

    private record PendingCode(Identity Identity, string ClientId, string RedirectUri, string? Nonce,
        string? CodeChallenge, string? CodeChallengeMethod, DateTimeOffset Expires);

    private static readonly RSA _key = RSA.Create(2048);
    private static readonly string _keyId = Base64Url(RandomNumberGenerator.GetBytes(8));
    private static readonly ConcurrentDictionary<string, PendingCode> _codes = new();
    private static readonly ConcurrentDictionary<string, (Identity Identity, DateTimeOffset Expires)> _accessTokens = new();
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

    private static string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}";

    public static void Map(WebApplication app)
    {
        app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var issuer = Issuer(request);
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = issuer,
                ["authorization_endpoint"] = issuer + "/connect/authorize",
                ["token_endpoint"] = issuer + "/connect/token",
                ["userinfo_endpoint"] = issuer + "/connect/userinfo",
                ["jwks_uri"] = issuer + "/.well-known/jwks",
                ["response_types_supported"] = new[] { "code" },
                ["grant_types_supported"] = new[] { "authorization_code" },
                ["subject_types_supported"] = new[] { "public" },
                ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
                ["scopes_supported"] = new[] { "openid", "profile", "email" },
                ["claims_supported"] = new[] { "sub", "email", "given_name", "family_name", "name" },
                ["token_endpoint_auth_methods_supported"] = new[] { "none" },
                ["code_challenge_methods_supported"] = new[] { "S256", "plain" },
            });
        });

        app.MapGet("/.well-known/jwks", () =>
        {
            var parameters = _key.ExportParameters(false);
            return Results.Json(new
            {
                keys = new[]
                {
                    new { kty = "RSA", use = "sig", alg = "RS256", kid = _keyId, n = Base64Url(parameters.Modulus!), e = Base64Url(parameters.Exponent!) }
                }
            });
        });

        app.MapGet("/connect/authorize", (HttpRequest request) =>
        {
            var query = request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
            var error = CheckAuthorizeRequest(query);
            return error is not null ? Results.BadRequest(error) : Page(query, null);
        });

        app.MapPost("/connect/authorize", async (HttpRequest request) =>
        {
            var form = (await request.ReadFormAsync()).ToDictionary(f => f.Key, f => f.Value.ToString().Trim());
            var error = CheckAuthorizeRequest(form);
            if (error is not null) return Results.BadRequest(error);
            var email = form.GetValueOrDefault("email") ?? "";
            if (email.Length == 0 || !email.Contains('@'))
                return Page(form, "Please enter your e-mail address.");

            var identity = new Identity(email.ToLowerInvariant(), email,
                form.GetValueOrDefault("given_name") ?? "", form.GetValueOrDefault("family_name") ?? "");
            var code = Base64Url(RandomNumberGenerator.GetBytes(32));
            _codes[code] = new PendingCode(identity, form["client_id"], form["redirect_uri"], form.GetValueOrDefault("nonce"),
                form.GetValueOrDefault("code_challenge"), form.GetValueOrDefault("code_challenge_method"),
                DateTimeOffset.UtcNow.AddMinutes(5));

            var redirect = form["redirect_uri"];
            var query = "code=" + Uri.EscapeDataString(code);
            if (!string.IsNullOrEmpty(form.GetValueOrDefault("state")))
                query += "&state=" + Uri.EscapeDataString(form["state"]);
            return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + query);
        });

        app.MapPost("/connect/token", async (HttpRequest request) =>
        {
            var form = (await request.ReadFormAsync()).ToDictionary(f => f.Key, f => f.Value.ToString());
            if (form.GetValueOrDefault("grant_type") != "authorization_code")
                return TokenError("unsupported_grant_type");
            if (!_codes.TryRemove(form.GetValueOrDefault("code") ?? "", out var pending) || pending.Expires < DateTimeOffset.UtcNow)
                return TokenError("invalid_grant", "Unknown or expired code");
            if (form.GetValueOrDefault("redirect_uri") != pending.RedirectUri)
                return TokenError("invalid_grant", "redirect_uri differs from the authorize request");
            if (form.TryGetValue("client_id", out var clientId) && clientId != pending.ClientId)
                return TokenError("invalid_client");
            if (!PkceMatches(pending, form.GetValueOrDefault("code_verifier")))
                return TokenError("invalid_grant", "code_verifier does not match the code_challenge");

            var accessToken = Base64Url(RandomNumberGenerator.GetBytes(32));
            _accessTokens[accessToken] = (pending.Identity, DateTimeOffset.UtcNow + TokenLifetime);
            return Results.Json(new Dictionary<string, object>
            {
                ["access_token"] = accessToken,
                ["token_type"] = "Bearer",
                ["expires_in"] = (int)TokenLifetime.TotalSeconds,
                ["scope"] = "openid profile email",
                ["id_token"] = IdToken(Issuer(request), pending, accessToken),
            });
        });

        app.MapMethods("/connect/userinfo", ["GET", "POST"], (HttpRequest request) =>
        {
            var header = request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
            if (!_accessTokens.TryGetValue(token, out var entry) || entry.Expires < DateTimeOffset.UtcNow)
                return Results.Unauthorized();
            return Results.Json(Claims(entry.Identity));
        });
    }

    private static string? CheckAuthorizeRequest(IReadOnlyDictionary<string, string> values)
    {
        if (values.GetValueOrDefault("response_type") != "code") return "response_type must be code";
        if (string.IsNullOrEmpty(values.GetValueOrDefault("client_id"))) return "client_id is missing";
        // Any absolute redirect_uri is accepted here. An OpenID Connect provider redirects only to
        // a URI registered in advance for the client.
        if (!Uri.TryCreate(values.GetValueOrDefault("redirect_uri"), UriKind.Absolute, out _)) return "redirect_uri is missing";
        var method = values.GetValueOrDefault("code_challenge_method");
        if (!string.IsNullOrEmpty(method) && method is not ("S256" or "plain")) return "code_challenge_method must be S256 or plain";
        return null;
    }

    private static bool PkceMatches(PendingCode pending, string? verifier)
    {
        if (string.IsNullOrEmpty(pending.CodeChallenge)) return true;
        if (string.IsNullOrEmpty(verifier)) return false;
        var expected = pending.CodeChallengeMethod == "plain"
            ? verifier
            : Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(pending.CodeChallenge));
    }

    private static IResult TokenError(string error, string? description = null) =>
        Results.Json(new { error, error_description = description }, statusCode: 400);

    private static Dictionary<string, object> Claims(Identity identity) => new()
    {
        ["sub"] = identity.Subject,
        ["email"] = identity.Email,
        ["given_name"] = identity.GivenName,
        ["family_name"] = identity.FamilyName,
        ["name"] = $"{identity.GivenName} {identity.FamilyName}".Trim(),
    };

    private static string IdToken(string issuer, PendingCode pending, string accessToken)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = Claims(pending.Identity);
        claims["iss"] = issuer;
        claims["aud"] = pending.ClientId;
        claims["iat"] = now;
        claims["nbf"] = now;
        claims["auth_time"] = now;
        claims["exp"] = now + (long)TokenLifetime.TotalSeconds;
        // at_hash: left half of the SHA-256 of the access token (RS256).
        claims["at_hash"] = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(accessToken))[..16]);
        if (!string.IsNullOrEmpty(pending.Nonce)) claims["nonce"] = pending.Nonce;

        var header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", kid = _keyId, typ = "JWT" }));
        var payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims));
        var signature = _key.SignData(Encoding.ASCII.GetBytes(header + "." + payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return $"{header}.{payload}.{Base64Url(signature)}";
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static IResult Page(IReadOnlyDictionary<string, string> values, string? message)
    {
        static string E(string? text) => WebUtility.HtmlEncode(text ?? "");
        var hidden = new StringBuilder();
        foreach (var name in new[] { "response_type", "client_id", "redirect_uri", "scope", "state", "nonce", "code_challenge", "code_challenge_method" })
            if (values.TryGetValue(name, out var value))
                hidden.Append($"<input type=\"hidden\" name=\"{name}\" value=\"{E(value)}\">\n");
        var html = $$"""
            <!DOCTYPE html>
            <html><head><meta charset="utf-8"><title>Zaldelin sign-in</title>
            <style>
              body { font-family: sans-serif; background: #f3f4f6; display: flex; justify-content: center; padding-top: 8vh; }
              form { background: #fff; padding: 24px 32px; border-radius: 8px; width: 320px; box-shadow: 0 2px 8px #0002; }
              label { display: block; margin-top: 12px; font-size: 14px; }
              input[type=text], input[type=email] { width: 100%; box-sizing: border-box; padding: 8px; margin-top: 4px; }
              button { margin-top: 20px; width: 100%; padding: 10px; }
              .error { color: #b91c1c; }
            </style></head>
            <body><form method="post" action="authorize">
            <h2>Sign in to Zaldelin</h2>
            {{(message is null ? "" : $"<p class=\"error\">{E(message)}</p>")}}
            {{hidden}}
            <label>E-mail <input type="email" id="email" name="email" required value="{{E(values.GetValueOrDefault("email"))}}"></label>
            <label>First name <input type="text" id="given_name" name="given_name" value="{{E(values.GetValueOrDefault("given_name"))}}"></label>
            <label>Last name <input type="text" id="family_name" name="family_name" value="{{E(values.GetValueOrDefault("family_name"))}}"></label>
            <button type="submit" id="submit">Sign in</button>
            </form></body></html>
            """;
        return Results.Content(html, "text/html; charset=utf-8");
    }
}
