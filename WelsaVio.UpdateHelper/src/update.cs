/*
 * Downloads, checks and installs a new build of the application. UpdateClient reads a release
 * description from a feed, downloads the package into a fresh cache folder, and keeps it as
 * payload.exe beside release.json only after UpdateSecurity.VerifyPackage accepts it.
 * LaunchInstaller then writes request.json and starts a helper copied from an embedded resource,
 * whose Main runs UpdateInstaller.Apply on that request. Apply checks the package again, waits for
 * the requesting process to exit and swaps the executable, keeping a backup. It then starts the
 * new build and waits until AcknowledgeStartup writes the request's nonce into the receipt file,
 * otherwise restoring the backup.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WelsaVio
{
    public sealed class UpdateClient
    {
        /// <summary>
        /// Does the actual byte transfer; the limit passed to it caps how much it may write.
        /// </summary>
        readonly IUpdateTransport transport;
        readonly string publicKey;
        public UpdateClient() : this(new HttpsUpdateTransport(), AppRelease.PublicKey) { }
        public UpdateClient(IUpdateTransport transport, string publicKey) { this.transport = transport; this.publicKey = publicKey; }

        /// <summary>
        /// Fetches the feed into memory under a 20-second limit linked to the caller's token,
        /// capped at 65536 bytes. The strict UTF8Encoding throws on invalid bytes rather than
        /// substituting characters, and the text is parsed with this client's key.
        /// </summary>
        public async Task<ReleaseInfo> Check(string feed, CancellationToken token)
        {
            using (var source = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (var buffer = new MemoryStream())
            {
                source.CancelAfter(TimeSpan.FromSeconds(20));
                await transport.Download(UpdateSecurity.Https(feed), buffer, 65536, null, source.Token).ConfigureAwait(false);
                return UpdateSecurity.Parse(new UTF8Encoding(false, true).GetString(buffer.ToArray()), publicKey);
            }
        }

        /// <summary>
        /// Returns the cache folder holding payload.exe and release.json, for LaunchInstaller. If
        /// any step fails, only payload.partial is deleted and the empty folder is left in the
        /// cache.
        /// </summary>
        public async Task<string> Download(ReleaseInfo release, Action<long> progress, CancellationToken token)
        {
            // The release passed in is rebuilt from its Envelope with this client's key, so its
            // other fields are never used as given.
            release = UpdateSecurity.Parse(release.Envelope, publicKey);
            if (release.Number <= AppRelease.Current) throw new ArgumentException("This release is already installed, or is older.");
            // A new GUID folder per call keeps concurrent or repeated downloads apart, and
            // CreateNew on the partial file fails rather than overwriting.
            string folder = Path.Combine(UpdatePaths.Cache, Guid.NewGuid().ToString("N")), partial = Path.Combine(folder, "payload.partial"), exe = Path.Combine(folder, "payload.exe");
            Directory.CreateDirectory(folder);
            try
            {
                using (var source = CancellationTokenSource.CreateLinkedTokenSource(token))
                using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    source.CancelAfter(TimeSpan.FromMinutes(45));
                    // The release's declared size is the transfer limit, and the whole download
                    // has 45 minutes.
                    await transport.Download(UpdateSecurity.Https(release.url), output, release.size, progress, source.Token).ConfigureAwait(false);
                }
                // Checks the caller's own token again, so a cancel that arrives as the transfer
                // ends still stops before verification and renaming.
                token.ThrowIfCancellationRequested();
                UpdateSecurity.VerifyPackage(partial, release);
                // The rename happens only after verification, so a payload.exe in a folder created
                // here has passed VerifyPackage.
                File.Move(partial, exe);
                File.WriteAllText(Path.Combine(folder, "release.json"), release.Envelope, new UTF8Encoding(false));
                return folder;
            }
            catch { if (File.Exists(partial)) File.Delete(partial); throw; }
        }

        /// <summary>
        /// job is the folder returned by Download. Its release.json and payload.exe are read and
        /// checked again before anything runs.
        /// </summary>
        public static string LaunchInstaller(string job, string target)
        {
            job = UpdatePaths.RequireCachePath(Path.Combine(job, "request.json"));
            string folder = Path.GetDirectoryName(job);
            var release = UpdateSecurity.Parse(File.ReadAllText(Path.Combine(folder, "release.json")), AppRelease.PublicKey);
            UpdateSecurity.VerifyPackage(Path.Combine(folder, "payload.exe"), release);
            // Creating and deleting a probe file proves the target's folder is writable. An
            // exception here surfaces before any helper is extracted or started.
            string probe = Path.Combine(Path.GetDirectoryName(target), ".welsavio-write-" + Guid.NewGuid().ToString("N"));
            try { using (File.Create(probe)) { } } finally { if (File.Exists(probe)) File.Delete(probe); }
            string helper = Path.Combine(folder, "WelsaVio.UpdateHelper.exe");
            // CreateNew makes a second launch on the same folder fail, because the helper file
            // already exists.
            using (var bundled = Assembly.GetExecutingAssembly().GetManifestResourceStream("WelsaVio.UpdateHelper.exe"))
            {
                if (bundled == null) throw new IOException("The bundled update installer was not found.");
                using (var output = new FileStream(helper, FileMode.CreateNew, FileAccess.Write)) bundled.CopyTo(output);
            }
            using (var current = Process.GetCurrentProcess())
            {
                // The process id together with its start time lets the helper tell this process
                // apart from a later one that reuses the id.
                var request = new InstallRequest{Target = Path.GetFullPath(target), ParentId = current.Id, ParentStartUtcTicks = current.StartTime.ToUniversalTime().Ticks, Nonce = Guid.NewGuid().ToString("N")};
                File.WriteAllText(job, new JavaScriptSerializer().Serialize(request), Encoding.UTF8);
            }
            using (var start = Process.Start(new ProcessStartInfo(helper, Quote(job))
                {UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = folder}))
            {
                if (start == null) throw new IOException("Could not start update installation.");
            }
            return job;
        }

        /// <summary>
        /// Quotes one argument for a Windows command line. Backslashes are doubled only before a
        /// quote or the closing quote. For example, a"b becomes "a\"b", and C:\a b\ becomes "C:\a
        /// b\\" because the trailing backslash is doubled.
        /// </summary>
        public static string Quote(string value)
        {
            var output = new StringBuilder("\"");
            int slashes = 0;
            foreach (var c in value)
            {
                if (c == '\\') slashes++;
                else
                {
                    if (c == '"') output.Append('\\', slashes * 2 + 1).Append('"'); else output.Append('\\', slashes).Append(c);
                    slashes = 0;
                }
            }
            return output.Append('\\', slashes * 2).Append('"').ToString();
        }

        /// <summary>
        /// A null receipt means the app was not started by the installer, so nothing is written.
        /// The nonce must be 32 lowercase hex digits, the GUID "N" form that LaunchInstaller
        /// creates.
        /// </summary>
        public static void AcknowledgeStartup(string receipt, string nonce)
        {
            if (receipt == null) return;
            UpdatePaths.RequireCachePath(receipt);
            if (nonce == null || !Regex.IsMatch(nonce, @"\A[0-9a-f]{32}\z")) throw new ArgumentException("Invalid update startup acknowledgement.");
            File.WriteAllText(receipt, nonce, Encoding.UTF8);
        }
    }

    // Final, protected file replacement. It is run from a temporary helper so
    // no part of the app has to replace its own locked executable.
    public sealed class InstallRequest
    {
        /// <summary>
        /// Nonce must reappear in the receipt file before Apply counts the update as started.
        /// </summary>
        public string Target, Nonce;
        /// <summary>
        /// Zero or less means no running app to wait for, which Apply accepts only when
        /// allowNoParent is true.
        /// </summary>
        public int ParentId;
        public long ParentStartUtcTicks;
    }

    public static class UpdateInstaller
    {
        /// <summary>
        /// healthTimeoutMs bounds how long the new build has to acknowledge startup. The helper's
        /// Main passes 90000 and allowNoParent false.
        /// </summary>
        public static void Apply(string requestPath, string publicKey, int healthTimeoutMs, bool allowNoParent)
        {
            requestPath = UpdatePaths.RequireCachePath(requestPath);
            string folder = Path.GetDirectoryName(requestPath), receipt = Path.Combine(folder, "startup-ok.txt");
            var request = new JavaScriptSerializer().Deserialize<InstallRequest>(File.ReadAllText(requestPath));
            if (request == null || string.IsNullOrEmpty(request.Target) || request.Nonce == null || !Regex.IsMatch(request.Nonce, @"\A[0-9a-f]{32}\z")) throw new ArgumentException("Invalid update installation request.");
            string target = Path.GetFullPath(request.Target);
            // The target must be an existing .exe whose assembly name and product name both equal
            // "WelsaVio Splitter".
            if (!File.Exists(target) || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || AssemblyName.GetAssemblyName(target).Name != "WelsaVio Splitter"
                || FileVersionInfo.GetVersionInfo(target).ProductName != "WelsaVio Splitter") throw new ArgumentException("The update target is not WelsaVio Splitter.");
            var installedVersion = AssemblyName.GetAssemblyName(target).Version;
            var release = UpdateSecurity.Parse(File.ReadAllText(Path.Combine(folder, "release.json")), publicKey);
            // Compared with the version on disk, not with the running helper, so a downgrade or
            // reinstall is refused.
            if (release.Number <= installedVersion) throw new ArgumentException("The new release must be newer than the installed application.");
            string package = Path.Combine(folder, "payload.exe");
            UpdateSecurity.VerifyPackage(package, release);
            // Waiting here lets the running executable release its file before the swap.
            if (request.ParentId > 0) WaitForParent(request, target);
            else if (!allowNoParent) throw new ArgumentException("The running application was not identified.");

            string id = Guid.NewGuid().ToString("N"), targetFolder = Path.GetDirectoryName(target);
            // Staged, backup and failed copies sit in the target's own folder with one shared id,
            // so File.Replace works within one volume and names do not collide.
            string staged = Path.Combine(targetFolder, ".welsavio-new-" + id + ".exe"), backup = Path.Combine(targetFolder, ".welsavio-previous-" + id + ".exe.bak"), failed = Path.Combine(targetFolder, ".welsavio-failed-" + id + ".exe.bak");
            bool replaced = false;
            Process started = null;
            try
            {
                File.Copy(package, staged);
                // The copy in the target folder is verified again, since it is what replaces the
                // target.
                UpdateSecurity.VerifyPackage(staged, release);
                // If another process updated the target meanwhile, the install stops before
                // replacing anything.
                if (AssemblyName.GetAssemblyName(target).Version != installedVersion) throw new IOException("The installed version changed during the update. Please check again.");
                // Retries while the file is still locked: 51 attempts with 200 ms between them,
                // about 10 seconds, after which the IOException propagates.
                for (int attempt = 0; ; attempt++)
                    try { File.Replace(staged, target, backup, true); replaced = true; break; }
                    catch (IOException) { if (attempt >= 50) throw; System.Threading.Thread.Sleep(200); }
                // A stale receipt is removed so that only the new process can write the confirming
                // nonce.
                if (File.Exists(receipt)) File.Delete(receipt);
                started = Start(target, "--updated " + UpdateClient.Quote(receipt) + " " + UpdateClient.Quote(request.Nonce));
                var watch = Stopwatch.StartNew();
                // Polls every 100 ms. Success needs the exact nonce, and an early exit of the new
                // process fails at once.
                while (watch.ElapsedMilliseconds < healthTimeoutMs)
                {
                    // The backup is kept after success, and its path is recorded in
                    // install-result.txt.
                    if (File.Exists(receipt) && File.ReadAllText(receipt, Encoding.UTF8) == request.Nonce) { File.WriteAllText(Path.Combine(folder, "install-result.txt"), "Installed " + release.version + ". Startup confirmed.\r\nPrevious version backup: " + backup); return; }
                    if (started.HasExited) throw new IOException("The updated application closed before startup was confirmed.");
                    System.Threading.Thread.Sleep(100);
                }
                throw new TimeoutException("The updated application did not finish starting.");
            }
            catch (Exception ex)
            {
                // Once replaced, any failure stops the new process and swaps the backup back. The
                // rejected executable is left at the failed path, and the previous version is
                // restarted.
                if (replaced)
                {
                    // Never leave a new executable behind if startup fails.
                    try { if (started != null && !started.HasExited) { started.Kill(); started.WaitForExit(5000); } }
                    catch (InvalidOperationException) { }
                    try
                    {
                        File.Replace(backup, target, failed, true);
                        using (Start(target, "")) { }
                        File.WriteAllText(Path.Combine(folder, "install-result.txt"), "Update failed; previous version restored.\r\n" + ex);
                    }
                    catch (Exception restoreError) { throw new IOException("Update failed. The previous version backup is at: " + backup + "\r\n" + restoreError.Message, ex); }
                    throw new IOException("The update could not start. Your previous version has been restored.\r\n" + ex.Message, ex);
                }
                // When nothing was replaced, the old app, which has already closed, is restarted
                // as a courtesy. Errors from that restart are ignored so the original failure is
                // rethrown.
                if (request.ParentId > 0) { try { using (Start(target, "")) { } } catch { } }
                throw;
            }
            finally { if (started != null) started.Dispose(); if (File.Exists(staged)) File.Delete(staged); }
        }

        /// <summary>
        /// Starts the process with its own folder as the working directory. The caller owns the
        /// returned Process and must dispose it.
        /// </summary>
        static Process Start(string path, string args)
        {
            var info = new ProcessStartInfo(path, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) };
            var process = Process.Start(info);
            if (process == null) throw new IOException("Could not restart WelsaVio Splitter.");
            return process;
        }

        static void WaitForParent(InstallRequest request, string target)
        {
            // Off Windows (Mono) a process this helper did not start can be neither identified
            // nor waited for, and the running executable is not locked there, so nothing waits.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            Process parent;
            // No process with that id is taken to mean the app has already exited.
            try { parent = Process.GetProcessById(request.ParentId); }
            catch (ArgumentException) { return; }
            using (parent)
            {
                try
                {
                    var parentStart = parent.StartTime;
                    // A different start time or executable path means the id now belongs to
                    // another process, so the install is refused.
                    if (parentStart.ToUniversalTime().Ticks != request.ParentStartUtcTicks
                        || !string.Equals(Path.GetFullPath(parent.MainModule.FileName), target, StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException("The original app process does not match the update request.");
                    // Allows 90 seconds for the app to close. An InvalidOperationException, such
                    // as a process exiting mid-check, is treated as the process being gone.
                    if (!parent.WaitForExit(90000)) throw new IOException("Close the original WelsaVio Splitter window, then try updating again.");
                }
                catch (InvalidOperationException) { }
            }
        }
    }

    static class UpdateHelperProgram
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Expects the request path plus an optional --quiet. Returns 2 for bad arguments, 0 on
            // success and 1 on failure.
            if (args.Length != 1 && !(args.Length == 2 && args[1] == "--quiet")) return 2;
            try { UpdateInstaller.Apply(args[0], AppRelease.PublicKey, 90000, false); return 0; }
            catch (Exception ex)
            {
                try
                {
                    // The error file is written only when the argument still resolves inside the
                    // cache, and any failure to write it is ignored.
                    string job = UpdatePaths.RequireCachePath(args[0]);
                    File.WriteAllText(Path.Combine(Path.GetDirectoryName(job), "install-error.txt"), ex.ToString());
                }
                catch { }
                // Without --quiet, the message is also shown to the user.
                if (args.Length == 1) MessageBox.Show(ex.Message, "WelsaVio Splitter — update", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 1;
            }
        }
    }

    public interface IUpdateTransport
    {
        /// <summary>
        /// Writes the response at uri to destination. limit bounds the bytes, and progress, which
        /// may be null, receives a running count.
        /// </summary>
        Task Download(Uri uri, Stream destination, long limit, Action<long> progress, CancellationToken token);
    }
}
