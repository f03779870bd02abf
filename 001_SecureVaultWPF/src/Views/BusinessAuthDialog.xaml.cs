/*
 * Modal dialog for a Business account with three modes: login, register and password reset. Two
 * flags track the mode, and ApplyModeToUi redraws titles, button texts and field visibility from
 * them. OnSubmit validates input and then calls ForgotPasswordAsync, RegisterAsync or LoginAsync
 * on App.License; a successful login or registration sets DialogResult true and closes. A
 * _submitting flag blocks a second submit while a call is awaited.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SecureVault.Shared.Services;
using SecureVault.WPF.Services;

namespace SecureVault.WPF.Views
{
    public sealed partial class BusinessAuthDialog : Window
    {
        public BusinessAuthDialog()
        {
            InitializeComponent();
            WindowCorners.DisableSystemRounding(this);
        }

        private void OnDrag(object s, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left) DragMove(); }
        private void OnClose(object s, RoutedEventArgs e) { DialogResult = false; Close(); }

        private bool _isRegisterMode;
        private bool _isForgotMode;

        /// <summary>
        /// Always leaves reset mode and flips the register flag.
        /// </summary>
        private void OnToggleMode(object s, RoutedEventArgs e)
        {
            _isForgotMode = false;
            _isRegisterMode = !_isRegisterMode;
            ApplyModeToUi();
        }

        private void OnForgotPassword(object s, RoutedEventArgs e)
        {
            // Clearing the register flag here, and the forgot flag in OnToggleMode, keeps the two
            // flags from ever both being true.
            _isForgotMode = true;
            _isRegisterMode = false;
            ApplyModeToUi();
        }

        private void ApplyModeToUi()
        {
            // Hides any earlier error on every mode change, so stale messages don't carry over.
            ErrBox.Visibility = Visibility.Collapsed;
            PwdLabel.Visibility = _isForgotMode ? Visibility.Collapsed : Visibility.Visible;
            PwdBox.Visibility = _isForgotMode ? Visibility.Collapsed : Visibility.Visible;
            // The reset link is offered only in plain login mode.
            ForgotPwdBtn.Visibility = (_isForgotMode || _isRegisterMode) ? Visibility.Collapsed : Visibility.Visible;

            if (_isForgotMode)
            {
                TitleTb.Text = Loc.T("Obnoviť heslo");
                SubmitBtn.Content = Loc.T("Poslať odkaz na obnovenie");
                ToggleModeBtn.Content = Loc.T("Späť na prihlásenie");
            }
            else
            {
                TitleTb.Text = _isRegisterMode ? Loc.T("Vytvoriť Business účet") : Loc.T("Prihlásenie do Business účtu");
                SubmitBtn.Content = _isRegisterMode ? Loc.T("Vytvoriť účet") : Loc.T("Prihlásiť sa");
                ToggleModeBtn.Content = _isRegisterMode
                    ? Loc.T("Už mám účet — prihlásiť sa")
                    : Loc.T("Nemám účet — vytvoriť nový");
            }
        }

        private bool _submitting;
        private async void OnSubmit(object s, RoutedEventArgs e)
        {
            // Every exit path clears the flag again, either in the early-return branches or in a
            // finally block.
            if (_submitting) return;
            _submitting = true;
            ErrBox.Visibility = Visibility.Collapsed;

            string email = EmailBox.Text.Trim();
            // Only a light check: the address must be non-blank after trimming and contain an '@'.
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            {
                ShowErr(Loc.T("Zadaj platný e-mail.")); _submitting = false; return;
            }

            if (_isForgotMode)
            {
                SubmitBtn.IsEnabled = false;
                SubmitBtn.Content = Loc.T("Prosím čakajte…");
                try
                {
                    await App.License.ForgotPasswordAsync(email);
                    // The same message is shown whether or not the account exists. This branch has
                    // no catch, so a thrown exception leaves the handler after the finally block
                    // restores the button.
                    ShowErr(Loc.T("Ak účet s týmto e-mailom existuje, poslali sme naň odkaz na obnovenie hesla."));
                }
                finally
                {
                    _submitting = false;
                    SubmitBtn.IsEnabled = true;
                    SubmitBtn.Content = Loc.T("Poslať odkaz na obnovenie");
                }
                return;
            }
            string pass = PwdBox.Password;
            // Length counts UTF-16 chars, and anything shorter than 8 is rejected before any
            // network call.
            if (pass.Length < 8) { ShowErr(Loc.T("Minimálne 8 znakov.")); _submitting = false; return; }

            SubmitBtn.IsEnabled = false;
            SubmitBtn.Content = Loc.T("Prosím čakajte…");
            try
            {
                bool success;
                if (_isRegisterMode)
                    success = await App.License.RegisterAsync(email, pass);
                else
                    success = await App.License.LoginAsync(email, pass);

                // A false result gets a message for the current mode, while exceptions go to the
                // catch and get ErrorMessages.Friendly text.
                if (!success)
                {
                    ShowErr(_isRegisterMode ? Loc.T("Registrácia zlyhala. Skús iný e-mail.") : Loc.T("Nesprávny e-mail alebo heslo."));
                    return;
                }

                DialogResult = true;
                Close();
            }
            catch (Exception ex) { ShowErr(ErrorMessages.Friendly(ex, "BusinessAuth")); }
            finally
            {
                _submitting = false;
                SubmitBtn.IsEnabled = true;
                // Restores the label for the current mode; this also runs after a successful
                // Close.
                SubmitBtn.Content = _isRegisterMode ? Loc.T("Vytvoriť účet") : Loc.T("Prihlásiť sa");
            }
        }

        private void ShowErr(string m) { ErrText.Text = m; ErrBox.Visibility = Visibility.Visible; }
    }
}
