/*
 * Holds the release constants and the embedded update public key that the update code checks
 * signed release data against.
 */
using System;
using System.IO;
using System.Reflection;

namespace WelsaVio {
    public static class AppRelease {
        public const string Version = "2.1.2";
        public const string AssemblyVersion = "2.1.2.0";
        public const string AppId = "welsavio-splitter";
        public const string DefaultFeed = "https://updates.example/welsavio-updates/latest.json";

        /// <summary>
        /// Parsed from AssemblyVersion, so it has four parts, matching the four-part numbers
        /// VersionNumber produces.
        /// </summary>
        public static Version Current { get { return new Version(AssemblyVersion); } }

        public static string PublicKey {
            get {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("update-public-key.xml"))
                using (StreamReader reader = new StreamReader(stream)) { return reader.ReadToEnd(); }
            }
        }
    }
}
