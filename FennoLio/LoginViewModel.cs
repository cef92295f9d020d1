/*
 * Backs the login form with a command that signs in through AuthService. On success it shows a
 * localized welcome and passes the session to OnLoggedIn. On failure it prefers the server's JSON
 * "message" from ApiClient's last error body and otherwise maps the last status code to a
 * localized error. The status line is updated and a message box is shown.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using FennoLio.Services;
using App = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;

namespace FennoLio
{
    public class LoginViewModel : INotifyPropertyChanged
    {
        public string Email { get; set; } = "";
        /// <summary>
        /// The password can be set by the view but read only inside this class.
        /// </summary>
        public string Password { private get; set; } = "";

        private string _statusMessage = "";
        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(); }
        }

        public RelayCommand LoginCommand { get; }
        public Action<UserSession> OnLoggedIn { get; set; }
        /// <summary>
        /// When set, this delegate takes precedence over the Password property.
        /// </summary>
        public Func<string> GetPassword { get; set; }

        private readonly AuthService _authService;
        private readonly ApiClient _apiClient;

        public LoginViewModel(AuthService authService, ApiClient apiClient)
        {
            _authService = authService;
            _apiClient = apiClient;
            // The command wraps the async Login call.
            LoginCommand = new RelayCommand(async _ => await Login());
        }

        private static string L(string key)
        {
            // If no application is running or the resource is missing, the key itself is returned
            // as the text.
            return App.Current?.TryFindResource(key) as string ?? key;
        }

        private async Task Login()
        {
            StatusMessage = L("Login.StatusLoggingIn");

            // The delegate is consulted fresh on each login attempt.
            var pwd = GetPassword?.Invoke() ?? Password;

            var session = await _authService.Login(Email, pwd);

            if (session != null)
            {
                StatusMessage = string.Format(L("Login.StatusWelcome"), session.AccountName);
                OnLoggedIn?.Invoke(session);
            }
            else
            {
                string serverMessage = null;
                try
                {
                    // A body that is not valid JSON, or whose "message" is not a string, is
                    // ignored and the status code decides the message.
                    if (!string.IsNullOrWhiteSpace(_apiClient.LastErrorBody))
                    {
                        using var doc = JsonDocument.Parse(_apiClient.LastErrorBody);
                        var root = doc.RootElement;
                        if (root.TryGetProperty("message", out var msgProp))
                        {
                            serverMessage = msgProp.GetString();
                        }
                    }
                }
                catch { }

                string msg;
                if (!string.IsNullOrWhiteSpace(serverMessage))
                {
                    msg = serverMessage;
                }
                else
                {
                    int status = _apiClient.LastStatusCode;
                    // For example, 0 or 502 gives the server error, 429 the rate message, and 401,
                    // 403 or 404 the invalid-credentials message.
                    msg = status switch
                    {
                        0 => L("Login.Error.Server"),
                        429 => L("Login.Error.TooMany"),
                        401 or 403 => L("Login.Error.Invalid"),
                        _ => (status >= 500) ? L("Login.Error.Server") : L("Login.Error.Invalid"),
                    };
                }

                StatusMessage = msg;
                MessageBox.Show(
                    msg,
                    L("Login.ErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The caller's member name is filled in automatically, so the StatusMessage setter raises
        /// "StatusMessage".
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
