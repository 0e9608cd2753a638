/*
 * Checks the updater end to end inside a scratch folder. It points the update cache at
 * root/updates through an environment variable, makes a temporary RSA key, serves the feed and
 * packages from memory, and emits tiny executables with Reflection.Emit to play the installed and
 * new program. The sections run in order and share state: the first download's job folder is
 * reused for install and receipts, and silentJob for the bundled helper. Assert throws on the
 * first failure, so later steps run only after earlier ones pass, and the results file lists the
 * passes so far and any exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace WelsaVio {
    /// <summary>
    /// Headless check of the update flow driven by "--updater-test &lt;folder&gt;": feed, download,
    /// install and rollback through the program's own update code, with a key pair and packages
    /// made here. Returns 0 only when every assertion passes, and writes UPDATER-TEST-RESULTS.txt
    /// either way.
    /// </summary>
    static class UpdaterTests {
        /// <summary>
        /// Collected in order. On failure, the file holds the earlier PASS lines followed by the
        /// exception text.
        /// </summary>
        static readonly List<string> results = new List<string>();
        /// <summary>
        /// MemoryTransport looks bytes up by these exact AbsoluteUri strings.
        /// </summary>
        const string Feed = "https://updates.example/welsavio-updates/latest.json";
        const string PackageUrl = "https://updates.example/welsavio-updates/WelsaVio-Splitter-2.1.3.exe";
        /// <summary>
        /// The thrown Exception reaches Run's catch, which writes the FAIL message to the results
        /// file.
        /// </summary>
        static void Assert(bool condition, string title) { if(!condition) throw new Exception("FAIL: " + title); results.Add("PASS: " + title); }
        /// <summary>
        /// Passes only when the action throws T; any other exception escapes and fails the run.
        /// </summary>
        static void Reject<T>(Action action, string title) where T : Exception { bool ok=false; try { action(); } catch(T) { ok=true; } Assert(ok,title); }

        /// <summary>
        /// Serves the feed and packages from memory in place of the update website.
        /// </summary>
        sealed class MemoryTransport : IUpdateTransport {
            /// <summary>
            /// An address that was never added throws KeyNotFoundException. The limit and token are
            /// ignored, and progress is reported once with the full length.
            /// </summary>
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            public Task Download(Uri uri, Stream destination, long limit, Action<long> progress, CancellationToken token) {
                byte[] bytes = Files[uri.AbsoluteUri];
                destination.Write(bytes, 0, bytes.Length);
                if (progress != null) progress(bytes.Length);
                return Task.FromResult(0);
            }
        }

        /// <summary>
        /// Emits a program named and versioned as WelsaVio Splitter. With confirms set it writes its
        /// third argument to the file named by its second, as a started update does with
        /// "--updated RECEIPT NONCE"; otherwise it exits at once.
        /// </summary>
        static string Package(string folder, string version, bool confirms) {
            // The program's Main loads args[1] and args[2] and calls File.WriteAllText(path,
            // contents). So with "--updated RECEIPT NONCE", the nonce lands in the receipt file.
            // Without confirms, Main only returns. The assembly version and the version resource
            // both carry the version argument, which GetAssemblyName reads back in the install
            // checks.
            Directory.CreateDirectory(folder);
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("WelsaVio Splitter") { Version = new Version(version) }, AssemblyBuilderAccess.Save, folder);
            var module = assembly.DefineDynamicModule("WelsaVio Splitter", "WelsaVio Splitter.exe");
            var type = module.DefineType("Package", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), new[] { typeof(string[]) });
            var il = main.GetILGenerator();
            if (confirms) {
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldc_I4_1); il.Emit(OpCodes.Ldelem_Ref);
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldc_I4_2); il.Emit(OpCodes.Ldelem_Ref);
                il.Emit(OpCodes.Call, typeof(File).GetMethod("WriteAllText", new[] { typeof(string), typeof(string) }));
            }
            il.Emit(OpCodes.Ret);
            type.CreateType();
            assembly.SetEntryPoint(main, PEFileKinds.ConsoleApplication);
            assembly.DefineVersionInfoResource("WelsaVio Splitter", version, "", "", "");
            assembly.Save("WelsaVio Splitter.exe");
            return Path.Combine(folder, "WelsaVio Splitter.exe");
        }

        /// <summary>
        /// The hash and size come from the real package file. The RSA signature covers the exact
        /// UTF-8 payload bytes, so any edit to the payload breaks it, which the tampered-feed check
        /// depends on.
        /// </summary>
        static string Envelope(RSACryptoServiceProvider key, string appId, string version, string url, string package) {
            var release = new ReleaseInfo { appId = appId, version = version, url = url, sha256 = UpdateSecurity.Hash(package), size = new FileInfo(package).Length, notes = "Faster splitting.", publishedUtc = DateTime.UtcNow.ToString("o") };
            byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(release));
            return new JavaScriptSerializer().Serialize(new SignedRelease { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(key.SignData(payload, SHA256.Create())) });
        }

        /// <summary>
        /// The "N" format gives 32 lowercase hex digits. Each call overwrites request.json in the
        /// job folder and returns a fresh nonce.
        /// </summary>
        static string Request(string job, string target, out string nonce) {
            nonce = Guid.NewGuid().ToString("N");
            string path = Path.Combine(job, "request.json");
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(new InstallRequest { Target = target, Nonce = nonce }), Encoding.UTF8);
            return path;
        }

        public static int Run(string root) {
            Directory.CreateDirectory(root);
            try {
                string cache = Path.Combine(root, "updates");
                // Set for this process; a child started without the shell, such as the helper,
                // inherits it.
                Environment.SetEnvironmentVariable("WELSAVIO_UPDATES_DIR", cache);
                using (var key = new RSACryptoServiceProvider(2048)) {
                    // PersistKeyInCsp false keeps the throwaway key out of the machine's key
                    // containers.
                    key.PersistKeyInCsp = false;
                    string publicKey = key.ToXmlString(false), nonce;
                    var transport = new MemoryTransport();
                    var client = new UpdateClient(transport, publicKey);
                    // Puts the envelope at the feed address, then runs client.Check synchronously.
                    Func<string, ReleaseInfo> check = envelope => { transport.Files[Feed] = Encoding.UTF8.GetBytes(envelope); return client.Check(Feed, CancellationToken.None).GetAwaiter().GetResult(); };
                    string installed = Package(Path.Combine(root, "installed"), "2.1.2.0", false);
                    string good = Package(Path.Combine(root, "good"), "2.1.3.0", true);
                    string silent = Package(Path.Combine(root, "silent"), "2.1.3.0", false);

                    // Check.
                    var release = check(Envelope(key, AppRelease.AppId, "2.1.3.0", PackageUrl, good));
                    Assert(release.Number == new Version(2, 1, 3, 0) && release.notes == "Faster splitting.", "A signed feed gives the new release");
                    var signed = new JavaScriptSerializer().Deserialize<SignedRelease>(release.Envelope);
                    // The payload is decoded, its version text replaced, and re-encoded without a
                    // new signature, so the signature no longer matches.
                    signed.payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(signed.payload)).Replace("2.1.3.0", "9.0.0.0")));
                    Reject<CryptographicException>(() => check(new JavaScriptSerializer().Serialize(signed)), "A feed changed after signing is refused");
                    Reject<ArgumentException>(() => check(Envelope(key, "another-app", "2.1.3.0", PackageUrl, good)), "A release of another application is refused");
                    Reject<ArgumentException>(() => check(Envelope(key, AppRelease.AppId, "2.1.3.0", "http://updates.example/p.exe", good)), "A package address without HTTPS is refused");

                    // Download.
                    transport.Files[PackageUrl] = File.ReadAllBytes(good);
                    string job = client.Download(release, null, CancellationToken.None).GetAwaiter().GetResult();
                    Assert(UpdatePaths.RequireCachePath(job) != null && File.Exists(Path.Combine(job, "payload.exe")) && File.ReadAllText(Path.Combine(job, "release.json")) == release.Envelope, "The verified package lands as payload.exe beside its signed release");
                    // Flipping the lowest bit of the last byte keeps the size but changes the
                    // hash. The payload count taken before shows whether a refused download left a
                    // file.
                    byte[] changed = File.ReadAllBytes(good); changed[changed.Length - 1] ^= 1; transport.Files[PackageUrl] = changed;
                    int before = Directory.GetFiles(cache, "payload.*", SearchOption.AllDirectories).Length;
                    Reject<CryptographicException>(() => client.Download(release, null, CancellationToken.None).GetAwaiter().GetResult(), "A package that does not match its signed hash is refused");
                    Assert(Directory.GetFiles(cache, "payload.*", SearchOption.AllDirectories).Length == before, "A refused package leaves no payload behind");
                    // A release at AppRelease.Version carries the same version as the running
                    // program, so Download must refuse it.
                    var same = check(Envelope(key, AppRelease.AppId, AppRelease.Version, PackageUrl, installed));
                    Reject<ArgumentException>(() => client.Download(same, null, CancellationToken.None).GetAwaiter().GetResult(), "A release no newer than the installed version is not downloaded");

                    // Install and rollback.
                    string target = Path.Combine(root, "app", "WelsaVio Splitter.exe");
                    Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(installed, target);
                    UpdateInstaller.Apply(Request(job, target, out nonce), publicKey, 20000, true);
                    Assert(AssemblyName.GetAssemblyName(target).Version == new Version(2, 1, 3, 0) && File.ReadAllText(Path.Combine(job, "install-result.txt")).Contains("Startup confirmed") && File.ReadAllText(Path.Combine(job, "startup-ok.txt")) == nonce, "Install swaps the program and waits for the restarted program's receipt");
                    File.Copy(installed, target, true);
                    transport.Files[PackageUrl] = File.ReadAllBytes(silent);
                    string silentJob = client.Download(check(Envelope(key, AppRelease.AppId, "2.1.3.0", PackageUrl, silent)), null, CancellationToken.None).GetAwaiter().GetResult();
                    // The silent package exits without writing the receipt, so Apply must throw
                    // IOException and put the old program back.
                    Reject<IOException>(() => UpdateInstaller.Apply(Request(silentJob, target, out nonce), publicKey, 20000, true), "An update that exits without confirming its start is reported");
                    Assert(AssemblyName.GetAssemblyName(target).Version == new Version(2, 1, 2, 0) && File.ReadAllText(Path.Combine(silentJob, "install-result.txt")).Contains("previous version restored"), "An update that does not confirm its start is rolled back");

                    // The helper as the program starts it: it trusts only its own embedded key.
                    string helper = Path.Combine(root, "WelsaVio.UpdateHelper.exe");
                    using (var bundled = typeof(UpdaterTests).Assembly.GetManifestResourceStream("WelsaVio.UpdateHelper.exe"))
                    using (var file = File.Create(helper)) bundled.CopyTo(file);
                    using (var process = Process.Start(new ProcessStartInfo(helper, UpdateClient.Quote(Request(silentJob, target, out nonce)) + " --quiet") { UseShellExecute = false })) {
                        Assert(process.WaitForExit(60000) && process.ExitCode == 1 && File.ReadAllText(Path.Combine(silentJob, "install-error.txt")).Contains("signature") && AssemblyName.GetAssemblyName(target).Version == new Version(2, 1, 2, 0), "The bundled helper refuses a release signed with another key and records why");
                    }

                    // Startup receipts and the cache boundary.
                    string receipt = Path.Combine(job, "startup-ok.txt");
                    UpdateClient.AcknowledgeStartup(receipt, nonce);
                    Assert(File.ReadAllText(receipt) == nonce, "A restarted program writes its nonce to the receipt");
                    Reject<ArgumentException>(() => UpdateClient.AcknowledgeStartup(Path.Combine(root, "startup-ok.txt"), nonce), "A receipt outside the update cache is refused");
                    // Upper case breaks the lowercase rule while keeping the length at 32.
                    Reject<ArgumentException>(() => UpdateClient.AcknowledgeStartup(receipt, nonce.ToUpperInvariant()), "A nonce that is not 32 lowercase hex digits is refused");
                    // cache + "-other" shares the cache's text prefix but is a different folder,
                    // so a plain prefix test would wrongly accept it.
                    Reject<ArgumentException>(() => UpdatePaths.RequireCachePath(cache + "-other" + Path.DirectorySeparatorChar + "request.json"), "A sibling folder that starts with the cache's name is outside it");
                }
                // The count covers every PASS line added before this one.
                results.Add("ALL UPDATER TESTS PASSED ("+results.Count+" assertions)");
                File.WriteAllLines(Path.Combine(root,"UPDATER-TEST-RESULTS.txt"),results,Encoding.UTF8);return 0;
            } catch(Exception ex) { results.Add(ex.ToString()); File.WriteAllLines(Path.Combine(root,"UPDATER-TEST-RESULTS.txt"),results,Encoding.UTF8); return 1; }
        }
    }
}
