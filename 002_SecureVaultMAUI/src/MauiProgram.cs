/*
 * Builds the MAUI app: it registers the app with the Community Toolkit, hooks the Android input
 * restyling into the control handler mappers, and registers the vault storage and the first pages
 * in the service container.
 */
using CommunityToolkit.Maui;
using Microsoft.Extensions.Logging;
using SecureVault.MAUI.Pages;
using SecureVault.MAUI.Services;
using SecureVault.Shared.Services;

namespace SecureVault.MAUI;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit();

        // Called before Build so that every handler created later picks up the appended mapping.
        RestyleNativeInputs();

        // One storage instance for the whole app, rooted in the platform's app data directory.
        builder.Services.AddSingleton<VaultStorageService>(_ => new VaultStorageService(FileSystem.AppDataDirectory));
        builder.Services.AddTransient<LoginPage>();
        builder.Services.AddTransient<MainShell>();

        return builder.Build();
    }

    /// <summary>Strips the hairline bottom underline from EVERY native Android input (Entry,
    /// Editor, Picker, DatePicker, TimePicker) so no field is underlined.</summary>
    private static void RestyleNativeInputs()
    {
        // Each mapping calls SvNoUnderline on the control's native view when the handler maps it.
        Microsoft.Maui.Handlers.EntryHandler.Mapper.AppendToMapping("SvNoUnderline",
            (h, _) => SvNoUnderline(h.PlatformView));
        Microsoft.Maui.Handlers.EditorHandler.Mapper.AppendToMapping("SvNoUnderline",
            (h, _) => SvNoUnderline(h.PlatformView));
        Microsoft.Maui.Handlers.PickerHandler.Mapper.AppendToMapping("SvNoUnderline",
            (h, _) => SvNoUnderline(h.PlatformView));
        Microsoft.Maui.Handlers.DatePickerHandler.Mapper.AppendToMapping("SvNoUnderline",
            (h, _) => SvNoUnderline(h.PlatformView));
        Microsoft.Maui.Handlers.TimePickerHandler.Mapper.AppendToMapping("SvNoUnderline",
            (h, _) => SvNoUnderline(h.PlatformView));
    }

    internal static void SvNoUnderline(object? platformView)
    {
        // Native views that are not EditText are left unchanged.
        if (platformView is not Android.Widget.EditText et) return;
        // A transparent tint removes the hairline; horizontal padding is dropped.
        et.BackgroundTintList = Android.Content.Res.ColorStateList.ValueOf(Android.Graphics.Color.Transparent);
        // Top and bottom padding are kept; only the left and right padding are set to zero.
        et.SetPadding(0, et.PaddingTop, 0, et.PaddingBottom);
    }
}
