using Android.App;
using Android.Runtime;

namespace SecureVault.MAUI;

/// <summary>The Android application: the platform creates it, and it builds the MAUI app.</summary>
[Application]
public class MainApplication : MauiApplication
{
    public MainApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership) { }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
