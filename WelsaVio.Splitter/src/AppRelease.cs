/*
 * Holds the release constants and checks a signed update before it is trusted. The checks run in
 * two steps. First, Parse reads a JSON envelope that holds a base64 payload and a base64
 * signature. It verifies an RSA SHA-256 signature against the embedded public key, then reads and
 * range-checks the ReleaseInfo fields from the signed bytes. After a download, VerifyPackage
 * compares the file's length, SHA-256 hash, assembly name and version, and product name against
 * that ReleaseInfo. UpdatePreferences and UpdatePaths keep settings and staged files under one
 * root folder, and environment variables can override that root.
 */
using System;
using System.Web.Script.Serialization;

namespace WelsaVio {
    public static class AppRelease {
        public const string Version = "2.1.2";
        public const string AssemblyVersion = "2.1.2.0";
        public const string AppId = "welsavio-splitter";
        public const string DefaultFeed = "https://updates.example/welsavio-updates/latest.json";
        /// <summary>
        /// A new Version is parsed on every read, so it always has four components, like the
        /// normalized release numbers.
        /// </summary>
        public static Version Current {
            get { return new Version(AssemblyVersion); }
        }
        public static string PublicKey {
            get {
                // Reads the embedded RSA key in XML form on every access. If the resource is
                // missing, the stream is null and the StreamReader constructor throws.
                using(var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("update-public-key.xml"))
                using(var reader=new System.IO.StreamReader(stream)) return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// Wire shape of an update envelope. The payload is base64 of UTF-8 JSON for a ReleaseInfo, and
    /// the signature covers those decoded payload bytes, not the base64 text.
    /// </summary>
    public sealed class SignedRelease {
        public string payload;
        public string signature;
    }

    public sealed class ReleaseInfo {
        public string appId;
        public string version;
        public string url;
        public string sha256;
        public long size;
        public string notes;
        public string publishedUtc;
        /// <summary>
        /// These are never read from JSON. Parse fills them after verification: Envelope keeps the
        /// raw signed text, and Number keeps the normalized version.
        /// </summary>
        [ScriptIgnore] public string Envelope;
        [ScriptIgnore] public Version Number;
    }

    public sealed class UpdatePreferences {
        public static string PathName {
            get { return System.IO.Path.Combine(UpdatePaths.SettingsRoot, "updates-settings.json"); }
        }
        /// <summary>
        /// JavaScriptSerializer builds the object first and then sets only the keys present in the
        /// file, so these initializers remain the defaults for missing keys.
        /// </summary>
        public string FeedUrl = AppRelease.DefaultFeed;
        public bool AutomaticChecks = true;
        public DateTime LastCheckUtc = DateTime.MinValue;
        public static UpdatePreferences Load() {
            // A missing file, an IOException, or malformed JSON (which surfaces as
            // ArgumentException) gives defaults, and so does a JSON null. Other exceptions, such
            // as access denied, propagate.
            try {
                if (System.IO.File.Exists(PathName))
                    return new JavaScriptSerializer().Deserialize<UpdatePreferences>(System.IO.File.ReadAllText(PathName)) ?? new UpdatePreferences();
            } catch(System.IO.IOException) { } catch(ArgumentException) {}
            return new UpdatePreferences();
        }
        public void Save() {
            // WriteAllText does not create folders, so the settings root is created first.
            System.IO.Directory.CreateDirectory(UpdatePaths.SettingsRoot);
            System.IO.File.WriteAllText(PathName,new JavaScriptSerializer().Serialize(this),System.Text.Encoding.UTF8);
        }
    }

    public static class UpdatePaths {
        public static string SettingsRoot {
            get { return Environment.GetEnvironmentVariable("WELSAVIO_SETTINGS_DIR") ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelsaVioSplitter"); }
        }
        public static string Cache {
            // The cache has its own override. Without it, the cache sits inside SettingsRoot.
            get { return Environment.GetEnvironmentVariable("WELSAVIO_UPDATES_DIR") ?? System.IO.Path.Combine(SettingsRoot, "updates"); }
        }
        public static string RequireCachePath(string path) {
            string full=System.IO.Path.GetFullPath(path), cache=System.IO.Path.GetFullPath(Cache).TrimEnd(System.IO.Path.DirectorySeparatorChar)+System.IO.Path.DirectorySeparatorChar;
            if(!full.StartsWith(cache,StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Update staging path is outside the app update folder.");
            return full;
        }
    }

    public static class UpdateSecurity {
        public static Uri Https(string value) {
            Uri uri;
            // Rejects relative addresses, any scheme but https, embedded user info, and fragments.
            if(!Uri.TryCreate(value,UriKind.Absolute,out uri) || uri.Scheme!=Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
                throw new ArgumentException("A valid HTTPS update address is required.");
            return uri;
        }

        public static Version VersionNumber(string text) {
            Version value;
            // The pattern requires three or four numeric parts, so "2.1" fails. TryParse still
            // catches parts too large for an int.
            if(text==null || !System.Text.RegularExpressions.Regex.IsMatch(text,@"^\d+\.\d+\.\d+(\.\d+)?$") || !Version.TryParse(text,out value))
                throw new ArgumentException("The release version is invalid.");
            return new Version(value.Major,value.Minor,value.Build,Math.Max(0,value.Revision));
        }

        public static ReleaseInfo Parse(string envelope,string publicKey) {
            // The length limit is checked before any parsing, and the serializer is given the same
            // limit.
            if(string.IsNullOrWhiteSpace(envelope) || envelope.Length>65536) throw new ArgumentException("Update information is empty or too large.");
            var serializer=new JavaScriptSerializer{ MaxJsonLength=65536 };
            SignedRelease signed=serializer.Deserialize<SignedRelease>(envelope);
            if(signed==null || string.IsNullOrEmpty(signed.payload) || string.IsNullOrEmpty(signed.signature)) throw new ArgumentException("Update information is not signed.");
            // Invalid base64 throws FormatException here, not ArgumentException.
            byte[] payloadBytes=Convert.FromBase64String(signed.payload), signature=Convert.FromBase64String(signed.signature);
            using(var rsa=new System.Security.Cryptography.RSACryptoServiceProvider()){
                // With PersistKeyInCsp set to false, the imported public key is not kept in a key
                // container.
                rsa.PersistKeyInCsp=false; rsa.FromXmlString(publicKey);
                using(var sha=System.Security.Cryptography.SHA256.Create()){
                    if(!rsa.VerifyData(payloadBytes,sha,signature)) throw new System.Security.Cryptography.CryptographicException("Update signature could not be verified.");
                }
            }
            // Strict UTF-8 decoding throws on invalid bytes. Only the verified payload bytes are
            // deserialized, so every field comes from signed content.
            ReleaseInfo release=serializer.Deserialize<ReleaseInfo>(new System.Text.UTF8Encoding(false,true).GetString(payloadBytes));
            if(release==null || release.appId!=AppRelease.AppId) throw new ArgumentException("This update belongs to another application.");
            release.Number=VersionNumber(release.version);
            // Only the address's form is checked here. The Uri result is discarded, and a bad
            // address throws.
            Https(release.url);
            // The size must be from 1 KiB to 1 GiB, and the hash must be exactly 64 hex digits. \A
            // and \z also refuse a trailing newline.
            if(release.size<1024 || release.size>1073741824 || release.sha256==null || !System.Text.RegularExpressions.Regex.IsMatch(release.sha256,@"\A[0-9a-fA-F]{64}\z"))
                throw new ArgumentException("Update file details are invalid.");
            if(release.notes!=null && release.notes.Length>12000) throw new ArgumentException("Release notes are too long.");
            release.Envelope=envelope;
            return release;
        }

        public static string Hash(string path) {
            using(var input=System.IO.File.OpenRead(path)) using(var sha=System.Security.Cryptography.SHA256.Create()) {
                // Gives lowercase hex without dashes, so bytes shown as "AB-CD" become "abcd".
                return BitConverter.ToString(sha.ComputeHash(input)).Replace("-","").ToLowerInvariant();
            }
        }

        public static void VerifyPackage(string path,ReleaseInfo release) {
            // The cheap length check runs before hashing. The hash comparison ignores case because
            // the release may list uppercase hex.
            if(!System.IO.File.Exists(path) || new System.IO.FileInfo(path).Length!=release.size || !string.Equals(Hash(path),release.sha256,StringComparison.OrdinalIgnoreCase))
                throw new System.Security.Cryptography.CryptographicException("Downloaded update is incomplete or has changed. Please download it again.");
            // GetAssemblyName throws if the file is not a .NET assembly. The version it reads must
            // equal the normalized release.Number.
            var name=System.Reflection.AssemblyName.GetAssemblyName(path);
            var versionInfo=System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            if(name.Name!="WelsaVio Splitter" || name.Version!=release.Number || versionInfo.ProductName!="WelsaVio Splitter")
                throw new ArgumentException("The update is not the expected WelsaVio Splitter version.");
        }
    }
}
