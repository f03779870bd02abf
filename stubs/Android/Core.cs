// Stand-in for the Android host's core API (Android.OS, Android.Content, Android.App,
// Android.Runtime, Android.Graphics, Android.Util, Android.Net): the members the app calls, doing
// the plain work. There is no device: activities are plain objects whose lifecycle methods can be
// called, started intents are recorded, and the answers are those of a device with no sensor.

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }
}

namespace Android.OS
{
    public interface IParcelable { }

    public sealed class Bundle : Java.Lang.Object
    {
        public Dictionary<string, object?> Values { get; } = new();
    }

    public sealed class CancellationSignal : Java.Lang.Object
    {
    }

    public enum BuildVersionCodes { O = 26, OMr1 = 27, P = 28, Q = 29, R = 30, S = 31, SV2 = 32, Tiramisu = 33, UpsideDownCake = 34 }

    public static class Build
    {
        /// <summary>A release build.</summary>
        public static string? Tags => "release-keys";

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
        }
    }
}

namespace Android.Graphics
{
    public readonly record struct Color(byte R, byte G, byte B, byte A)
    {
        public static Color Transparent => new(0, 0, 0, 0);
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static int Warn(string tag, string msg)
        {
            Console.Error.WriteLine($"W/{tag}: {msg}");
            return 0;
        }
    }

    public sealed class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; } = 1f;
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        private readonly string _value;
        private Uri(string value) => _value = value;
        public static Uri? Parse(string? value) => value is null ? null : new Uri(value);
        public override string ToString() => _value;
    }
}

namespace Android.Content.Res
{
    public sealed class ColorStateList : Java.Lang.Object
    {
        public static ColorStateList ValueOf(Android.Graphics.Color color) => new();
    }

    public sealed class Resources : Java.Lang.Object
    {
        public Android.Util.DisplayMetrics? DisplayMetrics { get; } = new();
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800, Density = 0x1000,
    }

    [Flags]
    public enum PackageInfoFlags { Signatures = 0x40, SigningCertificates = 0x8000000 }

    public sealed class Signature : Java.Lang.Object
    {
        private readonly byte[] _bytes;
        public Signature(byte[] bytes) => _bytes = bytes;
        public byte[]? ToByteArray() => _bytes.ToArray();
    }

    public sealed class SigningInfo : Java.Lang.Object
    {
        public Signature[] Signers { get; init; } = [];
        public bool HasMultipleSigners => Signers.Length > 1;
        public Signature[]? GetApkContentsSigners() => Signers;
        public Signature[]? GetSigningCertificateHistory() => Signers;
    }

    public sealed class PackageInfo : Java.Lang.Object
    {
        public SigningInfo? SigningInfo { get; init; }
        public IList<Signature>? Signatures { get; init; }
    }

    /// <summary>The packages installed on the stand-in device, by name; none unless one is added.</summary>
    public class PackageManager : Java.Lang.Object
    {
        public Dictionary<string, Signature[]> Installed { get; } = new();

        public PackageInfo? GetPackageInfo(string packageName, PackageInfoFlags flags) =>
            Installed.TryGetValue(packageName, out var s)
                ? new PackageInfo { SigningInfo = new SigningInfo { Signers = s }, Signatures = s }
                : throw new Java.Lang.Exception("NameNotFoundException: " + packageName);
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000 }

    public sealed class ComponentName : Java.Lang.Object
    {
        public string PackageName { get; }
        public ComponentName(string packageName) => PackageName = packageName;
    }

    public class Context : Java.Lang.Object
    {
        /// <summary>The manifest's package.</summary>
        public virtual string? PackageName => "com.securevault.maui";
        public virtual PM.PackageManager? PackageManager { get; } = new();
        public virtual Res.Resources? Resources { get; } = new();

        /// <summary>Intents this context started, in order (no activity runs here).</summary>
        public List<Intent> StartedActivities { get; } = new();

        public virtual void StartActivity(Intent? intent)
        {
            if (intent != null) StartedActivities.Add(intent);
        }

        /// <summary>The system services of a device without an autofill framework.</summary>
        public virtual object? GetSystemService(Java.Lang.Class serviceClass) =>
            serviceClass.Type == typeof(Android.Views.Autofill.AutofillManager) ? new Android.Views.Autofill.AutofillManager() : null;
    }

    public class Intent : Java.Lang.Object, Android.OS.IParcelable
    {
        private readonly Dictionary<string, object?> _extras = new();

        public string? Action { get; }
        public Type? Component { get; }
        public Android.Net.Uri? Data { get; private set; }
        public ActivityFlags Flags { get; private set; }

        public Intent() { }
        public Intent(string? action) => Action = action;
        public Intent(Context packageContext, Type type) => Component = type;

        public Intent PutExtra(string? name, string? value) { _extras[name ?? ""] = value; return this; }
        public Intent PutExtra(string? name, Android.OS.IParcelable? value) { _extras[name ?? ""] = value; return this; }
        public string? GetStringExtra(string? name) => _extras.GetValueOrDefault(name ?? "") as string;
        public Java.Lang.Object? GetParcelableExtra(string? name) => _extras.GetValueOrDefault(name ?? "") as Java.Lang.Object;
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetData(Android.Net.Uri? data) { Data = data; return this; }
    }

    /// <summary>What a PendingIntent would start.</summary>
    public sealed class IntentSender : Java.Lang.Object
    {
        public Intent Intent { get; }
        internal IntentSender(Intent intent) => Intent = intent;
    }
}

namespace Android.App
{
    using Android.Content;

    public enum Result { Canceled = 0, Ok = -1 }

    [Flags]
    public enum PendingIntentFlags { CancelCurrent = 0x8000000, Mutable = 0x2000000 }

    public sealed class PendingIntent : Java.Lang.Object
    {
        public IntentSender? IntentSender { get; }
        private PendingIntent(Intent intent) => IntentSender = new IntentSender(intent);

        public static PendingIntent? GetActivity(Context? context, int requestCode, Intent? intent, PendingIntentFlags flags) =>
            intent == null ? null : new PendingIntent(intent);
    }

    /// <summary>The application object; Context is the process-wide application context.</summary>
    public class Application : Context
    {
        private static Context? _context;
        public static Context Context => _context ??= new Context();

        public Application() => _context = this;
        public Application(IntPtr handle, Android.Runtime.JniHandleOwnership ownership) : this() { }

        public virtual void OnCreate() { }
    }

    public abstract class Service : Context { }

    /// <summary>
    /// An activity as a plain object: the host (or a test) calls its lifecycle methods. Views are
    /// found by id in the content view; the result it sets is kept.
    /// </summary>
    public class Activity : Context
    {
        /// <summary>The activity last created, as the platform's lifecycle tracking would report it.</summary>
        public static Activity? Current { get; private set; }

        private readonly Android.Views.ViewGroup _content = new();

        public Intent? Intent { get; set; } = new();
        public Android.Views.Window? Window { get; } = new();
        public bool IsFinishing { get; private set; }
        public Result ResultCode { get; private set; } = Result.Canceled;
        public Intent? ResultData { get; private set; }

        protected virtual void OnCreate(Android.OS.Bundle? savedInstanceState) => Current = this;

        /// <summary>Runs OnCreate as the platform does when the activity starts.</summary>
        public void Create(Android.OS.Bundle? savedInstanceState = null) => OnCreate(savedInstanceState);

        public void SetContentView(int layoutResId) { }

        public T? FindViewById<T>(int id) where T : Android.Views.View => _content.FindViewById<T>(id);

        public void SetResult(Result resultCode, Intent? data = null) { ResultCode = resultCode; ResultData = data; }

        public void Finish() => IsFinishing = true;

        public virtual bool DispatchTouchEvent(Android.Views.MotionEvent? ev) => true;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public bool Exported { get; set; }
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string? Permission { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public string[] Actions { get; }
        public IntentFilterAttribute(string[] actions) => Actions = actions;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }
}
