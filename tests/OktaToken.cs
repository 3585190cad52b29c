/*
 * Fetches bearer tokens for the test agents by posting an OAuth2 password-grant form to a local
 * token endpoint and pulling access_token out of the JSON reply with a regular expression. For
 * blocks on both HTTP calls. Bearer prefixes the token with the scheme for an Authorization
 * header.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace Tests
{
    /// <summary>
    /// Access tokens from the Okta replacement (stubs/OktaServer, started by scripts/services.sh),
    /// asked for with the password grant of the client that Engage's web.config names.
    /// </summary>
    public static class OktaToken
    {
        public const string Agent = "agent1@wellato.example";
        public const string AgentWithoutAccess = "agent2@wellato.example";

        public static string For(string username, string password = null)
        {
            // Without a password, Agent gets its own and every other name gets the second agent's,
            // so any other account needs its password passed in.
            password = password ?? (username == Agent ? "Agent1-pass" : "Agent2-pass");
            using (var http = new HttpClient())
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "grant_type", "password" }, { "username", username }, { "password", password }, { "scope", "openid profile" },
                    { "client_id", "engage-client" }, { "client_secret", "engage-secret" }
                });
                var reply = http.PostAsync("https://127.0.0.1:8443/oauth2/default/v1/token", form).Result.Content.ReadAsStringAsync().Result;
                // A reply without an access_token field raises nothing here; the failed match's
                // group value is returned, and the trouble shows only when a service refuses the
                // header.
                return Regex.Match(reply, "\"access_token\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
            }
        }

        public static string Bearer(string username = Agent) => "Bearer " + For(username);
    }
}
