// Stand-in for the Okta sign-in service: one authorization server ("default") speaking OpenID Connect over HTTPS
// on 127.0.0.1:8443. Users and client applications come from users.json; id and access tokens are RS256 JWTs
// signed with a key that is made at first start and kept in the run folder.
// Usage: OktaServer <users.json> <run folder holding server.crt and server.key>
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Primitives;

const string Issuer = "https://127.0.0.1:8443/oauth2/default";
const string ApiAudience = "api://default";
const int TokenLifetime = 3600;
// Any other query or form field is dropped by Params, so PKCE's code_challenge and the
// response_mode that Okta honours have no effect in this stub.
string[] authorizeParams = { "client_id", "redirect_uri", "response_type", "scope", "state", "nonce" };

string usersFile = args.Length > 0 ? args[0] : "users.json";
string runDir = args.Length > 1 ? args[1] : ".";

var directory = JsonSerializer.Deserialize<UserDirectory>(File.ReadAllText(usersFile),
    new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });

// The signing key survives restarts, so tokens given out before a restart still validate.
string keyFile = Path.Combine(runDir, "signing.pem");
// A single key, kept across restarts, signs every token, and /v1/keys always lists only that key,
// unlike Okta, which rotates its signing keys and can publish several.
var rsa = RSA.Create(2048);
if (File.Exists(keyFile))
{
    rsa.ImportFromPem(File.ReadAllText(keyFile));
}
else
{
    File.WriteAllText(keyFile, rsa.ExportPkcs8PrivateKeyPem());
}
var publicKey = rsa.ExportParameters(false);
string kid = B64(SHA256.HashData(publicKey.Modulus)).Substring(0, 16);

// Authorization codes wait here until the client redeems them (once, within five minutes).
var codes = new ConcurrentDictionary<string, Grant>();

var builder = WebApplication.CreateBuilder();
var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(runDir, "server.crt"), Path.Combine(runDir, "server.key"));
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 8443, l => l.UseHttps(certificate)));
var app = builder.Build();
var server = app.MapGroup("/oauth2/default");

server.MapGet("/.well-known/openid-configuration", () => Results.Json(Discovery()));
server.MapGet("/.well-known/oauth-authorization-server", () => Results.Json(Discovery()));

server.MapGet("/v1/keys", () => Results.Json(new
{
    keys = new[] { new { kty = "RSA", alg = "RS256", use = "sig", kid, n = B64(publicKey.Modulus), e = B64(publicKey.Exponent) } }
}));

server.MapGet("/v1/authorize", (HttpRequest request) => Authorize(Params(request.Query), false));

server.MapPost("/v1/authorize", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    return Authorize(Params(form), true, form["username"], form["password"]);
});

server.MapPost("/v1/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string clientId = form["client_id"], clientSecret = form["client_secret"];
    string basic = request.Headers.Authorization;
    if (basic != null && basic.StartsWith("Basic "))
    {
        string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(basic.Substring(6))).Split(':', 2);
        clientId = WebUtility.UrlDecode(pair[0]);
        clientSecret = pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : null;
    }
    var client = directory.Clients.Find(c => c.ClientId == clientId && c.ClientSecret == clientSecret);
    if (client == null)
        return Error(401, "invalid_client", "Client authentication failed.");

    User user;
    string scope, nonce = null;
    switch ((string)form["grant_type"])
    {
        case "authorization_code":
            if (!codes.TryRemove((string)form["code"] ?? "", out var grant) || grant.Client != client
                || grant.RedirectUri != form["redirect_uri"] || grant.Expires < DateTime.UtcNow)
                return Error(400, "invalid_grant", "The authorization code is invalid or has expired.");
            (user, scope, nonce) = (grant.User, grant.Scope, grant.Nonce);
            break;
        case "password":
            user = FindUser(form["username"], form["password"]);
            if (user == null)
                return Error(400, "invalid_grant", "The credentials provided were invalid.");
            scope = (string)form["scope"] ?? "openid";
            break;
        // Grant types other than the two above, such as refresh_token and client_credentials that
        // Okta serves, are refused here, and no refresh token is ever issued.
        default:
            return Error(400, "unsupported_grant_type", "The grant type is not supported.");
    }

    string[] scopes = scope.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    // As with Okta's custom authorization servers, the access token's subject is the user's login.
    var access = new Dictionary<string, object>
    {
        ["ver"] = 1, ["jti"] = RandomToken(), ["iss"] = Issuer, ["aud"] = ApiAudience, ["iat"] = now, ["exp"] = now + TokenLifetime,
        ["cid"] = client.ClientId, ["uid"] = user.Id, ["scp"] = scopes, ["sub"] = user.Username, ["preferred_username"] = user.Username
    };
    var response = new Dictionary<string, object>
    {
        ["token_type"] = "Bearer", ["expires_in"] = TokenLifetime, ["access_token"] = Sign(access), ["scope"] = string.Join(' ', scopes)
    };
    if (scopes.Contains("openid"))
    {
        var id = new Dictionary<string, object>
        {
            ["ver"] = 1, ["iss"] = Issuer, ["aud"] = client.ClientId, ["sub"] = user.Id, ["iat"] = now, ["exp"] = now + TokenLifetime,
            ["auth_time"] = now
        };
        if (!string.IsNullOrEmpty(nonce))
            id["nonce"] = nonce;
        foreach (var claim in UserClaims(user, scopes))
            id[claim.Key] = claim.Value;
        response["id_token"] = Sign(id);
    }
    request.HttpContext.Response.Headers.CacheControl = "no-store";
    return Results.Json(response);
});

server.MapMethods("/v1/userinfo", new[] { "GET", "POST" }, (HttpRequest request) =>
{
    string authorization = request.Headers.Authorization;
    JsonElement? token = authorization != null && authorization.StartsWith("Bearer ") ? Verify(authorization.Substring(7)) : null;
    var user = token != null && token.Value.GetProperty("aud").GetString() == ApiAudience
        ? directory.Users.Find(u => u.Id == token.Value.GetProperty("uid").GetString())
        : null;
    if (user == null)
    {
        request.HttpContext.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
        return Results.StatusCode(401);
    }
    string[] scopes = token.Value.GetProperty("scp").EnumerateArray().Select(s => s.GetString()).ToArray();
    var info = new Dictionary<string, object> { ["sub"] = user.Id };
    foreach (var claim in UserClaims(user, scopes))
        info[claim.Key] = claim.Value;
    return Results.Json(info);
});

// There is no sign-in session kept here, so signing out only sends the browser back to the application.
server.MapGet("/v1/logout", (HttpRequest request) =>
{
    // Okta's logout reads id_token_hint and checks the redirect against that token's client, while
    // this stub reads no hint and accepts a URI registered by any client.
    string target = request.Query["post_logout_redirect_uri"];
    if (string.IsNullOrEmpty(target))
        return Results.Content("<!DOCTYPE html><html><body><p>You are signed out.</p></body></html>", "text/html; charset=utf-8");
    if (!directory.Clients.Any(c => c.PostLogoutRedirectUris.Contains(target)))
        return Error(400, "invalid_request", "The post_logout_redirect_uri is not registered.");
    return Results.Redirect(AddQuery(target, "state", request.Query["state"]));
});

app.Run();

Dictionary<string, object> Discovery() => new()
{
    ["issuer"] = Issuer,
    ["authorization_endpoint"] = Issuer + "/v1/authorize",
    ["token_endpoint"] = Issuer + "/v1/token",
    ["userinfo_endpoint"] = Issuer + "/v1/userinfo",
    ["jwks_uri"] = Issuer + "/v1/keys",
    ["end_session_endpoint"] = Issuer + "/v1/logout",
    ["response_types_supported"] = new[] { "code" },
    ["response_modes_supported"] = new[] { "query" },
    ["grant_types_supported"] = new[] { "authorization_code", "password" },
    ["subject_types_supported"] = new[] { "public" },
    ["scopes_supported"] = new[] { "openid", "profile", "email" },
    ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
    ["token_endpoint_auth_methods_supported"] = new[] { "client_secret_basic", "client_secret_post" },
    ["claims_supported"] = new[] { "iss", "sub", "aud", "iat", "exp", "auth_time", "nonce", "name", "preferred_username", "email" }
};

// Shows the sign-in form; a posted form with a known user and password goes back to the client with a code.
IResult Authorize(Dictionary<string, string> p, bool posted, string username = null, string password = null)
{
    var client = directory.Clients.Find(c => c.ClientId == p.GetValueOrDefault("client_id"));
    string redirectUri = p.GetValueOrDefault("redirect_uri");
    if (client == null || !client.RedirectUris.Contains(redirectUri))
        return Results.Content("<!DOCTYPE html><html><body><p>Unknown client or redirect_uri.</p></body></html>", "text/html; charset=utf-8", null, 400);
    string state = p.GetValueOrDefault("state");
    // Only the code response type is served here, while Okta also accepts id_token and token
    // response types, which get unsupported_response_type in this stub.
    if (p.GetValueOrDefault("response_type") != "code")
        return Results.Redirect(AddQuery(AddQuery(redirectUri, "error", "unsupported_response_type"), "state", state));
    string scope = p.GetValueOrDefault("scope") ?? "";
    if (!scope.Split(' ').Contains("openid"))
        return Results.Redirect(AddQuery(AddQuery(redirectUri, "error", "invalid_scope"), "state", state));
    if (!posted)
        return SignInPage(p, null, null);

    var user = FindUser(username, password);
    if (user == null)
        return SignInPage(p, username, "Unable to sign in: wrong username or password.");
    string code = RandomToken();
    codes[code] = new Grant(client, user, redirectUri, scope, p.GetValueOrDefault("nonce"), DateTime.UtcNow.AddMinutes(5));
    return Results.Redirect(AddQuery(AddQuery(redirectUri, "code", code), "state", state));
}

IResult SignInPage(Dictionary<string, string> p, string username, string error)
{
    var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Sign in</title></head><body><h1>Sign in</h1>");
    if (error != null)
        html.Append("<p style=\"color:#b00\">").Append(WebUtility.HtmlEncode(error)).Append("</p>");
    html.Append("<form method=\"post\" action=\"/oauth2/default/v1/authorize\">");
    foreach (var field in p)
        html.Append($"<input type=\"hidden\" name=\"{field.Key}\" value=\"{WebUtility.HtmlEncode(field.Value)}\">");
    html.Append($"<p><label>Username <input name=\"username\" value=\"{WebUtility.HtmlEncode(username)}\" autofocus></label></p>");
    html.Append("<p><label>Password <input name=\"password\" type=\"password\"></label></p>");
    html.Append("<p><button type=\"submit\">Sign in</button></p></form></body></html>");
    return Results.Content(html.ToString(), "text/html; charset=utf-8");
}

Dictionary<string, string> Params(IEnumerable<KeyValuePair<string, StringValues>> source) =>
    source.Where(kv => authorizeParams.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => (string)kv.Value);

User FindUser(string username, string password) =>
    directory.Users.Find(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase) && u.Password == password);

IEnumerable<KeyValuePair<string, object>> UserClaims(User user, string[] scopes)
{
    if (scopes.Contains("profile"))
    {
        yield return new("name", user.Name);
        yield return new("preferred_username", user.Username);
    }
    if (scopes.Contains("email"))
    {
        yield return new("email", user.Email);
        yield return new("email_verified", true);
    }
}

IResult Error(int status, string error, string description) =>
    Results.Json(new { error, error_description = description }, statusCode: status);

string Sign(Dictionary<string, object> claims)
{
    string header = B64(JsonSerializer.SerializeToUtf8Bytes(new { kid, alg = "RS256" }));
    string payload = B64(JsonSerializer.SerializeToUtf8Bytes(claims));
    byte[] signature = rsa.SignData(Encoding.ASCII.GetBytes(header + "." + payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    return header + "." + payload + "." + B64(signature);
}

// The claims of a token this server signed that has not expired, otherwise null.
JsonElement? Verify(string token)
{
    string[] parts = token.Split('.');
    if (parts.Length != 3)
        return null;
    try
    {
        if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromB64(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            return null;
        var claims = JsonDocument.Parse(FromB64(parts[1])).RootElement;
        if (claims.GetProperty("iss").GetString() != Issuer || claims.GetProperty("exp").GetInt64() < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            return null;
        return claims;
    }
    catch (Exception e) when (e is FormatException || e is JsonException || e is KeyNotFoundException)
    {
        return null;
    }
}

static string AddQuery(string uri, string name, string value) =>
    value == null ? uri : uri + (uri.Contains('?') ? "&" : "?") + name + "=" + Uri.EscapeDataString(value);

static string RandomToken() => B64(RandomNumberGenerator.GetBytes(24));

static string B64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

static byte[] FromB64(string text)
{
    string s = text.Replace('-', '+').Replace('_', '/');
    return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
}

record Grant(Client Client, User User, string RedirectUri, string Scope, string Nonce, DateTime Expires);

class UserDirectory
{
    public List<User> Users { get; set; }
    public List<Client> Clients { get; set; }
}

class User
{
    public string Id { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
}

class Client
{
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public List<string> RedirectUris { get; set; }
    public List<string> PostLogoutRedirectUris { get; set; }
}
