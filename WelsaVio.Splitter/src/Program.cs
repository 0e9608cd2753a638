/*
 * Entry point that picks a mode from the command line. "--updated" saves two values and falls
 * through to the normal window. The three test flags run suites whose results become the exit
 * code. The two render flags draw a form off screen into an image file. Any other arguments open
 * MainForm. SelfTest drives naming, planning, encoding and cancellation end to end: it works on
 * ffmpeg-generated video inside the given folder and writes its results there.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelsaVio {
    internal static class Program {
        /// <summary>
        /// These are set only by "--updated" with exactly two more arguments, and stay null
        /// otherwise.
        /// </summary>
        public static string StartupReceipt;
        public static string StartupNonce;
        /// <summary>
        /// Makes the process DPI-aware so rendered screenshots and form layout use real pixel
        /// sizes; the call only exists on Windows Vista and later, hence the Windows and major
        /// version 6 check (elsewhere the major number is the kernel's).
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetProcessDPIAware();
        [STAThread]
        static int Main(string[] args) {
            try {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6) SetProcessDPIAware();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // This mode does not return, so the normal window still opens. With any other
                // argument count, these values are ignored.
                if (args.Length == 3 && args[0] == "--updated") { StartupReceipt = args[1]; StartupNonce = args[2]; }
                // Each test or render mode needs exactly one more argument: the output folder or
                // image path.
                if (args.Length == 2 && args[0] == "--self-test") return SelfTest.Run(args[1]);
                if (args.Length == 2 && args[0] == "--updater-test") return UpdaterTests.Run(args[1]);
                if (args.Length == 2 && args[0] == "--ui-test") return UiRegressionTests.Run(args[1]);
                if (args.Length == 2 && args[0] == "--render-updates") {
                    // Fresh default preferences keep the image independent of the user's saved
                    // settings.
                    using(var dialog = new UpdateForm(new UpdatePreferences(), null, false)) {
                        // CreateControl(bool) is non-public; invoking it with true builds the
                        // window handles of a form that is never shown, which DrawToBitmap needs
                        // to paint the controls. Mono has no such method; there the handles are
                        // made when first used.
                        var create = typeof(Control).GetMethod("CreateControl", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new Type[]{typeof(bool)}, null);
                        if (create != null) create.Invoke(dialog, new object[]{true});
                        // Layout runs before painting so anchored and docked controls are in their
                        // final positions.
                        dialog.PerformLayout();
                        using(var shot = new Bitmap(dialog.Width, dialog.Height)) { dialog.DrawToBitmap(shot, new Rectangle(0,0,dialog.Width,dialog.Height)); shot.Save(args[1]); }
                        dialog.Close();
                    }
                    return 0;
                }
                if (args.Length == 2 && args[0] == "--render-preview") {
                    // Uses the same off-screen capture as the update dialog, after SeedPreview has
                    // filled the main form.
                    using(var form = new MainForm(true)) {
                        form.SeedPreview();
                        var create = typeof(Control).GetMethod("CreateControl", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new Type[]{typeof(bool)}, null);
                        if (create != null) create.Invoke(form, new object[]{true});
                        form.PerformLayout();
                        using(var shot = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(shot, new Rectangle(0,0,form.Width,form.Height)); shot.Save(args[1]); }
                        form.Close();
                    }
                    return 0;
                }
                Application.Run(new MainForm(false));
                return 0;
            } catch(Exception ex) {
                // With any command-line argument but the restart after an update, which opens the
                // window for the user, the run is unattended, so the error goes to a temp file
                // instead of a blocking message box.
                if(args.Length > 0 && args[0] != "--updated") { File.WriteAllText(Path.Combine(Path.GetTempPath(), "WelsaVio-startup-error.txt"), ex.ToString()); return 1; }
                MessageBox.Show(ex.Message, "WelsaVio Splitter", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }

    /// <summary>
    /// Collects pass lines in a static list. The first failed check throws, the Run catch adds the
    /// exception text after the passes so far, and TEST-RESULTS.txt is written with exit code 1.
    /// Later checks depend on files and settings left by earlier ones, so the order matters.
    /// </summary>
    static class SelfTest {
        static readonly List<string> results = new List<string>();
        static void Assert(bool condition, string title) { if(!condition) throw new Exception("FAIL: " + title); results.Add("PASS: " + title); }
        /// <summary>
        /// Passes only when the action throws ArgumentException or IOException. A run that throws
        /// nothing fails the check, and any other exception aborts the whole run.
        /// </summary>
        static void Reject(Action action, string title) { bool ok=false; try { action(); } catch(ArgumentException) { ok=true; } catch(IOException) { ok=true; } Assert(ok,title); }
        public static int Run(string root) {
            Directory.CreateDirectory(root);
            try {
                // Engine is given the ffmpeg.exe and ffprobe.exe paths inside the folder that
                // RuntimeTools.Prepare returns.
                string dir = RuntimeTools.Prepare(null);
                Engine e = new Engine(Path.Combine(dir,"ffmpeg.exe"),Path.Combine(dir,"ffprobe.exe"));
                // Numbers in the sample become padded tokens, and the starting episode and part
                // come back through the out parameters.
                int ep,pt; string detected=Naming.FromSample("Gunsmoke - E01 - Part01.mp4",out ep,out pt);
                Assert(detected=="Gunsmoke - E{episode:00} - Part{part:00}.mp4" && ep==1 && pt==1,"Sample converts to padded episode and part tokens");
                Assert(Naming.FromSample("Show Episode 12 Part 3.mp4",out ep,out pt)=="Show Episode {episode:00} Part {part:00}.mp4" && ep==12 && pt==3,"Sample recognizes long labels and starting numbers");
                // "Show 1 1" has two bare numbers with no label to tell episode from part.
                Reject(()=>{int a,b; Naming.FromSample("Show 1 1.mp4",out a,out b);},"Ambiguous sample is rejected with guidance");

                string normalOut=Path.Combine(root,"normal");
                Settings s=new Settings{Output=normalOut,Show="My Show",Parts=3,Intro=.5,Outro=.5,Preset="ultrafast"};
                Assert(Naming.Render(s,"source.mp4",2,10,20)=="My Show - E02 - Part10.mp4","File naming uses show, episode and part");
                // A count of 150 episodes and 125 parts widens both pads to three digits, so
                // episode 2 becomes E002 and part 10 becomes Part010.
                s.EpisodeCount=150; s.Parts=125; Assert(Naming.Render(s,"source.mp4",2,10,20)=="My Show - E002 - Part010.mp4","Padding expands consistently for batches over 99 episodes or parts");
                s.EpisodeCount=1; s.Parts=3; Assert(Naming.Safe("A:B/C")=="A_B_C" && Naming.Safe("CON")=="_CON","Windows filename characters and device names are handled");
                s.Template="{unknown}.mp4"; Reject(()=>Naming.Render(s,"a.mp4",1,1,1),"Unknown tokens are rejected");
                s.Template="../{part}.mp4"; Reject(()=>Naming.Render(s,"a.mp4",1,1,1),"Template cannot escape output folder");
                // Restores the standard template because later plan checks expect these names.
                s.Template="{show} - E{episode:00} - Part{part:00}.mp4";

                // NaturalCompare is private and static, so it is reached through reflection. The
                // expected order shows digit runs compared by value, putting 2 before 10.
                var natural=typeof(MainForm).GetMethod("NaturalCompare", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                var order=new List<string>{"Episode 10.mp4","Episode 2.mp4","Episode 1.mp4"};
                order.Sort((a,b)=>(int)natural.Invoke(null,new object[]{a,b}));
                Assert(order.SequenceEqual(new[]{"Episode 1.mp4","Episode 2.mp4","Episode 10.mp4"}),"Natural episode ordering: 1, 2, 10");

                // The name mixes non-ASCII text, spaces, an ampersand and an apostrophe to test
                // argument passing to ffmpeg.
                string input=Path.Combine(root,"Episode 01 - اردو & sample's video.mp4");
                // lavfi makes a 6-second 320x240 test picture with a 440 Hz tone. -n never
                // overwrites an existing file.
                e.Run(e.FFmpeg,new[]{"-v","error","-nostdin","-n","-f","lavfi","-i","testsrc2=size=320x240:rate=24:duration=6","-f","lavfi","-i","sine=frequency=440:sample_rate=48000:duration=6","-c:v","libx264","-preset","ultrafast","-pix_fmt","yuv420p","-c:a","aac","-shortest",input},null);
                Assert(Math.Abs(e.Probe(input).Duration-6)<.15,"ffprobe reads generated video through Unicode / spaces / ampersand path");
                // The same file twice makes two episodes. With a 0.5 s intro and outro, 5 s
                // remain, from 0.5 to 5.5, giving three parts of about 1.667 s each. Index 3 is
                // episode 2, part 1.
                var plan=e.BuildPlan(new[]{input,input},s,null);
                Assert(plan.Clips.Count==6 && plan.Clips[3].Episode==2 && plan.Clips[3].Part==1,"Part numbering restarts for each episode");
                // The first clip starts at 0.5, the third ends at 5.5, and the first ends exactly
                // where the second starts.
                Assert(Math.Abs(plan.Clips[0].Start-.5)<.000001 && Math.Abs(plan.Clips[2].Start+plan.Clips[2].Duration-5.5)<.000001 && Math.Abs(plan.Clips[0].Start+plan.Clips[0].Duration-plan.Clips[1].Start)<.000001,"Trim and split boundaries have no gaps or overlaps");
                // The callback keeps the latest done count, which should finish at 6.
                int completed=0; e.Execute(plan,s,(done,c,f)=>completed=done,null);
                Assert(completed==6 && plan.Clips.All(c=>File.Exists(c.Destination)),"Two episodes encode to all six expected output files");
                // Each output must last within 0.15 s of its planned length and keep an AAC audio
                // track. A full decode to the null muxer then exercises the whole stream.
                foreach(var c in plan.Clips){MediaInfo info=e.Probe(c.Destination);Assert(Math.Abs(info.Duration-c.Duration)<.15,"Duration tolerance: "+Path.GetFileName(c.Destination));string codec=e.Run(e.FFprobe,new[]{"-v","error","-select_streams","a:0","-show_entries","stream=codec_name","-of","csv=p=0",c.Destination},null);Assert(codec.Trim()=="aac","Audio retained: "+Path.GetFileName(c.Destination));e.Run(e.FFmpeg,new[]{"-v","error","-nostdin","-i",c.Destination,"-f","null","-"},null);}
                Assert(Directory.GetFiles(s.Output,"WelsaVio-report-*.csv").Length==1,"CSV processing report is saved");
                // Planning into the same folder again must fail because the six outputs now exist.
                Reject(()=>e.BuildPlan(new[]{input,input},s,null),"Existing outputs prevent overwrite before processing");
                // Without an episode token, both episodes produce Part01 to Part03, and the clash
                // must be found at planning time.
                s.Output=Path.Combine(root,"duplicate");s.Template="Part{part:00}.mp4";Reject(()=>e.BuildPlan(new[]{input,input},s,null),"Duplicate names across episodes are detected before encoding");
                s.Template="{show} - E{episode:00} - Part{part:00}.mp4";s.Parts=15;s.Intro=s.Outro=0;
                var longplan=e.BuildPlan(Enumerable.Repeat(input,15).ToArray(),s,null);
                // Index 224 is the last of 15 × 15 clips, so it is episode 15, part 15.
                Assert(longplan.Clips.Count==225 && Path.GetFileName(longplan.Clips[224].Destination)=="My Show - E15 - Part15.mp4","User scenario: 15 episodes × 15 parts = 225 correctly named files");
                // Index 15 is the first part of episode 2. With continuous numbering it is part
                // 16, and index 29 is part 30.
                s.ContinuousParts=true;var cont=e.BuildPlan(new[]{input,input},s,null);Assert(cont.Clips[15].Part==16 && cont.Clips[29].Part==30,"Optional continuous part numbering");
                s.Parts=3;s.ContinuousParts=false;s.EpisodeFolders=true;s.FirstEpisode=5;s.FirstPart=2;
                var folders=e.BuildPlan(new[]{input,input},s,null);
                // Episodes start at 5 and parts at 2. Index 3 is episode 6's first clip, so part
                // numbering restarts at 2.
                Assert(Path.GetFileName(Path.GetDirectoryName(folders.Clips[0].Destination))=="My Show - E05" && folders.Clips[3].Episode==6 && folders.Clips[3].Part==2,"Separate episode folders and custom starting numbers");
                // With no trims, 6 s split into 100 parts gives 0.06 s each, which must be
                // refused.
                s.Parts=100;Reject(()=>e.BuildPlan(new[]{input},s,null),"Sub-frame / tiny parts are rejected");
                // A 7 s intro is longer than the 6 s source.
                s.Parts=3;s.Intro=7;Reject(()=>e.BuildPlan(new[]{input},s,null),"Excessive intro/outro trim is rejected");

                // Six ratios with color correction and enhancement, then silent video.
                s.Intro=s.Outro=0;s.Output=Path.Combine(root,"effects");s.AutoColor=s.Enhance=true;
                string[] ratios={"Original","16:9","9:16","1:1","4:3","21:9"};
                // Each ratio encodes 1 s starting at 1 s with color correction and enhancement on.
                // Width and height must be even. Every ratio except Original must come within
                // 0.025 of width over height, for example 16:9 ≈ 1.778. Colons are replaced to
                // make valid filenames.
                foreach(string r in ratios){s.Ratio=r;var c=new Clip{Source=input,Destination=Path.Combine(s.Output,"Color-enhance-"+r.Replace(":","x")+".mp4"),Start=1,Duration=1};e.Encode(c,s,null);var info=e.Probe(c.Destination);Assert(info.Width%2==0&&info.Height%2==0&&Math.Abs(info.Duration-1)<.15,"Color correction + denoise/sharpen encode: "+r);if(r!="Original"){var parts=r.Split(':');double ratio=double.Parse(parts[0],CultureInfo.InvariantCulture)/double.Parse(parts[1],CultureInfo.InvariantCulture);Assert(Math.Abs(info.Width/(double)info.Height-ratio)<.025,"Crop dimensions match "+r);}e.Run(e.FFmpeg,new[]{"-v","error","-nostdin","-i",c.Destination,"-f","null","-"},null);}
                // A stream copy with -an keeps the video and drops the audio.
                string silent=Path.Combine(root,"Silent.mp4");e.Run(e.FFmpeg,new[]{"-v","error","-n","-i",input,"-an","-c:v","copy",silent},null);
                s.AutoColor=s.Enhance=false;s.Ratio="Original";e.Encode(new Clip{Source=silent,Destination=Path.Combine(root,"Silent-output.mp4"),Start=0,Duration=1},s,null);Assert(File.Exists(Path.Combine(root,"Silent-output.mp4")),"Videos without an audio track are supported");

                // The veryslow preset keeps the encode running when Cancel arrives 120 ms later.
                string cancelFile=Path.Combine(root,"cancel","Cancelled.mp4");s.Preset="veryslow";
                var task=Task.Run(()=>{try{e.Encode(new Clip{Source=input,Destination=cancelFile,Start=0,Duration=6},s,null);return false;}catch(OperationCanceledException){return true;}});
                Thread.Sleep(120);e.Cancel();
                // A true result means Encode threw OperationCanceledException. Neither the output
                // nor any .partial.mp4 file may remain.
                Assert(task.Result && !File.Exists(cancelFile) && Directory.GetFiles(Path.GetDirectoryName(cancelFile),"*.partial.mp4").Length==0,"Cancel kills active encode and removes its incomplete output");
                // The test clears Cancelled itself before reusing the engine for a short encode.
                e.Cancelled=false;s.Preset="ultrafast";e.Encode(new Clip{Source=input,Destination=cancelFile,Start=0,Duration=.5},s,null);Assert(File.Exists(cancelFile),"Processing can start again after cancellation");
                Assert(File.Exists(input) && Math.Abs(e.Probe(input).Duration-6)<.15,"Original video remains unchanged");
                // The count covers the pass lines only, not this summary line.
                results.Add("ALL TESTS PASSED ("+results.Count+" assertions)");
                File.WriteAllLines(Path.Combine(root,"TEST-RESULTS.txt"),results,Encoding.UTF8);return 0;
            } catch(Exception ex) { results.Add(ex.ToString()); File.WriteAllLines(Path.Combine(root,"TEST-RESULTS.txt"),results,Encoding.UTF8); return 1; }
        }
    }
}
