/*
 * Loads the icon embedded as a manifest resource in the running assembly.
 */
using System;
using System.Drawing;
using System.Reflection;

namespace BadassVpn {
    public static class Brand {
        public static Icon AppIcon() {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Badass.ico")) {
                if (stream == null) { throw new InvalidOperationException("Brand icon missing"); }
                // The clone lets the stream and loaded icon be disposed here; the caller owns and
                // disposes the returned copy.
                using (var loaded = new Icon(stream)) { return (Icon)loaded.Clone(); }
            }
        }
    }
}
