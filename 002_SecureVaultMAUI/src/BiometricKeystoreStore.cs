using System;
using System.Threading.Tasks;
using Android.OS;
using Android.Security.Keystore;
using AndroidX.Biometric;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using Java.Security;
using Javax.Crypto;
using Javax.Crypto.Spec;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using SecureVault.MAUI.Services;
using SecureVault.Shared.Services;

namespace SecureVault.MAUI {
    internal static class BiometricKeystoreStore {
        private const string KeystoreAlias = "evneviavault_bio_aes_v4";
        private const string BlobPrefKey = "svp_pwd_bio_blob_v4";
        private const string Transformation = "AES/GCM/NoPadding";
        private const int IvSize = 12;
        private const int GcmTagBits = 128;

        // Aktívny prompt (Authenticate() je async – treba ho pri novom požiadavku cancelnúť).
        private static BiometricPrompt? _active;

        private static readonly string[] LegacyAliases = { "evneviavault_bio_aes_v3", "evneviavault_biometric_key_v2", "evneviavault_biometric_key" };

        private static bool PinFallbackSupported => (int) Build.VERSION.SdkInt >= (int) BuildVersionCodes.R;

        private static int Authenticators => PinFallbackSupported
            ? BiometricManager.Authenticators.BiometricStrong | BiometricManager.Authenticators.DeviceCredential
            : BiometricManager.Authenticators.BiometricStrong;

        public static bool IsAvailable() =>
            BiometricManager.From(Platform.AppContext).CanAuthenticate(Authenticators) == BiometricManager.BiometricSuccess;

        public static async Task SetAsync(string password) {
            if (!IsAvailable())
                throw new BiometricStrongUnavailableException();

            // The old key is deleted before a new one is generated under the same alias, so any
            // existing blob becomes undecryptable and is overwritten below.
            DeleteKey();
            var key = CreateKey();

            Cipher initCipher;
            try {
                initCipher = Cipher.GetInstance(Transformation);
                initCipher.Init(CipherMode.EncryptMode, key);
            } catch (Java.Lang.Exception ex) {
                throw new BiometricDiagnosticException("init(encrypt): " + ex.GetType().Name + ": " + ex.Message);
            }

            // The encrypt cipher can only be used after the prompt succeeds; a cancelled prompt
            // leaves the new key created but no blob stored.
            var cipher = await RunPromptAsync(initCipher, Loc.T("Potvrď odtlačkom, že chceš zapnúť biometrické odomykanie"));
            if (cipher is null)
                throw new BiometricSetupCancelledException();

            try {
                // GCM generates a fresh 12-byte IV on encrypt; it is stored in front of the
                // ciphertext so decryption can rebuild the GCMParameterSpec.
                var iv = cipher.GetIV()!;
                var ct = cipher.DoFinal(System.Text.Encoding.UTF8.GetBytes(password));
                var blob = Concat(iv, ct);
                Preferences.Default.Set(BlobPrefKey, Convert.ToBase64String(blob));
            } catch (Java.Lang.Exception ex) {
                throw new BiometricDiagnosticException("encrypt: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        public static async Task<string?> TryGetAsync(string reason) {
            var stored = Preferences.Default.Get<string?>(BlobPrefKey, null);
            if (stored is null)
                return null;

            byte[] ct;
            byte[] iv;
            try {
                var raw = Convert.FromBase64String(stored);
                // A blob no longer than the 12-byte IV holds no ciphertext or tag, so it is
                // treated as absent rather than passed to the cipher.
                if (raw.Length <= IvSize)
                    return null;
                iv = raw[..IvSize];
                ct = raw[IvSize..];
            } catch {
                return null;
            }

            Cipher initCipher;
            try {
                var key = GetKey();
                if (key is null) return null;
                initCipher = Cipher.GetInstance(Transformation);
                initCipher.Init(CipherMode.DecryptMode, key, new GCMParameterSpec(GcmTagBits, iv));
            } catch (KeyPermanentlyInvalidatedException) {
                Remove();
                throw new BiometricInvalidatedException();
            } catch (Java.Lang.Exception ex) {
                Android.Util.Log.Warn("EvneviaBio", $"init(decrypt) failed: {ex}");
                throw new BiometricDiagnosticException("init(decrypt): " + ex.GetType().Name + ": " + ex.Message);
            }

            var cipher = await RunPromptAsync(initCipher, reason);
            // Cancel or a prompt error yields null, the same result as having no stored password.
            if (cipher is null) return null;

            try {
                var pt = cipher.DoFinal(ct);
                return System.Text.Encoding.UTF8.GetString(pt);
            } catch (KeyPermanentlyInvalidatedException) {
                Remove();
                throw new BiometricInvalidatedException();
            } catch (Java.Lang.Exception ex) {
                Android.Util.Log.Warn("EvneviaBio", $"decrypt failed: {ex}");
                throw new BiometricDiagnosticException("decrypt: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        public static bool HasBlob() => Preferences.Default.Get<string?>(BlobPrefKey, null) is not null;

        /// <summary>
        /// Legacy aliases are also deleted so keys from earlier formats do not stay in the
        /// keystore.
        /// </summary>
        public static void Remove() {
            Preferences.Default.Remove(BlobPrefKey);
            DeleteKey();
            foreach (var alias in LegacyAliases)
                DeleteKey(alias);
        }

        /// <summary>
        /// A new request cancels the prompt still showing, because Authenticate() is async and only
        /// one prompt is tracked in _active.
        /// </summary>
        private static Task<Cipher?> RunPromptAsync(Cipher cipher, string reason) {
            FragmentActivity? activity = Platform.CurrentActivity as FragmentActivity;
            if (activity is null)
                return Task.FromException<Cipher?>(new BiometricDiagnosticException("no foreground activity"));

            try { _active?.CancelAuthentication(); } catch { }
            _active = null;

            var tcs = new TaskCompletionSource<Cipher?>();
            var callback = new BiometricAuthCallback(
                cipherOut => { _active = null; tcs.TrySetResult(cipherOut); },
                ()        => { _active = null; tcs.TrySetResult(null); });

            BiometricPrompt.PromptInfo info;
            try {
                var builder = new BiometricPrompt.PromptInfo.Builder()
                    .SetTitle("EvneviaVault")
                    .SetSubtitle(reason)
                    .SetAllowedAuthenticators(Authenticators)
                    .SetConfirmationRequired(false);
                // Without device-credential fallback the prompt needs a negative button to build;
                // with it, a negative button is not allowed.
                if (!PinFallbackSupported)
                    builder.SetNegativeButtonText(Loc.T("Zrušiť"));
                info = builder.Build();
            } catch (Java.Lang.Exception ex) {
                return Task.FromException<Cipher?>(new BiometricDiagnosticException("promptInfo: " + ex.Message));
            }

            // The prompt is built and shown on the main thread with the main executor, so the
            // callbacks also run there.
            MainThread.BeginInvokeOnMainThread(() => {
                try {
                    var executor = ContextCompat.GetMainExecutor(activity);
                    _active = new BiometricPrompt(activity, executor, callback);
                    _active.Authenticate(info, new BiometricPrompt.CryptoObject(cipher));
                } catch (Java.Lang.Exception ex) {
                    _active = null;
                    tcs.TrySetException(new BiometricDiagnosticException("authenticate: " + ex.GetType().Name + ": " + ex.Message));
                }
            });

            return tcs.Task;
        }

        private static IKey CreateKey() {
            try {
                var kg = KeyGenerator.GetInstance(KeyProperties.KeyAlgorithmAes, "AndroidKeyStore")!;
                var spec = new KeyGenParameterSpec.Builder(
                        KeystoreAlias,
                        KeyStorePurpose.Encrypt | KeyStorePurpose.Decrypt)
                    .SetBlockModes(KeyProperties.BlockModeGcm)
                    .SetEncryptionPaddings(KeyProperties.EncryptionPaddingNone)
                    .SetKeySize(256)
                    .SetUserAuthenticationRequired(true);

                // On API 30+ a timeout of 0 means every use of the key needs a fresh
                // authentication, bound to the cipher passed in the CryptoObject.
                if (PinFallbackSupported)
                    spec.SetUserAuthenticationParameters(0, KeyProperties.AuthBiometricStrong | KeyProperties.AuthDeviceCredential);
                else
                    spec.SetInvalidatedByBiometricEnrollment(true);

                kg.Init(spec.Build());
                return kg.GenerateKey()!;
            } catch (Java.Lang.IllegalStateException) {
                throw new BiometricStrongUnavailableException();
            } catch (Java.Lang.Exception ex) {
                throw new BiometricDiagnosticException("keygen: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static IKey? GetKey() {
            var ks = KeyStore.GetInstance("AndroidKeyStore")!;
            ks.Load(null);
            if (!ks.ContainsAlias(KeystoreAlias)) return null;
            return ks.GetKey(KeystoreAlias, null);
        }

        /// <summary>
        /// Failures are swallowed so cleanup never stops the caller from continuing.
        /// </summary>
        private static void DeleteKey(string alias = KeystoreAlias) {
            try {
                var ks = KeyStore.GetInstance("AndroidKeyStore")!;
                ks.Load(null);
                if (ks.ContainsAlias(alias))
                    ks.DeleteEntry(alias);
            } catch {
            }
        }

        private static byte[] Concat(byte[] a, byte[] b) {
            var r = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, r, 0, a.Length);
            Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
            return r;
        }
    }

    /// <summary>
    /// Bridges BiometricPrompt callbacks to two delegates; a success without a cipher is reported
    /// as failure.
    /// </summary>
    internal sealed class BiometricAuthCallback : BiometricPrompt.AuthenticationCallback {
        private readonly Action<Cipher> _onSuccess;
        private readonly Action _onFailureOrCancel;

        public BiometricAuthCallback(Action<Cipher> onSuccess, Action onFailureOrCancel) {
            _onSuccess = onSuccess;
            _onFailureOrCancel = onFailureOrCancel;
        }

        public override void OnAuthenticationSucceeded(BiometricPrompt.AuthenticationResult result) {
            base.OnAuthenticationSucceeded(result);
            var cipher = result.CryptoObject?.Cipher;
            if (cipher is null) {
                _onFailureOrCancel();
                return;
            }

            _onSuccess(cipher);
        }

        /// <summary>
        /// Covers cancel, lockout and hardware errors alike, since the caller only needs to know no
        /// cipher came back.
        /// </summary>
        public override void OnAuthenticationError(int errorCode, Java.Lang.ICharSequence? errString) {
            base.OnAuthenticationError(errorCode, errString);
            _onFailureOrCancel();
        }
    }
}
