/*
 * The helper runs in one of three modes chosen by its first argument. It reads the following
 * "--key value" pairs into options that are matched without regard to case. In serve mode it
 * starts the shared Glass and then accepts one pipe client at a time. Each tab-separated request
 * line goes to Handle, and one JSON line is written back for it. SpecFrom lays these options over
 * a GlassSpec for bench and for show and set requests. A health thread reads runningVerb and
 * runningSince, which the pipe loop sets, and logs requests that run long.
 */
namespace ZenriDex;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Collections.Generic;
using System.Text;
using System.Threading;
 
// Modes:  serve       - runs as a helper and answers requests on a named pipe, one line each.
//         bench       - shows the lens for a few seconds and prints the timing per frame.
//         caretprobe  - prints where the caret is and what the focused element offers.
// Without a known mode it prints the usage and returns 2.
// With --parent the helper exits once that process is gone.
internal static class Program {
  /// <summary>
  /// The one Glass used by every mode; in serve mode pipe requests change it from the pipe thread.
  /// </summary>
  static Glass glass=new Glass();
  static int Main(string[] args) {
    string mode=args.Length>0 ? args[0].ToLowerInvariant() : "";
    var opt=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    // Only "--key value" pairs count: other tokens are skipped, a trailing "--key" with no value
    // is dropped, and a repeated key keeps its last value, so "--zoom 3 --w" yields only zoom=3.
    for(int i=1;i<args.Length;i++) if(args[i].StartsWith("--")&&i+1<args.Length){opt[args[i].Substring(2)]=args[i+1];i++;}
    if(mode=="bench") return Bench(opt);
    if(mode=="caretprobe") return CaretProbe(opt);
    if(mode=="serve") return Serve(opt);
    Console.WriteLine("ZenriDex.exe serve --pipe <name> --parent <pid> | bench [--seconds N --w W --h H --zoom Z --shape circle|rounded|rect --smooth 0|1 --filter NAME]");
    return 2;
  }
  static string Get(Dictionary<string,string> o,string k,string d){string v;return o.TryGetValue(k,out v)?v:d;}
  /// <summary>
  /// A missing key makes Get return "", which fails to parse, so the default is used; invariant
  /// culture keeps numbers like "1.5" independent of the locale.
  /// </summary>
  static int GetI(Dictionary<string,string> o,string k,int d){int v;return int.TryParse(Get(o,k,""),NumberStyles.Integer,CultureInfo.InvariantCulture,out v)?v:d;}
  static double GetD(Dictionary<string,string> o,string k,double d){double v;return double.TryParse(Get(o,k,""),NumberStyles.Float,CultureInfo.InvariantCulture,out v)?v:d;}
  /// <summary>
  /// Each field keeps the value it came with unless its option is present and parses; the object
  /// passed in is changed and then returned.
  /// </summary>
  static GlassSpec SpecFrom(Dictionary<string,string> o,GlassSpec s){
    s.SMon=GetI(o,"smon",s.SMon);s.RMon=GetI(o,"rmon",s.RMon);s.Target=Get(o,"target",s.Target);
    s.TX=GetI(o,"tx",s.TX);s.TY=GetI(o,"ty",s.TY);s.TW=GetI(o,"tw",s.TW);s.TH=GetI(o,"th",s.TH);s.Grid=GetI(o,"grid",s.Grid);s.RegX=GetI(o,"regx",s.RegX);s.RegY=GetI(o,"regy",s.RegY);s.RegW=GetI(o,"regw",s.RegW);s.RegH=GetI(o,"regh",s.RegH);
    s.Corner=Get(o,"corner",s.Corner);s.Slot=GetI(o,"slot",s.Slot);
    s.Mode=Get(o,"mode",s.Mode);s.Follow=Get(o,"follow",s.Follow);s.Edge=Get(o,"edge",s.Edge);s.Thick=GetI(o,"thick",s.Thick);s.Reserve=GetI(o,"reserve",s.Reserve);
    s.Zoom=GetD(o,"zoom",s.Zoom);s.W=GetI(o,"w",s.W);s.H=GetI(o,"h",s.H);s.Shape=Get(o,"shape",s.Shape);s.Smooth=GetI(o,"smooth",s.Smooth);s.Border=GetI(o,"border",s.Border);
    s.Filter=Get(o,"filter",s.Filter);s.Bright=GetI(o,"bright",s.Bright);s.Contrast=GetI(o,"contrast",s.Contrast);
    s.OffX=GetI(o,"offx",s.OffX);s.OffY=GetI(o,"offy",s.OffY);
    // CPos and IdleHide are clamped even when the option is absent, because the existing value
    // passes through the clamp too: cpos=120 becomes 95 and idlehide=-4 becomes 0.
    s.ParkX=GetI(o,"parkx",s.ParkX);s.ParkY=GetI(o,"parky",s.ParkY);s.Opacity=GetI(o,"opacity",s.Opacity);s.Dip=GetI(o,"dip",s.Dip); s.CPos=Math.Max(5,Math.Min(95,GetI(o,"cpos",s.CPos))); s.Engine=Get(o,"engine",s.Engine); s.IdleHide=Math.Max(0,GetI(o,"idlehide",s.IdleHide));
    return s;
  }
  // Prints a few times a second where the caret reader finds the caret and what the
  // focused element offers.
  static int CaretProbe(Dictionary<string,string> o) {
    // The watcher runs for the whole probe and is stopped after the loop.
    var cw=new CaretWatcher(); cw.Start();
    // With the default of 3 seconds and a 300 ms sleep, about ten lines are printed.
    int seconds=GetI(o,"seconds",3); DateTime deadline=DateTime.Now.AddSeconds(seconds);
    while(DateTime.Now<deadline) {
      Thread.Sleep(300);
      Native.RECT r; string how=""; bool found=cw.TryGet(out r,out how);
      string what="";
      // The focused element is read on a short-lived MTA thread, with a time limit.
      Thread f=new Thread(()=>{try{var el=System.Windows.Automation.AutomationElement.FocusedElement;
        if(el==null) what="focus: none"; else { object p;
          bool text=el.TryGetCurrentPattern(System.Windows.Automation.TextPattern.Pattern,out p);
          bool value=el.TryGetCurrentPattern(System.Windows.Automation.ValuePattern.Pattern,out p);
          what="focus: "+el.Current.ControlType.ProgrammaticName+" class="+el.Current.ClassName+" fw="+el.Current.FrameworkId+" text="+text+" value="+value;}}
      catch(Exception fe){what="focus error "+fe.GetType().Name;}});
      // The Join limit means a hung automation call does not stall the loop; the line is then
      // printed with whatever the focus text holds at that moment, often still empty.
      f.SetApartmentState(ApartmentState.MTA); f.IsBackground=true; f.Start(); f.Join(1500);
      Console.WriteLine((found?string.Format("caret {0},{1},{2},{3} via {4}",r.Left,r.Top,r.Right,r.Bottom,how):("no caret ("+how+")"))+"   ["+what+"]");
    }
    cw.Stop();
    return 0;
  }
  static int Bench(Dictionary<string,string> o) {
    GlassSpec s=SpecFrom(o,new GlassSpec());
    int seconds=GetI(o,"seconds",4);
    // Depth is set before the Glass starts, so capture picks it up.
    WgcSource.Depth=GetI(o,"depth",WgcSource.Depth);
    glass.Set(s); glass.Start(); glass.Show();
    // The first 1200 ms are warm-up and are left out by ResetStats; only the following window of
    // the given seconds is measured.
    Thread.Sleep(1200); glass.ResetStats(); Thread.Sleep(seconds*1000); glass.Hide();
    Thread.Sleep(100); Stats w=glass.Stat; glass.Stop();
    // At least one, so the per-frame averages do not divide by zero when no frame arrived.
    long n=Math.Max(1L,w.Frames);
    // Times are averages per frame: 240 frames with 960 ms of capture prints capture=4.00ms, and
    // fps divides frames by the requested seconds.
    Console.WriteLine(string.Format(CultureInfo.InvariantCulture,"source={13} {14} {15} frames={0} fps={1:F1} capture={2:F2}ms pre={16:F2}ms process={3:F2}ms present={4:F2}ms frame={5:F2}ms error=[{6}] size={7}x{8} zoom={9} shape={10} smooth={11} filter={12}",w.Frames,w.Frames/(double)seconds,w.CaptureMs/n,w.ProcessMs/n,w.PresentMs/n,w.TotalMs/n,glass.Error,s.W,s.H,s.Zoom,s.Shape,s.Smooth,s.Filter,glass.Source,glass.WgcNote,glass.WgcTimes(),w.PreMs/n));
    return 0;
  }
  static int Serve(Dictionary<string,string> o) {
    string pipe=Get(o,"pipe","ZenriDex");
    // With no --parent, the value is 0 and no watcher thread is started.
    int parent=GetI(o,"parent",0); AnnoHost.Parent=parent;
    // If the parent is already gone, GetProcessById throws and the helper exits at once as well.
    // Mono's WaitForExit returns at once for a process that is not its child, so HasExited is then polled.
    if(parent>0) new Thread(()=>{ try{ Process p=Process.GetProcessById(parent); p.WaitForExit(); while(!p.HasExited) Thread.Sleep(1000); } catch(Exception) {} try { glass.Stop(); } catch(Exception) {} Environment.Exit(0); }){IsBackground=true}.Start();
    // Without --log, the path is empty.
    HLog.Path=o.ContainsKey("log")?o["log"]:""; HLog.Line("helper "+pipe+" started (process "+Process.GetCurrentProcess().Id+")");
    // Once a second, a request running for more than 3 s is logged once per request, keyed by its
    // verb and start tick, so one slow "caret" is not reported every second.
    new Thread(()=>{
      string reported=""; long reportedSince=0;
      while(true){
        Thread.Sleep(1000); string v=runningVerb; long t=runningSince;
        // The tick is cast back to int so the subtraction wraps the same way Environment.TickCount
        // does.
        if(v!="" && Environment.TickCount-(int)t>3000 && (v!=reported || t!=reportedSince)){ HLog.Line("request "+v+" has not come back for "+((Environment.TickCount-(int)t)/1000)+" s"); reported=v; reportedSince=t; }
      }
    }){IsBackground=true}.Start();
    // Start up front, so the first "show" is not behind a startup.
    glass.Start();
    while(true) {
      // One instance at most, so a single client is served at a time; when it disconnects,
      // ReadLine returns null, the stream is disposed and a fresh instance waits.
      using(NamedPipeServerStream p=new NamedPipeServerStream(pipe,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.None,65536,65536)) {
        p.WaitForConnection();
        try {
          // UTF-8 without a BOM keeps a marker out of the first reply, and AutoFlush sends each
          // reply line at once.
          var r=new StreamReader(p,new UTF8Encoding(false)); var w=new StreamWriter(p,new UTF8Encoding(false)); w.AutoFlush=true;
          string line;
          while((line=r.ReadLine())!=null) {
            // The verb here is the raw text before the first tab and is used only for logging; the
            // start tick is set before handling so the health thread can time it.
            int ti=line.IndexOf('\t'); string verb=ti>0?line.Substring(0,ti):line; runningVerb=verb; runningSince=Environment.TickCount;
            bool quit; string resp;
            // A throwing handler still gets a reply, an ok 0 object with an "err" field, so the
            // connection stays open.
            try { resp=Handle(line,out quit); } catch(Exception e){ quit=false; resp="{\"ok\":0,\"err\":\""+Jx(e.GetType().Name+": "+e.Message)+"\"}"; HLog.Line("request "+verb+" failed: "+e.GetType().Name+": "+e.Message); }
            // Clearing the verb tells the health thread that no request is in flight.
            int waited=Environment.TickCount-(int)runningSince; runningVerb="";
            if(waited>1500) HLog.Line("request "+verb+" took "+waited+" ms");
            w.WriteLine(resp);
            // The reply to "quit" is written first, then the Glass stops and Serve returns 0.
            if(quit){ glass.Stop(); return 0; }
          }
        } catch(Exception e){ HLog.Line("pipe: "+e.GetType().Name+": "+e.Message); }
      }
    }
  }
  // volatile so the health thread sees the verb the handler is actually on
  static volatile string runningVerb="";
  /// <summary>
  /// Holds an Environment.TickCount value; readers cast it back to int before subtracting.
  /// </summary>
  static long runningSince;
  // JSON strings here come from diagnostic errors, so they may need to be single-line.
  public static string Jx(string s) {
    // Swapping quotes for apostrophes, backslashes for slashes and control characters for spaces
    // lets the text sit in a JSON string unescaped: a"b\c plus a newline becomes a'b/c followed by
    // a space.
    if(s==null) return ""; var sb=new System.Text.StringBuilder();
    foreach(char c in s) { if(c=='"') sb.Append('\''); else if(c=='\\') sb.Append('/'); else if(c<32) sb.Append(' '); else sb.Append(c); }
    return sb.ToString();
  }
  static string Handle(string line, out bool quit) {
    // A request is a verb, then tab-separated key=value fields. Fields with no '=' or a leading
    // '=' stay out of the map but can still be read by position in x, as drawdump, capturable,
    // feed and dump do.
    quit=false; string[] x=line.Split('\t'); string verb=x[0].Trim().ToLowerInvariant();
    var o=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    for(int i=1;i<x.Length;i++){ int eq=x[i].IndexOf('='); if(eq>0) o[x[i].Substring(0,eq)]=x[i].Substring(eq+1); }
    switch(verb) {
      case "hello": return "{\"ok\":1,\"name\":\"ZenriDex\",\"v\":\"0.1\"}";
      // Showing always unfreezes before the new options are applied.
      case "show": glass.Frozen=false; glass.Set(SpecFrom(o,glass.Spec)); glass.Show(); return "{\"ok\":1}";
      case "set": glass.Set(SpecFrom(o,glass.Spec)); return "{\"ok\":1}";
      case "hide": glass.Hide(); return "{\"ok\":1}";
      case "monitors": return Glass.MonitorsJson();
      case "draw": return DrawHost.Start(o);
      case "drawstop": return DrawHost.Stop();
      case "drawstate": return DrawHost.State();
      case "drawtest": return DrawHost.Test(o);
      // maxw goes through int.Parse, so a non-number throws and Serve turns it into an error
      // reply.
      case "drawdump": return DrawHost.Dump(x.Length>1?x[1]:"",o.ContainsKey("toolbar"),o.ContainsKey("mask")?o["mask"]:"",o.ContainsKey("maxw")?int.Parse(o["maxw"]):0);
      case "drawagent": return DrawHost.Agent(o);
      case "drawundo": return DrawHost.Undo();
      case "drawredo": return DrawHost.Redo();
      case "drawact": return DrawHost.Act(o.ContainsKey("name")?o["name"]:"");
      case "drawpage": return DrawHost.Page(o.ContainsKey("name")?o["name"]:"");
      case "drawsave": return DrawHost.SaveNow(o.ContainsKey("folder")?o["folder"]:"");
      case "pres": return PresHost.Set(o);
      case "presstate": return PresHost.State();
      case "glare": return GlareHost.Request(o);
      case "glarestate": return GlareHost.State();
      case "anno": return AnnoHost.Add(o);
      case "annoclear": return AnnoHost.Clear(o);
      case "annostate": return AnnoHost.State();
      case "annohide": return AnnoHost.Hide(o);
      // The sleep is clamped to 0..20000 ms; anything over 3000 ms lets the health thread log it.
      case "stall": { int ms=0; int.TryParse(o.ContainsKey("ms")?o["ms"]:"0",out ms); System.Threading.Thread.Sleep(Math.Max(0,Math.Min(20000,ms))); return "{\"ok\":1}"; }
      // Only a second field of exactly "on", after trimming, enables it; any other value disables
      // it.
      case "capturable": glass.Capturable = x.Length>1 && x[1].Trim()=="on"; return "{\"ok\":1}";
      // Only "on" tries FeedOn and reports ok 0 if it fails; every other value turns the feed off.
      case "feed": { string s=x.Length>1?x[1].Trim():""; if(s=="on") { if(!glass.FeedOn(o.ContainsKey("name")?o["name"]:"",o.ContainsKey("pointer")&&o["pointer"]=="1")) return "{\"ok\":0}"; } else glass.FeedOff(); return "{\"ok\":1}"; }
      case "freeze": glass.Frozen=true; return "{\"ok\":1}";
      case "unfreeze": glass.Frozen=false; return "{\"ok\":1}";
      case "identify": Glass.Identify(); return "{\"ok\":1}";
      case "dump": if(!glass.Dump(x.Length>1?x[1]:"")) return "{\"ok\":0}"; return "{\"ok\":1}";
      // GetPixel returns 0x00BBGGRR, so red is the low byte: 0x00336699 is reported as "996633".
      case "pixel": { Native.POINT pt; Native.GetCursorPos(out pt); var dc=Native.GetDC(IntPtr.Zero); uint px=Native.GetPixel(dc,pt.X,pt.Y); Native.ReleaseDC(IntPtr.Zero,dc); return "{\"ok\":1,\"x\":"+pt.X+",\"y\":"+pt.Y+",\"rgb\":\""+string.Format("{0:X2}{1:X2}{2:X2}",px&0xff,(px>>8)&0xff,(px>>16)&0xff)+"\"}"; }
      // Parking pins the lens at the current cursor position; "follow" below switches back to lens
      // mode.
      case "park": { Native.POINT pt; Native.GetCursorPos(out pt); var s=glass.Spec; s.Mode="parked"; s.ParkX=pt.X; s.ParkY=pt.Y; glass.Set(s); return "{\"ok\":1}"; }
      case "follow": { var s=glass.Spec; s.Mode="lens"; glass.Set(s); return "{\"ok\":1}"; }
      // Doubled braces survive the format as literal ones; the object is closed only after Probe's
      // fields are appended.
      case "state": { var sp=glass.Spec; string j=string.Format(CultureInfo.InvariantCulture,"{{\"ok\":1,\"visible\":{0},\"zoom\":{1},\"shape\":\"{2}\",\"w\":{3},\"h\":{4},\"frames\":{5},\"error\":\"{6}\",\"follow\":\"{7}\"",glass.Visible?1:0,sp.Zoom,sp.Shape,sp.W,sp.H,glass.Stat.Frames,Jx(glass.Error),Jx(sp.Follow)); return j+","+glass.Probe()+"}"; }
      case "caret": {
        // The reader runs on its own thread. Reading it on this one might need a message loop.
        glass.Caret.Start();
        // Polls up to 12 times, 100 ms apart, which is about 1.2 s, before the final check below.
        string how=""; Native.RECT r; for(int t=0;t<12;t++){ if(glass.Caret.TryGet(out r,out how)) break; Thread.Sleep(100); }
        if(glass.Caret.TryGet(out r,out how)) return string.Format(CultureInfo.InvariantCulture,"{{\"ok\":1,\"found\":1,\"x\":{0},\"y\":{1},\"w\":{2},\"h\":{3},\"how\":\"{4}\"}}",r.Left,r.Top,r.Right-r.Left,r.Bottom-r.Top,how);
        // The note carries the reader's Last text.
        return "{\"ok\":1,\"found\":0,\"note\":\""+glass.Caret.Last+"\"}";
      }
      // Only the flag is set here; Serve acts on it once the reply is written.
      case "quit": quit=true; return "{\"ok\":1}";
      default: return "{\"ok\":0,\"error\":\"unknown verb\"}";
    }
  }
}
