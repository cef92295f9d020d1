using System.Windows;

namespace FennoLio
{
    /// <summary>
    /// The view LoginViewModel was written for; on a successful login it opens the home window.
    /// </summary>
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();

            var apiClient = new ApiClient();
            var viewModel = new LoginViewModel(new AuthService(apiClient), apiClient)
            {
                GetPassword = () => PasswordBox.Password,
                OnLoggedIn = OnLoggedIn
            };

            var saved = LoginStorage.Load();
            viewModel.Email = saved.Email;
            DataContext = viewModel;
            // Set after the binding has filled the box, so the hint shows only when it is empty.
            WatermarkService.SetWatermark(EmailBox, "E-mail");
            PasswordBox.Password = saved.Password;
            RememberBox.IsChecked = saved.Remember;
        }

        private void OnLoggedIn(UserSession session)
        {
            if (RememberBox.IsChecked == true)
                new LoginStorage { Remember = true, Email = session.Email, Password = session.Password }.Save();
            else
                LoginStorage.Clear();

            var home = new HomeWindow(session);
            Application.Current.MainWindow = home;
            home.Show();
            Close();
        }
    }
}
