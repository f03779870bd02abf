// Stand-in for Android Keystore key specs and AndroidX Biometric. The device has no biometric
// sensor unless a test enrols one (BiometricManager.Enrolled); the prompt reports its outcome to
// the callback it was given.
using Java.Security.Spec;

namespace Android.Security.Keystore
{
    [Flags]
    public enum KeyStorePurpose { Encrypt = 1, Decrypt = 2 }

    [Flags]
    public enum KeyPropertiesAuthType { DeviceCredential = 1, BiometricStrong = 2 }

    public static class KeyProperties
    {
        public const string KeyAlgorithmAes = "AES";
        public const string BlockModeGcm = "GCM";
        public const string EncryptionPaddingNone = "NoPadding";
        public const KeyPropertiesAuthType AuthDeviceCredential = KeyPropertiesAuthType.DeviceCredential;
        public const KeyPropertiesAuthType AuthBiometricStrong = KeyPropertiesAuthType.BiometricStrong;
    }

    public sealed class KeyPermanentlyInvalidatedException : Java.Security.InvalidKeyException { }

    public sealed class KeyGenParameterSpec : Java.Lang.Object, IAlgorithmParameterSpec
    {
        public string KeystoreAlias { get; private init; } = "";
        public int KeySize { get; private init; } = 256;

        public sealed class Builder : Java.Lang.Object
        {
            private readonly string _alias;
            private int _size = 256;

            public Builder(string keystoreAlias, KeyStorePurpose purposes) => _alias = keystoreAlias;
            public Builder SetBlockModes(params string[] blockModes) => this;
            public Builder SetEncryptionPaddings(params string[] paddings) => this;
            public Builder SetKeySize(int keySize) { _size = keySize; return this; }
            public Builder SetUserAuthenticationRequired(bool required) => this;
            public Builder SetUserAuthenticationParameters(int timeout, KeyPropertiesAuthType type) => this;
            public Builder SetInvalidatedByBiometricEnrollment(bool invalidate) => this;
            public KeyGenParameterSpec Build() => new() { KeystoreAlias = _alias, KeySize = _size };
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        /// <summary>Runs commands at once, on the caller's thread (the main thread here).</summary>
        public static Java.Util.Concurrent.IExecutor GetMainExecutor(Android.Content.Context context) => new InlineExecutor();

        private sealed class InlineExecutor : Java.Util.Concurrent.IExecutor
        {
            public void Execute(Action command) => command();
        }
    }
}

namespace AndroidX.Biometric
{
    public sealed class BiometricManager : Java.Lang.Object
    {
        public const int BiometricSuccess = 0;
        public const int BiometricErrorNoneEnrolled = 11;
        public const int BiometricErrorNoHardware = 12;

        /// <summary>Stand-in switch: whether the device has a strong biometric enrolled. False here.</summary>
        public static bool Enrolled { get; set; }

        public static class Authenticators
        {
            public const int BiometricStrong = 0x000F;
            public const int DeviceCredential = 0x8000;
        }

        public static BiometricManager From(Android.Content.Context context) => new();

        public int CanAuthenticate(int authenticators) => Enrolled ? BiometricSuccess : BiometricErrorNoHardware;
    }

    public sealed class BiometricPrompt : Java.Lang.Object
    {
        private readonly Java.Util.Concurrent.IExecutor _executor;
        private readonly AuthenticationCallback _callback;
        private bool _cancelled;

        public BiometricPrompt(AndroidX.Fragment.App.FragmentActivity activity, Java.Util.Concurrent.IExecutor executor, AuthenticationCallback callback)
        {
            _executor = executor;
            _callback = callback;
        }

        /// <summary>An enrolled device accepts the user at once; otherwise the prompt reports the error.</summary>
        public void Authenticate(PromptInfo info, CryptoObject crypto) => _executor.Execute(() =>
        {
            if (_cancelled) _callback.OnAuthenticationError(5, new Java.Lang.String("Canceled"));
            else if (BiometricManager.Enrolled) _callback.OnAuthenticationSucceeded(new AuthenticationResult(crypto));
            else _callback.OnAuthenticationError(BiometricManager.BiometricErrorNoHardware, new Java.Lang.String("No biometric hardware"));
        });

        public void CancelAuthentication() => _cancelled = true;

        public sealed class CryptoObject : Java.Lang.Object
        {
            public Javax.Crypto.Cipher? Cipher { get; }
            public CryptoObject(Javax.Crypto.Cipher cipher) => Cipher = cipher;
        }

        public sealed class AuthenticationResult : Java.Lang.Object
        {
            public CryptoObject? CryptoObject { get; }
            public AuthenticationResult(CryptoObject? crypto) => CryptoObject = crypto;
        }

        public abstract class AuthenticationCallback : Java.Lang.Object
        {
            public virtual void OnAuthenticationSucceeded(AuthenticationResult result) { }
            public virtual void OnAuthenticationError(int errorCode, Java.Lang.ICharSequence? errString) { }
        }

        public sealed class PromptInfo : Java.Lang.Object
        {
            public sealed class Builder : Java.Lang.Object
            {
                public Builder SetTitle(string title) => this;
                public Builder SetSubtitle(string? subtitle) => this;
                public Builder SetAllowedAuthenticators(int authenticators) => this;
                public Builder SetConfirmationRequired(bool required) => this;
                public Builder SetNegativeButtonText(string text) => this;
                public PromptInfo Build() => new();
            }
        }
    }
}

namespace AndroidX.Fragment.App
{
    public class FragmentActivity : Android.App.Activity { }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity { }
}
