/*
 * Saves the remembered login to login.json in a FennoLio folder under the roaming AppData
 * directory and reads it back. The password is encrypted with Windows DPAPI for the current user
 * and stored as Base64 in PasswordProtected, while the plain Password field is written empty. Load
 * decrypts it back into Password. Every file or decryption failure is swallowed, so callers get
 * either nothing or a blank instance.
 */
using System;
using System.IO;
using System.Text.Json;

namespace FennoLio
{
    public class LoginStorage
    {
        public bool Remember { get; set; }
        public string Email { get; set; } = "";
        public string Password { get; set; } = "";
        /// <summary>
        /// Holds the Base64 text of the DPAPI-encrypted password.
        /// </summary>
        public string PasswordProtected { get; set; } = "";
        private static readonly JsonSerializerOptions JsonReadOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        private static readonly JsonSerializerOptions JsonWriteOptions = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        private static string FilePath =>
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "FennoLio",
                "login.json"
            );

        /// <summary>
        /// A null or whitespace password is stored as an empty string and is not encrypted.
        /// </summary>
        private static string Protect(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            var bytes = System.Text.Encoding.UTF8.GetBytes(value);
            var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        /// <summary>
        /// Bad Base64, or data that DPAPI cannot decrypt for this Windows user, yields an empty
        /// password rather than an exception.
        /// </summary>
        private static string Unprotect(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value)) return "";
                var bytes = Convert.FromBase64String(value);
                var raw = System.Security.Cryptography.ProtectedData.Unprotect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(raw);
            }
            catch
            {
                return "";
            }
        }

        public void Save()
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // A separate instance is written, so this object's Password is left unchanged
                // while the saved copy carries only the encrypted form.
                var payload = new LoginStorage
                {
                    Email = Email,
                    Remember = Remember,
                    Password = "",
                    PasswordProtected = Protect(Password)
                };

                var json = JsonSerializer.Serialize(payload, JsonWriteOptions);
                // Each save overwrites the whole file.
                File.WriteAllText(FilePath, json);
            }
            catch
            {
            }
        }
        public static void Clear()
        {
            try
            {
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
            }
            catch { }
        }

        public static LoginStorage Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // A file holding the JSON literal null yields a fresh instance instead of
                    // null.
                    var obj = JsonSerializer.Deserialize<LoginStorage>(File.ReadAllText(FilePath)) ?? new LoginStorage();

                    // Password is replaced only when an encrypted value is present.
                    if (!string.IsNullOrWhiteSpace(obj.PasswordProtected))
                        obj.Password = Unprotect(obj.PasswordProtected);

                    return obj;
                }
            }
            catch { }

            // A missing, unreadable or malformed file gives default values: not remembered, and
            // empty email and password.
            return new LoginStorage();
        }
    }
}
