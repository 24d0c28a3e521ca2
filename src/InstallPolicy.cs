/*
 * Checks files against expected SHA-256 hashes and installs embedded components by extracting to a
 * temporary file, verifying it and then swapping it in. It also reports whether the EdgeUpdate
 * client key in either registry hive or view holds a usable version.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Security.Cryptography;

namespace BadassVpn {
    public static class InstallPolicy {
        static bool Matches(string path, string expected) {
            if (!File.Exists(path)) { return false; }
            // Reparse points raise an exception instead of hashing whatever they point to.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) { throw new IOException(); }
            using (var stream = File.OpenRead(path))
            using (var hash = SHA256.Create()) { return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").Equals(expected, StringComparison.OrdinalIgnoreCase); }
        }
        /// <summary>
        /// Returns false when the file already matches and true after a verified install; a
        /// mismatching extract throws and the target is left untouched.
        /// </summary>
        public static bool InstallVerified(string path, string expected, Action<string> extract) {
            if (Matches(path, expected)) { return false; }
            // Extracting beside the target keeps File.Replace and File.Move on one volume; the
            // finally removes any leftover temporary file.
            var temporary = Path.Combine(Path.GetDirectoryName(path), "badass-component-" + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                extract(temporary);
                if (!Matches(temporary, expected)) { throw new InvalidDataException(); }
                if (File.Exists(path)) { File.Replace(temporary, path, null); } else { File.Move(temporary, path); }
                return true;
            } finally { if (File.Exists(temporary)) { File.Delete(temporary); } }
        }
        public static bool ValidRuntimeVersion(string value) { Version version; return Version.TryParse(value, out version) && version > new Version(0, 0, 0, 0); }
        public static bool HasWebView2() {
            // Access errors in any hive or view are ignored, and the next combination is tried.
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser }) {
                foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 }) {
                    try {
                        using (var root = RegistryKey.OpenBaseKey(hive, view))
                        using (var key = root.OpenSubKey(@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}")) {
                            if (key != null && ValidRuntimeVersion(key.GetValue("pv", "") as string)) { return true; }
                        }
                    } catch { }
                }
            }
            return false;
        }
    }
}
