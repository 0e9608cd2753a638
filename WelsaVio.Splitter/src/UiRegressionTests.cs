/*
 * Drives MainForm and UpdateForm through reflection on their private fields and methods to check
 * layout, busy-state locking, output-folder capture, previews, update handoff and settings
 * persistence. Run first has FFmpeg make a three-second test clip, then queues it in a form whose
 * readiness and engine are assigned directly. Pump keeps the message loop turning while async work
 * runs, so awaited continuations can finish on this thread. Each passing check appends a line, and
 * the first failure throws. The collected lines, or the exception that stopped them, go to
 * UI-TEST-RESULTS.txt, and Run returns 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Net.Http;

namespace WelsaVio
{
 internal static class UiRegressionTests
 {
  /// <summary>
  /// Static, so lines from every Run in the same process accumulate here, and the final count
  /// includes them all.
  /// </summary>
  private static readonly List<string> results=new List<string>();
  /// <summary>
  /// Throws on the first failure, so later checks are skipped and the catch in Run writes the
  /// passes so far plus the exception.
  /// </summary>
  private static void Assert(bool value,string label)
  {
   if(!value)throw new Exception("FAIL: "+label);
   results.Add("PASS: "+label);
  }

  /// <summary>
  /// An unknown field name gives a null FieldInfo and then a NullReferenceException, which fails
  /// the run like a failed assert.
  /// </summary>
  private static object Field(Form form,string name)
  {
   return form.GetType().GetField(name,BindingFlags.Instance|BindingFlags.NonPublic).GetValue(form);
  }

  /// <summary>
  /// Resolves the field on MainForm itself rather than on the runtime type, unlike Field.
  /// </summary>
  private static void Set(MainForm form,string name,object value)
  {
   typeof(MainForm).GetField(name,BindingFlags.Instance|BindingFlags.NonPublic).SetValue(form,value);
  }

  /// <summary>
  /// Finds the method by name only, and exceptions thrown inside it arrive wrapped in
  /// TargetInvocationException. Async members return their Task, which callers cast and pump.
  /// </summary>
  private static object Call(Form form,string name,params object[] values)
  {
   return form.GetType().GetMethod(name,BindingFlags.Instance|BindingFlags.NonPublic).Invoke(form,values);
  }

  /// <summary>
  /// Depth-first and recursive, yielding each control before its descendants.
  /// </summary>
  private static IEnumerable<Control> Children(Control parent)
  {
   foreach(Control control in parent.Controls)
   {
    yield return control;
    foreach(var child in Children(control))yield return child;
   }
  }

  private static void Render(MainForm form,string file)
  {
   using(var bitmap=new Bitmap(form.Width,form.Height))
   {
    form.DrawToBitmap(bitmap,new Rectangle(0,0,form.Width,form.Height));
    bitmap.Save(file);
   }
  }

  /// <summary>
  /// Adds each ancestor's Location up to, but not including, the form. For example, a button at
  /// (10,5) inside a panel at (20,100) gives (30,105) in form coordinates.
  /// </summary>
  private static Point InForm(Control child,Form form)
  {
   var p=child.Location;
   for(var parent=child.Parent;parent!=null && !object.ReferenceEquals(parent,form);parent=parent.Parent)p.Offset(parent.Location);
   return p;
  }

  /// <summary>
  /// Polls roughly every 10 ms for up to 30 s. On timeout it cancels the engine so FFmpeg work
  /// stops before the exception. The final DoEvents runs continuations that were posted just as the
  /// work completed.
  /// </summary>
  private static void Pump(Func<bool> done,Engine engine,string timeout)
  {
   var stopwatch=Stopwatch.StartNew();
   while(!done() && stopwatch.ElapsedMilliseconds<30000)
   {
    Application.DoEvents();
    Thread.Sleep(10);
   }
   if(!done())
   {
    engine.Cancel();
    throw new TimeoutException(timeout);
   }
   Application.DoEvents();
  }

  public static int Run(string root)
  {
   Directory.CreateDirectory(root);
   try
   {
    // The checks below save settings, so they go to a folder of this run.
    Environment.SetEnvironmentVariable("WELSAVIO_SETTINGS_DIR",Path.Combine(root,"settings"));
    // The returned folder must hold ffmpeg.exe and ffprobe.exe, which the engine is built from.
    var runtime=RuntimeTools.Prepare(null);
    var engine=new Engine(Path.Combine(runtime,"ffmpeg.exe"),Path.Combine(runtime,"ffprobe.exe"));
    var input=Path.Combine(root,"Theme test.mp4");
    // Synthesizes a 320x240, 24 fps, three-second clip from FFmpeg's lavfi test source. -n makes
    // FFmpeg refuse to overwrite an existing file rather than prompt.
    engine.Run(engine.FFmpeg,new[]{"-v","error","-nostdin","-n","-f","lavfi","-i","testsrc2=size=320x240:rate=24:duration=3","-c:v","libx264","-preset","ultrafast",input},null);

    using(var form=new MainForm(true))
    {
     ((List<string>)Field(form,"sources")).Add(input);
     // Clearing ready again near the end is what makes RunWork refuse to start.
     Set(form,"ready",true);
     Set(form,"engine",engine);
     var output=(TextBox)Field(form,"output");
     output.Text=Path.Combine(root,"current-batch");
     // Kept so that, after the output box is changed mid-run, the check can confirm the clips
     // still went here.
     var firstOutput=output.Text;
     var changedOutput=Path.Combine(root,"next-batch");
     ((TextBox)Field(form,"show")).Text="Theme Test";
     ((NumericUpDown)Field(form,"parts")).Value=2;
     Call(form,"UpdateQueue");
     Call(form,"SetBusy",false);
     // Create UI handles/theme for this window without displaying it during tests.
     // Mono has no CreateControl(bool); there the handles are made when first used.
     var create=typeof(Control).GetMethod("CreateControl",BindingFlags.Instance|BindingFlags.NonPublic,null,new[]{typeof(bool)},null);
     if(create!=null)create.Invoke(form,new object[]{true});
     form.PerformLayout();
     var chooseOutputButton=(Button)Field(form,"chooseOutputButton");
     var updatesButton=(Button)Field(form,"updatesButton");
     var chooseOutputLocation=InForm(chooseOutputButton,form);
     var updaterLocation=InForm(updatesButton,form);
     // Thresholds are at least 200 by 33 pixels, with the button's top above y=230 in the form.
     Assert(chooseOutputButton.Text=="SELECT OUTPUT FOLDER" && chooseOutputButton.Width>=200 && chooseOutputButton.Height>=33 && chooseOutputLocation.Y<230,"Output selection is a large, clearly named button at the top of the main screen");
     // An equal Y means the two buttons share a row.
     Assert(updatesButton.Text=="CHECK FOR UPDATES" && updatesButton.Width>=200 && updaterLocation.Y==chooseOutputLocation.Y,"Updater has its own large main-screen button beside folder selection");

     using(var updateDialog=(UpdateForm)Call(form,"CreateUpdateDialog"))
     {
      if(create!=null)create.Invoke(updateDialog,new object[]{true});
      Assert(Children(updateDialog).OfType<TextBox>().Any(x=>x.Text=="https://updates.example/welsavio-updates/latest.json"),"Main-screen updater action opens the configured website update dialog");
      bool cancelled=false;
      // Records the closing event's Cancel value so the check can require that the close was not
      // cancelled.
      updateDialog.FormClosing+=delegate(object sender,FormClosingEventArgs e){cancelled=e.Cancel;};
      // Both flags are set to put the dialog mid-install before the handoff. The check expects it
      // to end disposed, with UpdateStarted set.
      typeof(UpdateForm).GetField("installing",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(updateDialog,true);
      typeof(UpdateForm).GetField("working",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(updateDialog,true);
      typeof(UpdateForm).GetMethod("FinishInstallerHandoff",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(updateDialog,null);
      Assert(updateDialog.UpdateStarted && updateDialog.IsDisposed && !cancelled,"Successful update handoff closes the dialog so the app can restart");
     }

     // Awaits inside RunWork then resume on this thread, which Pump keeps pumping.
     SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
     // Each label's idle colour, compared against its colour while splitting.
     var baseline=Children(form).OfType<System.Windows.Forms.Label>().ToDictionary(x=>x,x=>x.ForeColor);
     var busyInput=(ProcessingInputFilter)Field(form,"processingFilter");
     var parts=(NumericUpDown)Field(form,"parts");
     // A keyboard message aimed at the parts box. PreFilterMessage returns true when it swallows
     // the message, so the expected result is false when idle and true when busy.
     var typingMessage=Message.Create(parts.Handle,0x0100,(IntPtr)38,IntPtr.Zero);
     Assert(!busyInput.PreFilterMessage(ref typingMessage),"Settings accept input when idle");
     Render(form,Path.Combine(root,"Idle.png"));

     // RunWork returns its Task at once, so busy must already be set when the next line reads it.
     var work=(Task)Call(form,"RunWork",true);
     Assert((bool)Field(form,"busy"),"Actual splitting enters busy state");
     Assert(baseline.All(x=>x.Key.Enabled && x.Key.ForeColor==x.Value),"All labels remain enabled with the same colors during splitting");
     Assert(((CheckBox)Field(form,"enhance")).Enabled && ((ComboBox)Field(form,"ratio")).Enabled,"Effect and format text keeps its normal theme");
     Assert(((TextBox)Field(form,"sample")).ReadOnly && ((TextBox)Field(form,"template")).ReadOnly,"Active naming is locked without faded text");
     Assert(busyInput.PreFilterMessage(ref typingMessage),"Numeric keyboard edits are blocked during splitting");
     var wheelMessage=Message.Create(parts.Handle,0x020A,IntPtr.Zero,IntPtr.Zero);
     Assert(busyInput.PreFilterMessage(ref wheelMessage),"Mouse wheel cannot change active split settings");
     var effectClick=Message.Create(((CheckBox)Field(form,"color")).Handle,0x0201,IntPtr.Zero,IntPtr.Zero);
     Assert(busyInput.PreFilterMessage(ref effectClick),"Effect checkbox clicks are blocked while the batch runs");
     var cancelClick=Message.Create(((Button)Field(form,"cancel")).Handle,0x0201,IntPtr.Zero,IntPtr.Zero);
     Assert(!busyInput.PreFilterMessage(ref cancelClick) && ((Button)Field(form,"cancel")).Enabled,"Cancel remains usable");
     Assert(!output.ReadOnly && output.Enabled && ((Button)Field(form,"chooseOutputButton")).Enabled,"Output path and Choose folder remain available during splitting");
     Assert(((System.Windows.Forms.Label)Field(form,"outputTitle")).Text.Contains("NEXT batch"),"Folder changes during processing are clearly labeled for the next batch");
     Assert((Button)Field(form,"start") is StableButton && !((Button)Field(form,"start")).Enabled,"Start is locked and uses stable theme painting");
     // Changed while the batch runs. The later check requires that the clips landed in firstOutput
     // and that this folder was never created.
     output.Text=changedOutput;
     Render(form,Path.Combine(root,"Splitting.png"));

     Pump(()=>work.IsCompleted,engine,"UI split test timed out");
     // Rethrows any failure from the split itself.
     work.GetAwaiter().GetResult();
     Assert(Directory.GetFiles(firstOutput,"*.mp4").Length==2 && !Directory.Exists(changedOutput),"Changing the output selection cannot redirect clips from the running batch");
     Assert(output.Text==changedOutput && !(bool)Field(form,"busy"),"New output selection is retained after the batch finishes");
     Assert(!((TextBox)Field(form,"sample")).ReadOnly && ((Button)Field(form,"start")).Enabled,"Settings and Start unlock when splitting completes");

     // Installed again so the second batch's continuations also post to this thread.
     SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
     var followUp=(Task)Call(form,"RunWork",true);
     Pump(()=>followUp.IsCompleted,engine,"Second UI split test timed out");
     followUp.GetAwaiter().GetResult();
     Assert(Directory.GetFiles(changedOutput,"*.mp4").Length==2,"The next batch saves in the manually selected output folder");

     // Preview plans the names without encoding; against a finished batch it is refused before
     // anything runs, and the window unlocks again.
     var status=(System.Windows.Forms.Label)Field(form,"status");
     // A fresh folder. The preview must list two planned names without creating it.
     output.Text=Path.Combine(root,"preview");
     var preview=(Task)Call(form,"RunWork",false);
     Pump(()=>preview.IsCompleted,engine,"UI preview test timed out");
     Assert(((TextBox)Field(form,"log")).Lines.Count(x=>x.EndsWith(".mp4"))==2 && !Directory.Exists(output.Text),"Preview lists the planned names without encoding");
     // This folder already holds two parts from the second batch, so the preview is refused.
     output.Text=changedOutput;
     var refused=(Task)Call(form,"RunWork",false);
     Pump(()=>refused.IsCompleted,engine,"UI refused preview timed out");
     Assert(status.Text.StartsWith("Failed: Output already exists") && !(bool)Field(form,"busy") && ((Button)Field(form,"start")).Enabled,"Existing parts refuse the batch and unlock the window");
     Set(form,"ready",false);
     // Not awaited: with ready cleared, busy must stay false and the status must mention FFmpeg.
     Call(form,"RunWork",true);
     Assert(!(bool)Field(form,"busy") && status.Text.Contains("FFmpeg"),"Nothing starts before FFmpeg is ready");
    }

    // The Updates dialog saves the address and the automatic-check setting before it checks;
    // nothing listens on that port, so the check fails.
    using(var dialog=new UpdateForm(new UpdatePreferences(),null,false))
    {
     ((TextBox)Field(dialog,"feed")).Text="https://localhost:9/latest.json";
     ((CheckBox)Field(dialog,"auto")).Checked=false;
     // The engine is passed to Pump only so a timeout can cancel it.
     var check=(Task)Call(dialog,"Check");
     Pump(()=>check.IsCompleted,engine,"Update check timed out");
     // Reads back from the settings folder chosen by the environment variable set at the start.
     var saved=UpdatePreferences.Load();
     Assert(saved.FeedUrl=="https://localhost:9/latest.json" && !saved.AutomaticChecks && ((System.Windows.Forms.Label)Field(dialog,"state")).Text=="Could not check for updates.","Updates dialog saves its address and automatic-check setting, then checks");
    }

    // A real start, with the automatic update check switched off above: an unreadable
    // settings file gives the defaults, FFmpeg is made ready, and what is saved on closing comes
    // back at the next start.
    File.WriteAllText(Path.Combine(UpdatePaths.SettingsRoot,"settings.json"),"{not json");
    using(var first=new MainForm(false))
    {
     Assert(((TextBox)Field(first,"show")).Text==new Settings().Show,"Unreadable settings give the defaults");
     // Showing the form runs its startup, and Pump waits up to 30 s for it to mark FFmpeg ready.
     first.Show();
     Pump(()=>(bool)Field(first,"ready"),engine,"FFmpeg was not made ready");
     ((TextBox)Field(first,"show")).Text="Saved Show";
     ((NumericUpDown)Field(first,"parts")).Value=7;
     // Closing saves the settings. DoEvents lets the close finish before the second form loads
     // them.
     first.Close();
     Application.DoEvents();
    }
    using(var second=new MainForm(false))
    {
     Assert(((TextBox)Field(second,"show")).Text=="Saved Show" && ((NumericUpDown)Field(second,"parts")).Value==7,"Settings saved on closing come back at the next start");
    }

    // Count is read before this line is added, so the summary does not count itself.
    results.Add("ALL UI REGRESSION TESTS PASSED ("+results.Count+" assertions)");
    File.WriteAllLines(Path.Combine(root,"UI-TEST-RESULTS.txt"),results,Encoding.UTF8);
    return 0;
   }
   catch(Exception error)
   {
    // ToString carries the exception type, message and stack trace, whether from a FAIL, a timeout
    // or a reflection error.
    results.Add(error.ToString());
    File.WriteAllLines(Path.Combine(root,"UI-TEST-RESULTS.txt"),results,Encoding.UTF8);
    return 1;
   }
  }
 }
}
