/*
 * Splits each source video into equal timed parts and encodes every part through external ffmpeg
 * and ffprobe programs. RuntimeTools.Prepare unpacks those programs and returns their folder.
 * Engine.BuildPlan then probes each source, checks the settings and builds a Plan of Clips whose
 * file names come from Naming.Render. Engine.Execute encodes the clips one by one through Encode
 * and Run and writes a CSV report. BuildPlan must run before Execute and before any Render,
 * because it sets Settings.EpisodeCount, which sets the zero-padding width. Cancel may be called
 * from another thread: it sets a flag and kills the running process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WelsaVio {
public sealed class Settings {
    public string Output = "";
    public string Show = "My Show";
    public string Template = "{show} - E{episode:00} - Part{part:00}.mp4";
    public bool EpisodeFolders = false, AutoColor = false, Enhance = false, ContinuousParts = false;
    public double Intro = 0.0, Outro = 0.0;
    public int FirstEpisode = 1, FirstPart = 1, Parts = 10, Quality = 20;
    /// <summary>
    /// JavaScriptSerializer skips this field; BuildPlan sets it from the number of sources, and
    /// Naming.Render reads it to size padded numbers.
    /// </summary>
    [System.Web.Script.Serialization.ScriptIgnore] public int EpisodeCount = 1;
    public string Ratio = "Original", Preset = "veryfast";
}
public sealed class MediaInfo { public double Duration; public int Width, Height; }
public sealed class Clip { public string Source, Destination; public int Episode, Part, Index; public double Start, Duration; }
public sealed class Plan { public List<Clip> Clips = new List<Clip>(); public double TotalSeconds; }

public sealed class Naming {
    /// <summary>
    /// Matches tokens such as {episode:00}: group 1 is the token name and the optional group 2 is
    /// one to eight zeros giving the minimum width.
    /// </summary>
    static readonly Regex Token = new Regex(@"\{(show|source|episode|part|index)(?::(0{1,8}))?\}", RegexOptions.IgnoreCase);
    // The characters Windows refuses in file names, spelled out because other systems report fewer.
    static readonly char[] Invalid = Enumerable.Range(0, 32).Select(c => (char)c).Concat("\"<>|:*?\\/").ToArray();
    /// <summary>
    /// Replaces each invalid character with an underscore, trims spaces and trailing dots, throws
    /// if nothing is left, and prefixes reserved device names. For example "CON.mp4" becomes
    /// "_CON.mp4" and "My: Show." becomes "My_ Show".
    /// </summary>
    public static string Safe(string value) {
        foreach (char c in Invalid) value = value.Replace(c, '_');
        value = value.Trim().TrimEnd('.', ' ');
        if (value.Length == 0) throw new ArgumentException("File name cannot be empty.");
        if (Regex.IsMatch(value, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.IgnoreCase)) value = "_" + value;
        return value;
    }
    /// <summary>
    /// Expands each token in the template; the show and source values go through Safe, and numbers
    /// are padded to a width shared by the whole batch.
    /// </summary>
    public static string Render(Settings s, string source, int episode, int part, int index) {
        string result = Token.Replace(s.Template.Trim(), m => {
            string k = m.Groups[1].Value.ToLowerInvariant();
            if (k == "show") return Safe(s.Show);
            if (k == "source") return Safe(Path.GetFileNameWithoutExtension(source));
            int number = k == "episode" ? episode : k == "part" ? part : index;
            // A token with no zero width, such as {part}, gives the plain number.
            if (!m.Groups[2].Success) return number.ToString(CultureInfo.InvariantCulture);
            // The largest value this token can take anywhere in the batch, so every file gets the
            // same width. With FirstEpisode 1 and 120 episodes, {episode:00} needs 3 digits, so
            // episode 7 becomes "007". With ContinuousParts, 3 episodes of 10 parts and FirstPart
            // 1, the part maximum is 30.
            long maxNumber = k == "episode" ? (long)s.FirstEpisode + s.EpisodeCount - 1 : k == "part" ? s.FirstPart + (s.ContinuousParts ? (long)s.EpisodeCount * s.Parts : s.Parts) - 1 : (long)s.EpisodeCount * s.Parts;
            int digits = Math.Max(m.Groups[2].Length, maxNumber.ToString(CultureInfo.InvariantCulture).Length);
            return number.ToString(new string('0', digits), CultureInfo.InvariantCulture);
        });
        // Any brace left in the template once its tokens are taken out means a token the regex
        // did not recognise; the show and source names may hold braces of their own.
        string unknown = Token.Replace(s.Template.Trim(), "");
        if (unknown.Contains("{") || unknown.Contains("}")) throw new ArgumentException("Unknown naming token. Use {show}, {source}, {episode:00}, {part:00}, {index:000}.");
        // Checked before Safe so that a slash or colon typed into the template is reported instead
        // of being silently replaced with an underscore.
        if (result.IndexOfAny(Invalid) >= 0) throw new ArgumentException("Output name contains an invalid Windows character. Do not use /, \\, :, *, ?, quotes or angle brackets.");
        result = Safe(result);
        if (!result.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)) result += ".mp4";
        return result;
    }
    /// <summary>
    /// Turns a sample file name into a template and returns the numbers it held. "My Show - E01 -
    /// Part01.mp4" gives "My Show - E{episode:00} - Part{part:00}.mp4" with episode 1 and part 1.
    /// The lookbehind stops a letter inside a word, such as the p in "mp4", from counting as a
    /// marker.
    /// </summary>
    public static string FromSample(string sample, out int episode, out int part) {
        sample = sample.Trim();
        episode = 1; part = 1;
        Match e = Regex.Match(sample, @"(?i)(?<![a-z])(?:episode|ep|e)[ _.-]*(\d+)");
        Match p = Regex.Match(sample, @"(?i)(?<![a-z])(?:part|pt|p)[ _.-]*(\d+)");
        if (!e.Success || !p.Success) throw new ArgumentException("Sample mein episode aur part dono likhein: My Show - E01 - Part01.mp4");
        if (!int.TryParse(e.Groups[1].Value, out episode) || !int.TryParse(p.Groups[1].Value, out part) || episode < 1 || part < 1 || episode > 999999 || part > 999999) throw new ArgumentException("Sample numbers must be between 1 and 999999.");
        // The later match is replaced first, so the earlier match's Index still points at the
        // right place after the string length changes.
        foreach (var item in new[] { new { G = e.Groups[1], K = "episode" }, new { G = p.Groups[1], K = "part" } }.OrderByDescending(x => x.G.Index)) {
            // Width is at least two digits; more than eight is rejected because the Token regex
            // accepts at most eight zeros.
            int width = Math.Max(2, item.G.Length);
            if (width > 8) throw new ArgumentException("Use up to 8 digits in sample numbers.");
            sample = sample.Remove(item.G.Index, item.G.Length).Insert(item.G.Index, "{" + item.K + ":" + new string('0', width) + "}");
        }
        return sample;
    }
}

public sealed class Engine {
    /// <summary>
    /// Guards current. Run checks the flag and starts the process inside this lock, so a Cancel
    /// either finds the process and kills it, or Run sees the flag and never starts it.
    /// </summary>
    readonly object processLock = new object();
    Process current;
    /// <summary>
    /// Volatile because another thread sets it while Run polls it.
    /// </summary>
    public volatile bool Cancelled;
    public string FFmpeg, FFprobe;
    public Engine(string ffmpeg, string ffprobe) { FFmpeg = ffmpeg; FFprobe = ffprobe; }
    public void Cancel() {
        Cancelled = true;
        lock (processLock) {
            if (current != null) {
                // Kill throws InvalidOperationException when the process has already exited; that
                // case is ignored.
                try { if (!current.HasExited) current.Kill(); } catch (InvalidOperationException) { }
            }
        }
    }
    public void CheckCancel() { if (Cancelled) throw new OperationCanceledException(); }
    /// <summary>
    /// Quotes one argument for the Windows command line. Backslashes are doubled only before a
    /// quote or at the end. For example, a"b becomes "a\"b" and C:\dir\ becomes "C:\dir\\".
    /// </summary>
    public static string Quote(string value) {
        var result = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in value) {
            if (c == '\\') { backslashes++; continue; }
            if (c == '"') result.Append('\\', backslashes * 2 + 1).Append('"');
            else result.Append('\\', backslashes).Append(c);
            backslashes = 0;
        }
        return result.Append('\\', backslashes * 2).Append('"').ToString();
    }
    /// <summary>
    /// Runs a tool to completion and returns its collected stdout; when onOutput is given, each
    /// line goes there and the result is empty. A nonzero exit code throws with the tail of stderr.
    /// </summary>
    public string Run(string executable, IEnumerable<string> args, Action<string> onOutput) {
        CheckCancel();
        var err = new StringBuilder(); var output = new StringBuilder();
        var start = new ProcessStartInfo(executable, string.Join(" ", args.Select(Quote)));
        start.UseShellExecute = false; start.CreateNoWindow = true; start.RedirectStandardError = true; start.RedirectStandardOutput = true;
        start.StandardOutputEncoding = Encoding.UTF8; start.StandardErrorEncoding = Encoding.UTF8;
        using (var process = new Process()) {
            process.StartInfo = start;
            // The handler runs on a pool thread, hence the lock. Once the buffer passes 24000
            // characters it keeps only the last 18000, so the error message holds the end of the
            // log.
            process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (err) { err.AppendLine(e.Data); if (err.Length > 24000) err.Remove(0, err.Length - 18000); } };
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) { if (onOutput != null) onOutput(e.Data); else output.AppendLine(e.Data); } };
            lock (processLock) { CheckCancel(); process.Start(); current = process; }
            try {
                process.BeginErrorReadLine(); process.BeginOutputReadLine();
                // Polls every 200 ms so a cancel flag set during the run still stops the process.
                while (!process.WaitForExit(200)) {
                    if (Cancelled) {
                        try { process.Kill(); } catch (InvalidOperationException) { }
                    }
                }
                // The overload without a timeout also waits for the redirected streams to drain,
                // so err and output are complete.
                process.WaitForExit();
                // A killed run reports cancellation instead of a media failure.
                CheckCancel();
                if (process.ExitCode != 0) throw new InvalidOperationException("Media processing failed.\r\n" + err.ToString());
                return output.ToString();
            }
            finally { lock (processLock) if (current == process) current = null; }
        }
    }
    /// <summary>
    /// Asks ffprobe for JSON holding the container duration and each stream's type and size. It
    /// returns the duration and the first video stream's width and height, and throws if either is
    /// missing.
    /// </summary>
    public MediaInfo Probe(string path) {
        string json = Run(FFprobe, new[] { "-v", "error", "-show_entries", "format=duration:stream=codec_type,width,height", "-of", "json", path }, null);
        var root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        var format = root.ContainsKey("format") ? root["format"] as Dictionary<string, object> : null;
        double duration;
        // The duration is read through invariant-culture text and must be a finite positive
        // number.
        if (format == null || !format.ContainsKey("duration") || !double.TryParse(Convert.ToString(format["duration"], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out duration) || duration <= 0 || double.IsInfinity(duration) || double.IsNaN(duration)) throw new ArgumentException("Duration could not be read: " + Path.GetFileName(path));
        var streams = root.ContainsKey("streams") ? root["streams"] as System.Collections.IEnumerable : null;
        var video = streams == null ? null : streams.Cast<object>().OfType<Dictionary<string, object>>().FirstOrDefault(x => Convert.ToString(x["codec_type"]) == "video");
        if (video == null) throw new ArgumentException("No video stream: " + Path.GetFileName(path));
        return new MediaInfo { Duration = duration, Width = Convert.ToInt32(video["width"]), Height = Convert.ToInt32(video["height"]) };
    }
    public Plan BuildPlan(IList<string> sources, Settings s, Action<string> status) {
        if (sources.Count == 0) throw new ArgumentException("Pehle videos add karein.");
        // Set before any Render call so padding widths reflect the whole batch.
        s.EpisodeCount = sources.Count;
        if (s.Parts < 1 || s.Parts > 999) throw new ArgumentException("Parts must be between 1 and 999.");
        if (s.Intro < 0 || s.Outro < 0) throw new ArgumentException("Trim values cannot be negative.");
        if (string.IsNullOrWhiteSpace(s.Output)) throw new ArgumentException("Output folder select karein.");
        string outputRoot = Path.GetFullPath(s.Output);
        if (File.Exists(outputRoot)) throw new ArgumentException("Output path is a file. Select a folder.");
        var plan = new Plan(); var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int absolute = 0;
        for (int source = 0; source < sources.Count; source++) {
            CheckCancel();
            if (!File.Exists(sources[source])) throw new FileNotFoundException("Source video not found.", sources[source]);
            if (status != null) status("Checking " + (source + 1) + "/" + sources.Count + ": " + Path.GetFileName(sources[source]));
            var info = Probe(sources[source]);
            double usable = info.Duration - s.Intro - s.Outro;
            if (usable <= 0) throw new ArgumentException("Intro/outro trim removes the entire video: " + Path.GetFileName(sources[source]));
            // For example, 2 usable seconds split into 10 parts gives 0.2 s each, which is
            // rejected.
            if (usable / s.Parts < .25) throw new ArgumentException("Each part must be at least 0.25 seconds. Reduce parts or trim for: " + Path.GetFileName(sources[source]));
            int episode = s.FirstEpisode + source;
            string dir = s.EpisodeFolders ? Path.Combine(outputRoot, Naming.Safe(s.Show) + " - E" + episode.ToString("D2")) : outputRoot;
            for (int part = 0; part < s.Parts; part++) {
                absolute++;
                // With ContinuousParts and 10 parts, the second source's first part is FirstPart +
                // 10; otherwise numbering restarts at FirstPart for each source.
                int displayedPart = s.FirstPart + (s.ContinuousParts ? absolute - 1 : part);
                string destination = Path.Combine(dir, Naming.Render(s, sources[source], episode, displayedPart, absolute));
                if (destination.Length > 240) throw new ArgumentException("Output path is too long. Shorten the folder or sample name: " + destination);
                // Full paths are compared without regard to case, which matches Windows file
                // names.
                if (!names.Add(destination)) throw new ArgumentException("Naming format creates duplicate files. Include episode AND part numbers, or {index:000}.\r\n" + destination);
                // Checked at plan time; Encode also passes -n and moves the file only into a free
                // name.
                if (File.Exists(destination) || Directory.Exists(destination)) throw new IOException("Output already exists. Change the name or output folder; existing files are never overwritten.\r\n" + destination);
                // Boundaries come from usable*part/Parts, so each clip ends where the next begins.
                // With 100 s, a 5 s intro, a 5 s outro and 3 parts: 5–35, 35–65 and 65–95.
                double a = s.Intro + usable * part / s.Parts, b = s.Intro + usable * (part + 1) / s.Parts;
                plan.Clips.Add(new Clip { Source = sources[source], Destination = destination, Episode = episode, Part = displayedPart, Index = absolute, Start = a, Duration = b - a });
            }
            plan.TotalSeconds += usable;
        }
        return plan;
    }
    /// <summary>
    /// Builds the ffmpeg -vf chain: an optional centred crop to the chosen ratio, optional colour
    /// normalisation, optional denoise and sharpen, and always an even-size scale to yuv420p.
    /// </summary>
    public static string Filters(Settings s) {
        var parts = new List<string>();
        string ratio = s.Ratio == "16:9" ? "16/9" : s.Ratio == "9:16" ? "9/16" : s.Ratio == "1:1" ? "1/1" : s.Ratio == "4:3" ? "4/3" : s.Ratio == "21:9" ? "21/9" : null;
        // Width is min(iw, ih*r) and height is min(ih, iw/r), each rounded down to even. A
        // 1920x1080 source with 1:1 becomes 1080x1080.
        if (ratio != null) parts.Add("crop=w='trunc(min(iw,ih*" + ratio + ")/2)*2':h='trunc(min(ih,iw/(" + ratio + "))/2)*2',setsar=1");
        // The frames are converted to planar RGB before normalize runs.
        if (s.AutoColor) parts.Add("format=gbrp,normalize=smoothing=50:independence=0.2:strength=0.45");
        if (s.Enhance) parts.Add("hqdn3d=1.5:1.5:3:3,unsharp=5:5:0.45:5:5:0");
        // libx264 with yuv420p needs an even width and height.
        parts.Add("scale=trunc(iw/2)*2:trunc(ih/2)*2,format=yuv420p");
        return string.Join(",", parts);
    }
    /// <summary>
    /// Invariant culture with up to nine decimals: 12.5 gives "12.5" and 3.0 gives "3".
    /// </summary>
    static string Num(double n) { return n.ToString("0.#########", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Encodes into a temporary file in the destination folder and renames it only on success; the
    /// finally block removes the temporary file after a failure or cancel.
    /// </summary>
    public void Encode(Clip c, Settings s, Action<double> progress) {
        CheckCancel();
        Directory.CreateDirectory(Path.GetDirectoryName(c.Destination));
        string temporary = Path.Combine(Path.GetDirectoryName(c.Destination), ".welsavio-" + Guid.NewGuid().ToString("N") + ".partial.mp4");
        try {
            // -ss before -i seeks the input. The command maps the first video stream and the first
            // audio stream if there is one, drops subtitles, data and metadata, and writes
            // progress as key=value lines to stdout.
            var args = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin", "-n", "-ss", Num(c.Start), "-i", c.Source, "-t", Num(c.Duration), "-map", "0:v:0", "-map", "0:a:0?", "-sn", "-dn", "-vf", Filters(s), "-c:v", "libx264", "-preset", s.Preset, "-crf", s.Quality.ToString(CultureInfo.InvariantCulture), "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "192k", "-map_metadata", "-1", "-movflags", "+faststart", "-progress", "pipe:1", "-nostats", temporary };
            Run(FFmpeg, args, delegate(string line) {
                if (!line.StartsWith("out_time_us=", StringComparison.Ordinal)) return;
                // out_time_us is in microseconds: 1500000 on a 3 s clip gives 0.5, clamped to
                // 0..1.
                double value; if (double.TryParse(line.Substring(12), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && progress != null) progress(Math.Max(0, Math.Min(1, value / 1000000 / c.Duration)));
            });
            CheckCancel();
            // A file under 100 bytes is treated as no output.
            if (!File.Exists(temporary) || new FileInfo(temporary).Length < 100) throw new IOException("No valid output was produced.");
            // File.Move throws if the destination exists, so an existing file is never replaced.
            File.Move(temporary, c.Destination);
        }
        finally { if (File.Exists(temporary)) { try { File.Delete(temporary); } catch (IOException) { } } }
    }
    /// <summary>
    /// Encodes clips in plan order and writes one CSV row per clip. The first failure or cancel
    /// records its status and rethrows, so later clips are not attempted. The report path is logged
    /// even when the run fails.
    /// </summary>
    public void Execute(Plan plan, Settings s, Action<int, Clip, double> progress, Action<string> log) {
        int complete = 0; string report = null;
        try {
            Directory.CreateDirectory(s.Output);
            // A timestamp plus six GUID characters keeps report names from repeating.
            report = Path.Combine(s.Output, "WelsaVio-report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".csv");
            // UTF-8 with a byte-order mark; flushing after each row keeps the report current on
            // disk during a long run.
            using (var writer = new StreamWriter(report, false, new UTF8Encoding(true))) {
                writer.WriteLine("Episode,Part,Source,Output,StartSeconds,DurationSeconds,Status"); writer.Flush();
                foreach (var c in plan.Clips) {
                    CheckCancel();
                    if (log != null) log("E" + c.Episode.ToString("D2") + " / Part " + c.Part.ToString("D2") + "  →  " + Path.GetFileName(c.Destination));
                    try {
                        // The callback receives the number of finished clips and the fraction of
                        // the current one.
                        Encode(c, s, value => { if (progress != null) progress(complete, c, value); });
                        complete++;
                        writer.WriteLine(c.Episode + "," + c.Part + "," + Csv(c.Source) + "," + Csv(c.Destination) + "," + Num(c.Start) + "," + Num(c.Duration) + ",Complete"); writer.Flush();
                        if (progress != null) progress(complete, c, 0);
                    } catch (Exception ex) {
                        writer.WriteLine(c.Episode + "," + c.Part + "," + Csv(c.Source) + "," + Csv(c.Destination) + "," + Num(c.Start) + "," + Num(c.Duration) + "," + Csv(ex is OperationCanceledException ? "Cancelled" : "Failed: " + ex.Message)); writer.Flush(); throw;
                    }
                }
            }
        } finally { if (report != null && log != null) log("Report: " + report); }
    }
    /// <summary>
    /// Wraps the value in quotes and doubles inner quotes: a"b becomes "a""b".
    /// </summary>
    static string Csv(string v) { return "\"" + v.Replace("\"", "\"\"") + "\""; }
}

public static class RuntimeTools {
    public static string DirectoryPath;
    /// <summary>
    /// Chooses the tools folder (an environment override or LocalApplicationData) and extracts
    /// ffmpeg and ffprobe from embedded gzip resources unless a file of the expected length is
    /// already there. Returns the folder holding the tools.
    /// </summary>
    public static string Prepare(Action<string> status) {
        string overridePath = Environment.GetEnvironmentVariable("WELSAVIO_RUNTIME_DIR");
        DirectoryPath = !string.IsNullOrEmpty(overridePath) ? overridePath : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelsaVioSplitter", "tools", "8.1.1");
        Directory.CreateDirectory(DirectoryPath);
        foreach (string tool in new[] { "ffmpeg", "ffprobe" }) {
            string target = Path.Combine(DirectoryPath, tool + ".exe");
            // A file already there with the exact byte length expected for that tool is reused
            // without extracting.
            if (File.Exists(target) && new FileInfo(target).Length == (tool == "ffmpeg" ? 227398656L : 227193344L)) continue;
            if (status != null) status("First launch: preparing " + tool + "…");
            using (Stream compressed = Assembly.GetExecutingAssembly().GetManifestResourceStream(tool + ".gz")) {
                // With no embedded resource, it falls back to an executable beside the application
                // and returns that folder at once, skipping any remaining tool.
                if (compressed == null) {
                    string fallback = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, tool + ".exe");
                    if (!File.Exists(fallback)) throw new FileNotFoundException("Bundled " + tool + " was not found.");
                    return AppDomain.CurrentDomain.BaseDirectory;
                }
                // A unique temporary name keeps concurrent instances from writing the same file.
                string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // If another instance created the target meanwhile, only its length is compared;
                // otherwise the extracted file is moved into place.
                try { using (var stream = new GZipStream(compressed, CompressionMode.Decompress)) using (var write = File.Create(temporary)) stream.CopyTo(write); if (File.Exists(target)) { if (new FileInfo(target).Length != new FileInfo(temporary).Length) throw new IOException("Runtime file is incomplete. Close other instances, then remove: " + DirectoryPath); } else File.Move(temporary, target); }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }
        return DirectoryPath;
    }
}
/// <summary>
/// A progress bar painted with colours from UpdateForm; setting Value repaints it.
/// </summary>
public sealed class ThemedProgress : Control {
    int value;
    public int Maximum { get; set; }
    public int Value { get { return value; } set { this.value = value; Invalidate(); } }
    public ThemedProgress() { Maximum = 1000; DoubleBuffered = true; }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.Clear(UpdateForm.field);
        // Filled width is ClientWidth × the clamped Value ÷ Maximum: 300 px with Value 250 of 1000
        // gives 75 px.
        int width = Maximum <= 0 ? 0 : (int)((double)ClientSize.Width * Math.Max(0, Math.Min(Maximum, Value)) / Maximum);
        using (var brush = new SolidBrush(UpdateForm.gold)) e.Graphics.FillRectangle(brush, 0, 0, width, ClientSize.Height);
        // The border is drawn only when the client area has a nonzero size.
        using (var pen = new Pen(ColorTranslator.FromHtml("#2a2a00"))) if (ClientSize.Width > 0 && ClientSize.Height > 0) e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }
}

}
