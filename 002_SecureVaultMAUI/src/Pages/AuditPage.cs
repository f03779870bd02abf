/*
 * Shows the vault's audit log as a scrolling list of cards, each with the entry's Action, Details
 * and Timestamp. The vault is reloaded and the whole page content replaced every time the page
 * appears, so the list reflects the current log without any separate refresh step.
 */
using Microsoft.Maui.Controls;
using SecureVault.MAUI.Services;
using SecureVault.Shared.Services;

namespace SecureVault.MAUI.Pages;

public class AuditPage : ContentPage
{
    public AuditPage()
    {
        Title = Loc.T("Audit log");
        BackgroundColor = Theme.BgDark;
    }

    /// <summary>
    /// Build runs here rather than in the constructor so that each visit reads the current vault
    /// state.
    /// </summary>
    protected override void OnAppearing() { base.OnAppearing(); Build(); }

    private void Build()
    {
        List<SecureVault.Shared.Models.AuditLogEntry> logs;
        // Reversing shows the stored order backwards, so the last stored entry is at the top. If
        // loading throws, an empty list is shown instead of the page failing.
        try { logs = App.Vault.Load().AuditLog.AsEnumerable().Reverse().ToList(); }
        catch { logs = new(); }

        var collection = new CollectionView
        {
            ItemsSource = logs,
            Margin = new Thickness(16),
            ItemTemplate = new DataTemplate(() =>
            {
                var card = new Border
                {
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
                    StrokeThickness = 1,
                    Stroke = Theme.BorderCol,
                    BackgroundColor = Theme.BgCard,
                    Shadow = Theme.CardShadow,
                    Margin = new Thickness(0, 0, 0, 6),
                    Padding = new Thickness(12, 8)
                };
                var action = new Label { FontFamily = "InterSemiBold", FontSize = 13, TextColor = Theme.TextPri };
                action.SetBinding(Label.TextProperty, "Action");
                var details = new Label { FontSize = 11, TextColor = Theme.TextSec };
                details.SetBinding(Label.TextProperty, "Details");
                var time = new Label { FontSize = 10, TextColor = Theme.TextMuted };
                // The timestamp renders as day.month.year with dots, then 24-hour time with
                // seconds.
                time.SetBinding(Label.TextProperty, new Binding("Timestamp", stringFormat: "{0:dd.MM.yyyy HH:mm:ss}"));

                card.Content = new VerticalStackLayout { Spacing = 2, Children = { action, details, time } };
                return card;
            })
        };

        Content = collection;
    }
}
