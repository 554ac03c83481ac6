/*
 * Code-behind for the login dialog that checks the entered credentials against the chosen profile
 * before saving them. A 100 ms timer enables Save only while both the user name and the password
 * are non-empty. Save disables the window and runs TryToLogin on a worker thread. Its continuation
 * returns to the dispatcher to enable the window again and, on success, close the dialog with a
 * true result. Failures restore the previous profile and are reported in message boxes shown on
 * the UI thread.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace melrilor20xx.Violations
{
    public partial class UpdatePpeAccount
    {
        public UpdatePpeAccount()
        {
            InitializeComponent();
        }

        private DispatcherTimer _buttonsUpdateTimer;
        private void UpdatePpeAccount_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Created only in Loaded, and stopped in OnClosing so it no longer ticks against a
            // closed window.
            _buttonsUpdateTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Normal, Callback, Dispatcher.CurrentDispatcher);
            _buttonsUpdateTimer.Start();

            // show current melrilor/oge profile
            MELRILOR.IsChecked = SyncClient.ProfileIndex == 0;
            // The radio buttons show the profile that is active now, which is the one loaded from
            // the saved account.
            OGE.IsChecked = SyncClient.ProfileIndex == 1;
            UserNameBox.Focus();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            _buttonsUpdateTimer.Stop();
        }

        private void Callback(object sender, EventArgs eventArgs)
        {
            if (UserNameBox.Text.Length > 0 && PasswordBox.Password.Length > 0)
                ButtonSave.IsEnabled = true;
            else
                ButtonSave.IsEnabled = false;
        }

        /// <summary>
        /// Control values are read on the UI thread before Task.Run, since WPF controls cannot be
        /// read from the worker. The OGE radio is not read: any state other than a checked MELRILOR
        /// button selects profile 1.
        /// </summary>
        private Task<bool> TryToLogin()
        {
            string userName = UserNameBox.Text;
            string password = PasswordBox.Password;
            int profileIndex = MELRILOR.IsChecked == true ? 0 : 1;
            int previousProfileIndex = SyncClient.ProfileIndex;

            var owner = this;

            return Task.Run(() =>
            {
                try
                {
                    // The profile is switched before the test calls; each catch below switches it
                    // back, so a failed login leaves the saved account's profile in use.
                    SyncClient.ProfileIndex = profileIndex;
                    // Both test calls use the entered credentials and throw on a 401 or another
                    // network failure. If the chosen profile has sync off, they return without any
                    // request, so the login succeeds without checking the credentials.
                    SyncClient.GetCurrentPpe(userName, password);    // using user-name and password get PPE of current user from API
                    SyncClient.GetRemoteViolations(userName, password);
                    // Credentials are saved only after both calls succeed. The reload then sets
                    // the static account fields and the profile from the file just written.
                    SyncClient.SetAccountData(userName, password);
                    SyncClient.UpdateAccountData();
                    return true;
                }
                catch (WebException ex)
                {
                    SyncClient.ProfileIndex = previousProfileIndex;
                    // A 401 reply gets a wrong-credentials message. Any other HTTP status shows
                    // its description. Failures without an HTTP response fall through to the
                    // general network message below.
                    if (ex.Status == WebExceptionStatus.ProtocolError)
                    {
                        HttpWebResponse response = ex.Response as HttpWebResponse;
                        if (response != null)
                        {
                            if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                Dispatcher.Invoke(() => MessageBox.Show(owner, "Некорректное имя пользователя или пароль", "Ошибка авторизации", MessageBoxButton.OK,
                                    MessageBoxImage.Hand));
                                return false;
                            }
                            Dispatcher.Invoke(() => MessageBox.Show(owner, "Не получилось авторизоваться: " + response.StatusDescription, "Сетевая ошибка", MessageBoxButton.OK,
                                MessageBoxImage.Hand));
                            return false;
                        }
                    }
                    Dispatcher.Invoke(() => MessageBox.Show(owner, "Не получилось авторизоваться: " + ex.Message, "Сетевая ошибка", MessageBoxButton.OK,
                        MessageBoxImage.Hand));
                }
                catch (Exception ex)
                {
                    SyncClient.ProfileIndex = previousProfileIndex;
                    Dispatcher.Invoke(() => MessageBox.Show(owner, "Не получилось авторизоваться: " + ex.Message, "Общая ошибка", MessageBoxButton.OK,
                        MessageBoxImage.Hand));
                }
                // Reached after the network messages that have no return of their own, and after
                // any other exception.
                return false;
            });       
        }

        private  Task<bool> _loginTask = null;
        private void ButtonSave_OnClick(object sender, RoutedEventArgs e)
        {
            // Disabling the whole window blocks a second Save click and Cancel while the login
            // task runs.
            IsEnabled = false;

            _loginTask = TryToLogin();

            // The continuation runs on a pool thread, so everything that touches the window goes
            // through Dispatcher.Invoke. Setting DialogResult to true there closes the modal
            // dialog; on failure the dialog stays open for another try.
            _loginTask.ContinueWith((task) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        IsEnabled = true;

                        if (task.Result)
                            DialogResult = true;

                        _loginTask = null;
                    });
                }
            );
        }

        private void ButtonCancel_OnClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog opened by ShowDialog, and
            // SyncClient.UpdatePpeAccount then returns false.
            DialogResult = false;
        }
    }
}
