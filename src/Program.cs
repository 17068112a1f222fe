/*
 * Starts a tray application that lets only one instance run per user session, or runs the
 * self-tests when given --self-test. It builds a Store, a QueueEngine and a YtDownloader over one
 * data folder, then runs the MainForm. YtDownloader.Run first finds a single video ID, resolving
 * it with yt-dlp when Links.KnownId returns null. It then allows one job per archive key at a time
 * and skips any key already listed in archive.txt. After base.Run succeeds, it may check the
 * resolution with ffprobe before it appends the key to archive.txt. ProcessRun starts each tool,
 * collects the tail of its output and kills the process tree on cancellation.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace ReelTray {
 public static class Program {
  [STAThread] public static int Main(string[] args) {
   if (args.Contains("--self-test")) return Tests.Run(args);
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   // The REELTRAY_DATA variable, when set, replaces the per-user folder; this folder is both the
   // Store root and the downloader state root that holds archive.txt.
   string data=Environment.GetEnvironmentVariable("REELTRAY_DATA")??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"NeVedem Video Downloader");
   // The mutex name is scoped to the session and the user name, and the mutex is held until
   // Application.Run returns.
   bool first;using(new Mutex(true,@"Local\ReelTray-"+Environment.UserName,out first)){
   if(!first){MessageBox.Show("NeVedem Video Downloader rulează deja. Deschide-l din iconița de lângă ceas.","NeVedem Video Downloader");return 0;}
   // An exception thrown while building or running the form is shown in a message box, and Main
   // returns 1.
   try{Store store=new Store(data);QueueEngine engine=new QueueEngine(store,new YtDownloader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"tools"),data));Application.Run(new MainForm(engine,args.Contains("--tray"),null,null));return 0;}
   catch(Exception e){MessageBox.Show(e.Message,"NeVedem Video Downloader • eroare",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}}
  }
 }

 public class YtDownloader:BaseDownloader,IDownloader {
  /// <summary>
  /// gates maps each archive key to its own semaphore, and entries are never removed. archiveLock
  /// serializes reads of archive.txt and appends to it within this process.
  /// </summary>
  readonly string tools,archive;readonly System.Collections.Generic.Dictionary<string,SemaphoreSlim> gates=new System.Collections.Generic.Dictionary<string,SemaphoreSlim>();readonly object archiveLock=new object();
  public YtDownloader(string toolsDir,string stateRoot):base(toolsDir,stateRoot){tools=toolsDir;archive=Path.Combine(stateRoot,"archive.txt");}
  /// <summary>
  /// Because this method is declared new, a call made through a BaseDownloader-typed reference runs
  /// the base Run instead.
  /// </summary>
  public new async Task<DownloadResult> Run(Job j,Action<string> progress,CancellationToken token){
   string platform=Links.Platform(j.Url),id=Links.KnownId(j.Url);
   if(id==null){
    var resolved=await ProcessRun(Path.Combine(tools,"yt-dlp.exe"),new[]{"--ignore-config","--no-plugin-dirs","--no-playlist","--playlist-items","1","--socket-timeout","20","--retries","2","--skip-download","--print","REELID:%(id)s","--",j.Url},progress,token);
    // Distinct counts a repeated ID once, so the link resolves only when exactly one distinct ID
    // is printed; zero or two IDs fail.
    var matches=System.Text.RegularExpressions.Regex.Matches(resolved.Detail,@"(?m)^REELID:([A-Za-z0-9_-]{1,160})\r?$").Cast<System.Text.RegularExpressions.Match>().Select(m=>m.Groups[1].Value).Distinct().ToArray();
    if(!resolved.Success||matches.Length!=1){return new DownloadResult{Detail=resolved.Detail.Length>0?resolved.Detail:"Linkul scurt nu a putut fi rezolvat la un singur video."};}
    id=matches[0];
   }
   string key=Links.ArchiveKey(platform,id);SemaphoreSlim gate;
   lock(gates){if(!gates.TryGetValue(key,out gate)){gate=new SemaphoreSlim(1);gates.Add(key,gate);}}
   // The gate is taken before the try block, so the finally releases it only once it is held;
   // cancellation while waiting throws.
   await gate.WaitAsync(token);
   try{
    // A Facebook entry also matches a bare ID line.
    lock(archiveLock){if(File.Exists(archive)){string[] lines=File.ReadAllLines(archive);if(lines.Contains(key)||(platform=="Facebook"&&lines.Contains(id))){return new DownloadResult{Success=true,Detail="Deja descărcat (același ID video)"};}}}
    // A failed download returns without an archive entry, so a retry can try again.
    var r=await base.Run(j,progress,token);if(!r.Success)return r;
    if(!j.Maximum){
     var probe=await ProcessRun(Path.Combine(tools,"ffprobe.exe"),new[]{"-v","error","-select_streams","v:0","-show_entries","stream=width,height","-of","csv=p=0",r.FilePath},x=>{},token);
     var dim=System.Text.RegularExpressions.Regex.Match(probe.Detail,@"(\d+),(\d+)");if(!probe.Success||!dim.Success){r.Success=false;r.Detail="Nu s-a putut verifica rezoluția originală: "+probe.Detail;return r;}
     // The shorter side is compared: a 1080x1920 file gives min 1080 and fails, while 1280x720
     // gives 720 and passes.
     if(Math.Min(int.Parse(dim.Groups[1].Value),int.Parse(dim.Groups[2].Value))>720){r.Success=false;r.Detail="Varianta originală depășește 720p. Fișierul original este păstrat, fără redimensionare. Folosește Calitate link și Reîncearcă pentru modul Maximă.";return r;}
    }
    lock(archiveLock){using(var f=new FileStream(archive,FileMode.Append,FileAccess.Write,FileShare.Read)){byte[] b=System.Text.Encoding.UTF8.GetBytes(key+"\n");f.Write(b,0,b.Length);f.Flush(true);}}
    return r;
   }finally{gate.Release();}
  }
  sealed class Capture{public string output="";public readonly object sync=new object();public Action<string> progress;}
  /// <summary>
  /// taskkill /T ends the whole process tree; if that throws, only the process itself is killed.
  /// </summary>
  sealed class ToolProcess{public System.Diagnostics.Process p;public void Kill(){try{if(!p.HasExited){using(System.Diagnostics.Process k=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("taskkill.exe","/PID "+p.Id+" /T /F"){UseShellExecute=false,CreateNoWindow=true}))k.WaitForExit(5000);}}catch{try{p.Kill();}catch{}}}}
 public static async Task<DownloadResult> ProcessRun(string exe,string[] args,Action<string> progress,CancellationToken token){
   string prefix=Path.GetFileName(exe).Equals("yt-dlp.exe",StringComparison.OrdinalIgnoreCase)?"--encoding utf-8 ":"";
   var si=new System.Diagnostics.ProcessStartInfo(exe,prefix+string.Join(" ",args.Select(BaseDownloader.Quote)))
   {UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=System.Text.Encoding.UTF8,StandardErrorEncoding=System.Text.Encoding.UTF8};
   si.EnvironmentVariables["PYTHONIOENCODING"]="utf-8";si.EnvironmentVariables["PYTHONUTF8"]="1";
   // Only the last 15000 characters are kept: at 15010 characters, the first 10 are dropped.
   // Progress is called outside the lock.
   var capture=new Capture{progress=progress};Action<string> line=x=>{lock(capture.sync){capture.output=capture.output+x+"\n";if(capture.output.Length>15000)capture.output=capture.output.Substring(capture.output.Length-15000);}capture.progress(x);};
   var pr=new ToolProcess();pr.p=new System.Diagnostics.Process{StartInfo=si};
   using(pr.p){pr.p.Start();
   var readOut=Pump(pr.p.StandardOutput,line);var readErr=Pump(pr.p.StandardError,line);
   // The wait runs on the thread pool, and both streams are read to the end before the result is
   // built.
   using(token.Register(pr.Kill)){await Task.Run(()=>pr.p.WaitForExit());await Task.WhenAll(readOut,readErr);}
   // Cancellation throws even when the tool exited with code 0.
   token.ThrowIfCancellationRequested();return new DownloadResult{Success=pr.p.ExitCode==0,Detail=capture.output};}
  }
  static async Task Pump(StreamReader r,Action<string> line){string x;while((x=await r.ReadLineAsync())!=null)line(x);}
 }
}
