// Stands in for Azure Key Vault's secrets REST API: GET /secrets/{name}?api-version=... answers
// {"value": ...} from a secrets file (a JSON object of name → value, read on each request) for a Bearer
// token that the sign-in stand-in issued and that has not expired.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Services;

public static class KeyVault
{
    public static void Map(WebApplication app, SignIn signIn, string secretsFile)
    {
        app.MapGet("/secrets/{name}", (string name, HttpRequest r) =>
        {
            if (string.IsNullOrEmpty(r.Query["api-version"]))
                return Error(400, "BadParameter", "The request URI contains an invalid parameter: api-version is required.");

            var auth = r.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || auth.Length <= 7)
                return Error(403, "Forbidden", "The request has no Bearer token; access to secrets is denied.");
            if (signIn.Validate(auth[7..].Trim(), out var reason) == null)
                return Error(401, "Unauthorized", "AKV10022: Invalid audience or token. " + reason);

            var secrets = JsonNode.Parse(File.ReadAllText(secretsFile))!.AsObject();
            // Secret names are case-insensitive in Key Vault.
            var hit = secrets.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase));
            if (hit.Key == null || hit.Value == null)
                return Error(404, "SecretNotFound", $"A secret with (name/id) {name} was not found in this key vault.");

            var value = hit.Value.GetValue<string>();
            var version = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(hit.Key + "\n" + value))[..16]).ToLowerInvariant();
            var updated = new DateTimeOffset(File.GetLastWriteTimeUtc(secretsFile)).ToUnixTimeSeconds();
            return Results.Json(new JsonObject
            {
                ["value"] = value,
                ["id"] = $"{SignIn.BaseUrl(r)}/secrets/{hit.Key}/{version}",
                ["attributes"] = new JsonObject
                {
                    ["enabled"] = true, ["created"] = updated, ["updated"] = updated,
                    ["recoveryLevel"] = "Recoverable+Purgeable",
                },
            });
        });
    }

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);
}
