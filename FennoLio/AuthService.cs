/*
 * Signs a user in against the launcher login endpoint and builds a UserSession from the JSON
 * reply. Each session value is read through a chain of alternative keys that ends in a default,
 * using the lenient TryGetString and TryGetInt readers. The token is also placed on the shared
 * ApiClient, and per-expansion usernames and account ids come from the top level and from an
 * optional accounts array.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace FennoLio
{
    public class AuthService
    {
        private readonly ApiClient _apiClient;

        public AuthService(ApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        public async Task<UserSession> Login(string email, string password)
        {
            var body = new { email, password };

            var response = await _apiClient.PostAsync("launcher/login", body);
            // A null response and a reply without a true success flag both return null, so callers
            // get one failure value for either case.
            if (response == null)
                return null;
            var root = response.RootElement;
            if (!root.TryGetProperty("success", out var success) || !success.GetBoolean())
                return null;
            var session = new UserSession();
            // Example: a reply with only "username":"ann" and "token":"t" gives name "ann", role
            // "Player", dp 0, token "t" and gm level 0. With no name keys at all, the email
            // becomes the name.
            session.SetBasics(email, TryGetString(root, "accountName") ?? TryGetString(root, "account_name") ?? TryGetString(root, "username") ?? email, TryGetString(root, "role") ?? "Player", TryGetInt(root, "dp") ?? 0, TryGetString(root, "launcher_token") ?? TryGetString(root, "web_ticket") ?? TryGetString(root, "token") ?? "", TryGetInt(root, "gm_level") ?? TryGetInt(root, "gmLevel") ?? TryGetInt(root, "security") ?? 0);
            // Set before the per-expansion parsing below; an empty token from the fallback chain
            // is assigned too.
            _apiClient.BearerToken = session.Token;
            session.SetPassword(password);
            int? mopAccountId = TryGetInt(root, "account_id") ?? TryGetInt(root, "accountId");
            if (mopAccountId.HasValue)
                session.SetAccountId("mop", mopAccountId.Value);
            string currentUsername = TryGetString(root, "username") ?? TryGetString(root, "accountName") ?? TryGetString(root, "account_name");
            if (!string.IsNullOrWhiteSpace(currentUsername))
                session.SetUsername("mop", currentUsername);
            if (root.TryGetProperty("accounts", out var accounts) && accounts.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement account in accounts.EnumerateArray())
                {
                    // Expansion is trimmed and lower-cased, so " MoP " matches "mop"; entries for
                    // any other expansion are ignored. An entry without a username passes an empty
                    // string to SetUsername.
                    string expansion = TryGetString(account, "expansion")?.Trim().ToLowerInvariant();
                    string username = TryGetString(account, "username") ?? "";
                    int? accountId = TryGetInt(account, "account_id") ?? TryGetInt(account, "accountId") ?? TryGetInt(account, "id");
                    if (!string.IsNullOrWhiteSpace(expansion) && (expansion == "mop" || expansion == "wotlk"))
                    {
                        session.SetUsername(expansion, username);
                        if (accountId.HasValue)
                            session.SetAccountId(expansion, accountId.Value);
                    }
                }
            }
            // Runs only when a mop username is known but Accounts has no mop key; the stored name
            // is passed back through SetUsername. The wotlk check below works the same way.
            if (!session.Accounts.ContainsKey("mop") && !string.IsNullOrWhiteSpace(session.GetUsername("mop")))
                session.SetUsername("mop", session.GetUsername("mop"));
            if (!session.Accounts.ContainsKey("wotlk") && !string.IsNullOrWhiteSpace(session.GetUsername("wotlk")))
                session.SetUsername("wotlk", session.GetUsername("wotlk"));
            return session;
        }

        /// <summary>
        /// Strings come back as they are, numbers as their raw JSON text (42 gives "42") and
        /// booleans as "True" or "False". Null, objects and arrays give null, so the caller's
        /// fallback chain moves on to the next key.
        /// </summary>
        private static string TryGetString(JsonElement obj, string prop)
        {
            if (!obj.TryGetProperty(prop, out var element))
                return null;
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.GetRawText(),
                JsonValueKind.True or JsonValueKind.False => element.GetBoolean().ToString(),
                _ => null
            };
        }

        /// <summary>
        /// A JSON number counts only if it fits Int32, so 3.5 or 3000000000 give null. A string
        /// counts only if int.TryParse accepts it, so "7" gives 7.
        /// </summary>
        private static int? TryGetInt(JsonElement obj, string prop)
        {
            if (!obj.TryGetProperty(prop, out var element))
                return null;
            if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var number))
                return number;
            if (element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), out var parsed))
                return parsed;
            return null;
        }
    }
}
