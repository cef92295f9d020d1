/*
 * Holds the logged-in user's state in memory: the profile fields set by SetBasics, plus an account
 * name and id for each expansion. Expansion keys are trimmed and lower-cased before they are
 * stored, and both dictionaries also compare case-insensitively, so " WotLK " and "wotlk" share
 * one entry. SetAccountsFromLogin fills both maps from login results. GetUsername decides which
 * name to use for an expansion and falls back through several profile fields when none is stored.
 */
using System;
using System.Collections.Generic;

namespace FennoLio
{
    public sealed class UserSession
    {
        public string Email { get; private set; } = "";
        public string AccountName { get; private set; } = "";
        public string Role { get; private set; } = "Player";
        public int GmLevel { get; private set; } = 0;
        public int Coins { get; private set; } = 0;
        public string Token { get; private set; } = "";

        // Password kept in memory only (non-persistent)
        public string Password => _password;

        private readonly Dictionary<string, string> _accounts
            = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _accountIds
            = new(StringComparer.OrdinalIgnoreCase);

        public System.Collections.Generic.IReadOnlyDictionary<string, string> Accounts => _accounts;
        public System.Collections.Generic.IReadOnlyDictionary<string, int> AccountIds => _accountIds;

        private string _password = "";

        public void SetBasics(string email, string accountName, string role, int coins, string token, int gmLevel = 0)
        {
            Email = email ?? "";
            AccountName = accountName ?? "";
            // A blank role becomes Player and a negative GM level becomes 0, while coins are kept
            // exactly as given.
            Role = string.IsNullOrWhiteSpace(role) ? "Player" : role;
            GmLevel = Math.Max(0, gmLevel);
            Coins = coins;
            Token = token ?? "";
        }

        public void SetEmail(string email)
        {
            Email = email ?? "";
        }

        public void SetPassword(string plain) { _password = plain ?? ""; }

        public void SetUsername(string expansion, string username)
        {
            // A blank expansion or username is ignored instead of being stored.
            if (string.IsNullOrWhiteSpace(expansion) || string.IsNullOrWhiteSpace(username))
                return;
            _accounts[expansion.Trim().ToLowerInvariant()] = username;
        }

        public void SetAccountId(string expansion, int accountId)
        {
            if (string.IsNullOrWhiteSpace(expansion))
                return;
            _accountIds[expansion.Trim().ToLowerInvariant()] = accountId;
        }

        public void SetAccountsFromLogin(IEnumerable<(string expansion, string accountName, int? accountId)> entries)
        {
            if (entries == null)
                return;

            foreach (var entry in entries)
            {
                var expansion = entry.expansion;
                var accountName = entry.accountName;
                var accountId = entry.accountId;

                // Each entry may set a name, an id, both or neither. A blank name or a missing id
                // leaves the earlier value for that expansion untouched.
                if (!string.IsNullOrWhiteSpace(accountName))
                    SetUsername(expansion, accountName);

                if (accountId.HasValue)
                    SetAccountId(expansion, accountId.Value);
            }
        }

        public int? GetAccountId(string expansion)
        {
            if (string.IsNullOrWhiteSpace(expansion))
                return null;
            var key = expansion.Trim().ToLowerInvariant();
            // Returns null when the expansion is blank or has no stored id.
            return _accountIds.TryGetValue(key, out var id) ? id : null;
        }

        public string GetUsername(string expansion)
        {
            var key = (expansion ?? "").Trim().ToLowerInvariant();

            // MoP: vždy do RealmList posílej E-MAIL
            if (key == "mop")
                return Email;

            if (_accounts.TryGetValue(key, out var u) && !string.IsNullOrWhiteSpace(u))
                return u;

            // fallback podle tvého dřívějšího chování
            if (!string.IsNullOrWhiteSpace(AccountName))
                return AccountName;

            if (!string.IsNullOrWhiteSpace(Email))
                return Email.Contains('@') ? Email.Split('@')[0] : Email;

            return "player";
        }
    }
}
