/*
 * Modal sign-in page for a business account that switches in place between login, registration and
 * password-reset modes. It reports the outcome through a TaskCompletionSource supplied by whoever
 * opened it. Build creates the controls once. The two mode flags decide what ApplyModeToUi shows
 * and which App.License call OnSubmit makes. The result is true only after a successful login or
 * registration; the Close button or leaving the page any other way completes it with false.
 */
using Microsoft.Maui.Controls;
using SecureVault.MAUI.Services;
using SecureVault.Shared.Services;
using Colors = Microsoft.Maui.Graphics.Colors;
using Keyboard = Microsoft.Maui.Keyboard;

namespace SecureVault.MAUI.Pages;

public class BusinessAuthPage : ContentPage
{
    /// <summary>
    /// Owned by the caller, who awaits its Task. Only TrySetResult is used, so the first completion
    /// wins and later calls are ignored.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs;
    /// <summary>
    /// Both flags false means login mode. OnForgotPassword and OnToggleMode each clear the other
    /// flag, so at most one is ever true.
    /// </summary>
    private bool _isRegisterMode;
    private bool _isForgotMode;
    private Entry _email = null!, _pwd = null!;
    private Label _titleLbl = null!;
    private Button _submitBtn = null!;
    private Button _toggleBtn = null!;
    private Button _forgotBtn = null!;

    public BusinessAuthPage(TaskCompletionSource<bool> tcs)
    {
        _tcs = tcs;
        Title = Loc.T("Business účet");
        BackgroundColor = Theme.BgDark;
        Build();
    }

    private void Build()
    {
        _titleLbl = new Label { Text = Loc.T("Prihlásenie do Business účtu"), FontSize = 18, FontFamily = "InterBold",
            HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0, 20, 0, 4) };
        var subtitle = new Label { Text = Loc.T("Účet pre synchronizáciu a zdieľanie s tímom."), FontSize = 12,
            TextColor = Theme.TextSec, HorizontalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 24) };
        _email = new Entry { Placeholder = Loc.T("E-mail"), Keyboard = Keyboard.Email,
            BackgroundColor = Colors.Transparent, TextColor = Theme.TextPri, HeightRequest = 48 };
        _pwd = new Entry { Placeholder = Loc.T("Heslo"), IsPassword = true,
            BackgroundColor = Colors.Transparent, TextColor = Theme.TextPri, HeightRequest = 48 };

        _forgotBtn = new Button
        {
            Text = Loc.T("Zabudnuté heslo?"),
            BackgroundColor = Colors.Transparent,
            TextColor = Theme.TextMuted,
            FontSize = 11,
            HeightRequest = 32,
            HorizontalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 0, 0, 12)
        };
        _forgotBtn.Clicked += OnForgotPassword;

        _submitBtn = new Button { Text = Loc.T("Prihlásiť sa"), BackgroundColor = Theme.Blue,
            TextColor = Colors.White, CornerRadius = 10, HeightRequest = 48 };
        _submitBtn.Clicked += OnSubmit;

        _toggleBtn = new Button { Text = Loc.T("Nemám účet — vytvoriť nový"), BackgroundColor = Theme.BgElevated,
            TextColor = Theme.TextSec, CornerRadius = 10, HeightRequest = 44, Margin = new Thickness(0, 8, 0, 0) };
        _toggleBtn.Clicked += OnToggleMode;

        var cancel = new Button { Text = Loc.T("Zavrieť"), BackgroundColor = Colors.Transparent,
            TextColor = Theme.TextMuted, HeightRequest = 40, Margin = new Thickness(0, 16, 0, 0) };
        // The result is set before the pop, so the caller's await completes as soon as Close is
        // tapped.
        cancel.Clicked += async (_, _) => { _tcs.TrySetResult(false); await Navigation.PopModalAsync(); };

        Content = new ScrollView { Content = new VerticalStackLayout
        {
            Padding = new Thickness(24),
            Children = { _titleLbl, subtitle, Ui.Field(_email, 10), Ui.Field(_pwd, 4), _forgotBtn, _submitBtn, _toggleBtn, cancel }
        }};
    }

    /// <summary>
    /// Clears reset mode and flips between login and registration.
    /// </summary>
    private void OnToggleMode(object? s, EventArgs e)
    {
        _isForgotMode = false;
        _isRegisterMode = !_isRegisterMode;
        ApplyModeToUi();
    }

    private void OnForgotPassword(object? s, EventArgs e)
    {
        _isForgotMode = true;
        _isRegisterMode = false;
        ApplyModeToUi();
    }

    /// <summary>
    /// Reset mode hides both the password field and the forgot link, sets its own texts and returns
    /// early. Outside reset mode the forgot link shows only in login mode.
    /// </summary>
    private void ApplyModeToUi()
    {
        _pwd.IsVisible = !_isForgotMode;
        _forgotBtn.IsVisible = !_isForgotMode && !_isRegisterMode;
        if (_isForgotMode)
        {
            _titleLbl.Text = Loc.T("Obnoviť heslo");
            _submitBtn.Text = Loc.T("Poslať odkaz na obnovenie");
            _toggleBtn.Text = Loc.T("Späť na prihlásenie");
            return;
        }

        _titleLbl.Text = _isRegisterMode
            ? Loc.T("Vytvoriť Business účet")
            : Loc.T("Prihlásenie do Business účtu");
        _submitBtn.Text = _isRegisterMode ? Loc.T("Vytvoriť účet") : Loc.T("Prihlásiť sa");
        _toggleBtn.Text = _isRegisterMode
            ? Loc.T("Už mám účet — prihlásiť sa")
            : Loc.T("Nemám účet — vytvoriť nový");
    }

    private async void OnSubmit(object? s, EventArgs e)
    {
        // After trimming, any text containing '@' passes. For example, "a@b" is accepted, while
        // "ab" or only spaces get the alert.
        var email = (_email.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        {
            await DisplayAlert("", Loc.T("Zadaj platný e-mail."), "OK");
            return;
        }

        if (_isForgotMode)
        {
            // In reset mode the password is neither read nor checked. The button is disabled
            // during the request and re-enabled in finally. The same message is shown whether or
            // not such an account exists.
            _submitBtn.IsEnabled = false;
            try
            {
                await App.License.ForgotPasswordAsync(email);
                await DisplayAlert("", Loc.T("Ak účet s týmto e-mailom existuje, poslali sme naň odkaz na obnovenie hesla."), "OK");
            }
            finally { _submitBtn.IsEnabled = true; }
            return;
        }

        var pwd = _pwd.Text ?? "";
        // The password is not trimmed, so eight spaces pass while a seven-character password is
        // rejected.
        if (pwd.Length < 8) { await DisplayAlert("", Loc.T("Minimálne 8 znakov."), "OK"); return; }

        _submitBtn.IsEnabled = false;
        try
        {
            // Registration passes null for both extra arguments. A false result shows a
            // mode-specific alert and leaves the page open for another try. An exception shows its
            // message under an error title. Disabling the button keeps a second tap from starting
            // a parallel request.
            bool ok = _isRegisterMode
                ? await App.License.RegisterAsync(email, pwd, null, null)
                : await App.License.LoginAsync(email, pwd);

            if (!ok)
            {
                await DisplayAlert("", _isRegisterMode
                    ? Loc.T("Registrácia zlyhala. Skús iný e-mail.")
                    : Loc.T("Nesprávny e-mail alebo heslo."), "OK");
                return;
            }
            // Setting true before popping means the false that OnDisappearing sets afterwards is
            // ignored.
            _tcs.TrySetResult(true);
            await Navigation.PopModalAsync();
        }
        catch (Exception ex) { await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK"); }
        finally { _submitBtn.IsEnabled = true; }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Covers every exit that bypasses the Close button and OnSubmit. It completes the task
        // with false only if no result was set yet.
        _tcs.TrySetResult(false);
    }
}
