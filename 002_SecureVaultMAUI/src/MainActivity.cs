using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace SecureVault.MAUI {
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
    public class MainActivity : Microsoft.Maui.MauiAppCompatActivity {
        protected override void OnCreate(Bundle? savedInstanceState) {
            base.OnCreate(savedInstanceState);
            // FLAG_SECURE keeps the vault out of screenshots, screen recording and the recent-apps
            // preview.
            Window?.AddFlags(WindowManagerFlags.Secure);
        }

        /// <summary>
        /// Every touch-down resets the inactivity timer before the event reaches MAUI, whichever
        /// control receives it.
        /// </summary>
        public override bool DispatchTouchEvent(MotionEvent? e) {
            if (e != null && e.Action == MotionEventActions.Down)
                App.Vault?.ResetActivity();

            return base.DispatchTouchEvent(e);
        }
    }
}
