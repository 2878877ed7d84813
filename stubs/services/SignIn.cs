// Stands in for Microsoft Entra ID sign-in: a tenant's OpenID discovery document, its signing keys (JWKS:
// one RSA key made at start) and a token endpoint that issues RS256 tokens for a named user.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Services;

public sealed class SignIn
{
    private readonly RSA _rsa = RSA.Create(2048);
    private readonly string _n;
    private readonly string _e;

    /// <summary>The key's RFC 7638 thumbprint; tokens carry it as "kid" so the key set can be matched.</summary>
    public string KeyId { get; }

    public SignIn()
    {
        var p = _rsa.ExportParameters(false);
        _n = B64(p.Modulus!);
        _e = B64(p.Exponent!);
        KeyId = B64(SHA256.HashData(Encoding.UTF8.GetBytes($"{{\"e\":\"{_e}\",\"kty\":\"RSA\",\"n\":\"{_n}\"}}")));
    }

    public static string BaseUrl(HttpRequest r) => $"{r.Scheme}://{r.Host}";

    public static string Issuer(HttpRequest r, string tenant) => $"{BaseUrl(r)}/{tenant}/v2.0";

    public void Map(WebApplication app)
    {
        app.MapGet("/{tenant}/v2.0/.well-known/openid-configuration", (string tenant, HttpRequest r) =>
            Results.Json(new JsonObject
            {
                ["issuer"] = Issuer(r, tenant),
                ["token_endpoint"] = $"{BaseUrl(r)}/{tenant}/oauth2/v2.0/token",
                ["jwks_uri"] = $"{BaseUrl(r)}/{tenant}/discovery/v2.0/keys",
                ["grant_types_supported"] = new JsonArray("password"),
                ["response_types_supported"] = new JsonArray("id_token", "token"),
                ["subject_types_supported"] = new JsonArray("pairwise"),
                ["id_token_signing_alg_values_supported"] = new JsonArray("RS256"),
                ["scopes_supported"] = new JsonArray("openid", "profile", "email", "offline_access"),
                ["claims_supported"] = new JsonArray("iss", "aud", "exp", "iat", "nbf", "sub", "oid", "tid",
                    "name", "preferred_username", "roles", "scp", "ver"),
            }));

        app.MapGet("/{tenant}/discovery/v2.0/keys", () =>
            Results.Json(new JsonObject
            {
                ["keys"] = new JsonArray(new JsonObject
                {
                    ["kty"] = "RSA", ["use"] = "sig", ["alg"] = "RS256", ["kid"] = KeyId, ["n"] = _n, ["e"] = _e,
                }),
            }));

        // Resource-owner password grant, form-encoded as for the real endpoint: client_id and username are
        // required; scope, name, roles (comma-separated) and expires_in (seconds; negative gives a token that
        // has already expired) shape the tokens. The id_token's audience is client_id; the access_token's is
        // the resource of the first scope that names one (e.g. https://vault.azure.net/.default), else client_id.
        app.MapPost("/{tenant}/oauth2/v2.0/token", async (string tenant, HttpRequest r) =>
        {
            var form = r.HasFormContentType ? await r.ReadFormAsync() : null;
            string? Field(string name) => form != null && form.TryGetValue(name, out var v) && !string.IsNullOrEmpty(v) ? v.ToString() : null;

            var grant = Field("grant_type");
            if (grant != "password")
                return OAuthError("unsupported_grant_type", $"AADSTS70003: The grant type '{grant}' is not supported by this stand-in; use 'password'.");
            var clientId = Field("client_id");
            if (clientId == null) return OAuthError("invalid_request", "AADSTS900144: The request body must contain the following parameter: 'client_id'.");
            var username = Field("username");
            if (username == null) return OAuthError("invalid_request", "AADSTS900144: The request body must contain the following parameter: 'username'.");

            var scopes = (Field("scope") ?? "openid profile").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var resourceScope = scopes.FirstOrDefault(s => s.Contains("://"));
            var resource = resourceScope == null ? clientId : new Uri(resourceScope).GetLeftPart(UriPartial.Authority);
            var lifetime = int.TryParse(Field("expires_in"), out var secs) ? secs : 3600;

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var exp = now + lifetime;
            // A token asked to be already expired was issued an hour before it expired.
            var iat = lifetime > 0 ? now : exp - 3600;
            var tid = Guid.TryParse(tenant, out var tg) ? tg.ToString() : NameGuid("tenant:" + tenant).ToString();
            var oid = NameGuid($"user:{tid}:{username.ToLowerInvariant()}").ToString();
            var name = Field("name") ?? DisplayName(username);

            JsonObject Claims(string aud)
            {
                var c = new JsonObject
                {
                    ["aud"] = aud, ["iss"] = Issuer(r, tenant), ["iat"] = iat, ["nbf"] = iat, ["exp"] = exp,
                    ["name"] = name, ["preferred_username"] = username, ["oid"] = oid,
                    ["sub"] = B64(SHA256.HashData(Encoding.UTF8.GetBytes(oid + ":" + aud)))[..43],
                    ["tid"] = tid, ["ver"] = "2.0",
                };
                var roles = Field("roles");
                if (roles != null)
                    c["roles"] = new JsonArray(roles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
                return c;
            }

            var access = Claims(resource);
            access["scp"] = string.Join(' ', scopes.Select(s => s.Contains("://") ? s[(s.LastIndexOf('/') + 1)..] : s));
            return Results.Json(new JsonObject
            {
                ["token_type"] = "Bearer",
                ["scope"] = string.Join(' ', scopes),
                ["expires_in"] = lifetime,
                ["ext_expires_in"] = lifetime,
                ["access_token"] = Issue(access),
                ["id_token"] = Issue(Claims(clientId)),
            });
        });
    }

    /// <summary>Signs the claims as a compact RS256 JWT with this stand-in's key.</summary>
    public string Issue(JsonObject claims)
    {
        var header = new JsonObject { ["typ"] = "JWT", ["alg"] = "RS256", ["kid"] = KeyId };
        var signingInput = B64(Encoding.UTF8.GetBytes(header.ToJsonString())) + "." + B64(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        var signature = _rsa.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return signingInput + "." + B64(signature);
    }

    /// <summary>
    /// Returns the claims of a token this stand-in signed and that is within its lifetime, or null with the
    /// reason.
    /// </summary>
    public JsonObject? Validate(string token, out string reason)
    {
        var parts = token.Split('.');
        if (parts.Length != 3) { reason = "The token is malformed."; return null; }
        try
        {
            var ok = _rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromB64(parts[2]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!ok) { reason = "The token signature is invalid."; return null; }
            var claims = JsonNode.Parse(FromB64(parts[1])) as JsonObject;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (claims?["exp"]?.GetValue<long>() is not long exp || exp <= now) { reason = "The token is expired."; return null; }
            if (claims["nbf"]?.GetValue<long>() is long nbf && nbf > now) { reason = "The token is not yet valid."; return null; }
            reason = "";
            return claims;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException or CryptographicException)
        {
            reason = "The token is malformed.";
            return null;
        }
    }

    private static IResult OAuthError(string error, string description) =>
        Results.Json(new JsonObject { ["error"] = error, ["error_description"] = description }, statusCode: 400);

    private static string DisplayName(string username)
    {
        var local = username.Split('@')[0];
        return string.Join(' ', local.Split('.', '_', '-').Where(p => p.Length > 0)
            .Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
    }

    /// <summary>A stable id for a name, so the same user gets the same object id in every run.</summary>
    private static Guid NameGuid(string name)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(name))[..16];
        bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes);
    }

    public static string B64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
