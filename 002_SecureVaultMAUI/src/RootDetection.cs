using Android.OS;
using System.IO;
using System.Linq;

namespace SecureVault.MAUI {
    internal static class RootDetection {
        private static readonly string[] SuPaths = {
            "/system/app/Superuser.apk",
            "/sbin/su",
            "/system/bin/su",
            "/system/xbin/su",
            "/data/local/xbin/su",
            "/data/local/bin/su",
            "/system/sd/xbin/su",
            "/system/bin/failsafe/su",
            "/data/local/su",
            "/su/bin/su"
        };

        /// <summary>
        /// Heuristic only: any listed su binary or a test-keys build counts as rooted, and any I/O
        /// error counts as not rooted.
        /// </summary>
        public static bool IsLikelyRooted() {
            try {
                if (SuPaths.Any(File.Exists))
                    return true;

                var tags = Build.Tags;
                if (tags != null && tags.Contains("test-keys"))
                    return true;

                return false;
            } catch {
                return false;
            }
        }
    }
}
