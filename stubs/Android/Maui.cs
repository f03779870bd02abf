// Stand-in for the Android-only parts of MAUI and Essentials: the application and activity base
// classes, and Platform.AppContext / Platform.CurrentActivity, which only the Android build of
// Essentials has.

namespace Microsoft.Maui
{
    /// <summary>Builds the MAUI app when the platform creates the application.</summary>
    public abstract class MauiApplication : Android.App.Application
    {
        public static MauiApplication? Current { get; private set; }
        public IServiceProvider? Services { get; private set; }

        protected MauiApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership) : base(handle, ownership) { }

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            Current = this;
            Services = CreateMauiApp().Services;
            base.OnCreate();
        }
    }

    public class MauiAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity { }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class AndroidPlatformMembers
    {
        extension(Platform)
        {
            public static Android.Content.Context AppContext => Android.App.Application.Context;
            public static Android.App.Activity? CurrentActivity => Android.App.Activity.Current;
        }
    }
}
