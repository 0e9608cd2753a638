/*
 * Validates and fetches signed application updates. Parse checks an RSA SHA-256 signature over a
 * base64 payload before trusting any release field, then bounds the version, address, size, hash
 * and notes. HttpsUpdateTransport follows redirects by hand so every hop is rechecked as HTTPS,
 * and it caps the bytes written. VerifyPackage compares a saved file's size, SHA-256 and assembly
 * identity with those signed fields. UpdatePreferences and UpdatePaths hold the feed setting and
 * the folders, which environment variables can override.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace WelsaVio {
    /// <summary>
    /// Outer envelope; both fields are base64, and the signature covers the decoded payload bytes.
    /// </summary>
    public sealed class SignedRelease { public string payload, signature; }

    /// <summary>
    /// Lower-case fields match the JSON keys; the ScriptIgnore members are filled by Parse, not the
    /// serializer.
    /// </summary>
    public sealed class ReleaseInfo {
        public string appId, version, url, sha256, notes, publishedUtc;
        public long size;
        [ScriptIgnore]
        public string Envelope;
        [ScriptIgnore]
        public Version Number;
    }

    public sealed class UpdatePreferences {
        public string FeedUrl = AppRelease.DefaultFeed;
        public bool AutomaticChecks = true;
        public DateTime LastCheckUtc = DateTime.MinValue;
        public static string PathName { get { return Path.Combine(UpdatePaths.SettingsRoot, "updates-settings.json"); } }
        /// <summary>
        /// Missing files, IOException and the ArgumentException raised for malformed JSON all yield
        /// defaults; other exceptions propagate.
        /// </summary>
        public static UpdatePreferences Load() {
            try {
                if (File.Exists(PathName)) {
                    // The null check covers a file whose JSON is just null.
                    return new JavaScriptSerializer().Deserialize<UpdatePreferences>(File.ReadAllText(PathName)) ?? new UpdatePreferences();
                }
            } catch (IOException) { }
            catch (ArgumentException) { }
            return new UpdatePreferences();
        }
        public void Save() {
            // Creates the folder first so the first save does not fail.
            Directory.CreateDirectory(UpdatePaths.SettingsRoot);
            File.WriteAllText(PathName, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
        }
    }

    public static class UpdatePaths {
        public static string SettingsRoot { get { return Environment.GetEnvironmentVariable("WELSAVIO_SETTINGS_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelsaVioSplitter"); } }
        public static string Cache { get { return Environment.GetEnvironmentVariable("WELSAVIO_UPDATES_DIR") ?? Path.Combine(SettingsRoot, "updates"); } }
        public static string RequireCachePath(string path) {
            string full = Path.GetFullPath(path), root = Path.GetFullPath(Cache).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) { throw new ArgumentException("Update staging path is outside the app update folder."); }
            return full;
        }
    }

    public static class UpdateSecurity {
        public static Uri Https(string value) {
            Uri uri;
            // Rejects relative, non-HTTPS, user-info-bearing or fragment-bearing addresses.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || !String.IsNullOrEmpty(uri.UserInfo) || !String.IsNullOrEmpty(uri.Fragment)) {
                throw new ArgumentException("A valid HTTPS update address is required.");
            }
            return uri;
        }
        public static Version VersionNumber(string text) {
            Version value;
            // The pattern allows three or four numeric parts; TryParse still rejects parts beyond
            // the int range.
            if (text == null || !Regex.IsMatch(text, @"^\d+\.\d+\.\d+(\.\d+)?$") || !Version.TryParse(text, out value)) {
                throw new ArgumentException("The release version is invalid.");
            }
            return new Version(value.Major, value.Minor, value.Build, Math.Max(0, value.Revision));
        }
        public static ReleaseInfo Parse(string envelope, string publicKey) {
            // Length is capped before any deserialization, and MaxJsonLength applies the same
            // bound.
            if (String.IsNullOrWhiteSpace(envelope) || envelope.Length > 65536) { throw new ArgumentException("Update information is empty or too large."); }
            JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = 65536 };
            SignedRelease signed = serializer.Deserialize<SignedRelease>(envelope);
            if (signed == null || String.IsNullOrEmpty(signed.payload) || String.IsNullOrEmpty(signed.signature)) { throw new ArgumentException("Update information is not signed."); }
            byte[] payload = Convert.FromBase64String(signed.payload), signature = Convert.FromBase64String(signed.signature);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                // PersistKeyInCsp false keeps the imported key out of a stored key container.
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey);
                using (SHA256 sha = SHA256.Create()) { if (!rsa.VerifyData(payload, sha, signature)) { throw new CryptographicException("Update signature could not be verified."); } }
            }
            // This decoder throws on invalid UTF-8 instead of substituting characters, so the
            // parsed text matches the signed bytes.
            ReleaseInfo release = serializer.Deserialize<ReleaseInfo>(new UTF8Encoding(false, true).GetString(payload));
            if (release == null || release.appId != AppRelease.AppId) { throw new ArgumentException("This update belongs to another application."); }
            // Https is called only for its exception; the address stays a string.
            release.Number = VersionNumber(release.version); Https(release.url);
            // Size must lie between 1 KiB and 1 GiB, and the hash must be exactly 64 hex digits.
            if (release.size < 1024 || release.size > 1073741824L || release.sha256 == null ||
                !Regex.IsMatch(release.sha256, @"\A[0-9a-fA-F]{64}\z")) { throw new ArgumentException("Update file details are invalid."); }
            if (release.notes != null && release.notes.Length > 12000) { throw new ArgumentException("Release notes are too long."); }
            // Keeps the raw signed envelope rather than a reserialized copy.
            release.Envelope = envelope; return release;
        }
        public static string Hash(string path) {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        }
        public static void VerifyPackage(string path, ReleaseInfo release) {
            // The size test short-circuits before hashing; the hash comparison ignores case.
            if (!File.Exists(path) || new FileInfo(path).Length != release.size || !String.Equals(Hash(path), release.sha256, StringComparison.OrdinalIgnoreCase)) {
                throw new CryptographicException("Downloaded update is incomplete or has changed. Please download it again.");
            }
            // GetAssemblyName throws for files that are not .NET assemblies.
            AssemblyName name = AssemblyName.GetAssemblyName(path);
            if (name.Name != "WelsaVio Splitter" || name.Version != release.Number || FileVersionInfo.GetVersionInfo(path).ProductName != "WelsaVio Splitter") {
                throw new ArgumentException("The update is not the expected WelsaVio Splitter version.");
            }
        }
    }

    public sealed class HttpsUpdateTransport : IUpdateTransport {
        public async Task Download(Uri uri, Stream destination, long limit, Action<long> progress, CancellationToken token) {
            // Adds TLS 1.2 process-wide without removing protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Automatic redirects are off so each Location is rechecked by Https; no cookies or
            // credentials are sent.
            using (HttpClientHandler handler = new HttpClientHandler() { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false })
            using (HttpClient client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan }) {
                client.DefaultRequestHeaders.UserAgent.ParseAdd("WelsaVioSplitter/" + AppRelease.Version);
                client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue() { NoCache = true };
                // Up to six requests: the first plus five redirects; a redirect at the sixth
                // throws.
                for (int redirect = 0; redirect <= 5; redirect++) {
                    UpdateSecurity.Https(uri.AbsoluteUri);
                    using (HttpResponseMessage response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false)) {
                        int status = (int)response.StatusCode;
                        if (status >= 300 && status < 400) {
                            if (response.Headers.Location == null || redirect == 5) { throw new IOException("Too many redirects from the update website."); }
                            // Resolves a relative Location against the current address.
                            uri = new Uri(uri, response.Headers.Location); continue;
                        }
                        response.EnsureSuccessStatusCode();
                        // The Content-Length test fails early; when no length is sent the running
                        // count still enforces the limit.
                        if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value > limit) {
                            throw new IOException("The update website returned a file that is too large.");
                        }
                        using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) {
                            byte[] buffer = new byte[65536]; long written = 0; int read;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) != 0) {
                                token.ThrowIfCancellationRequested(); written += read;
                                // Checked before writing, so destination never receives more than
                                // limit bytes.
                                if (written > limit) { throw new IOException("The update file is larger than its signed size."); }
                                await destination.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                                // Reports the cumulative byte count, not the chunk size.
                                if (progress != null) { progress(written); }
                            }
                        }
                        // Ends after the first non-redirect response has been copied.
                        return;
                    }
                }
            }
        }
    }
}
