/*
 * Checks link parsing, the download queue, the saved store, the downloader arguments and the main
 * window against expected results. It writes either a pass count or the first exception to a
 * report file. Run makes a unique temp root and an off-screen host form and installs the shared
 * TestContext. It then runs its own checks and calls MultiPlatformTests, ParallelAndWindowTests
 * and ToolTests in that order. Every assertion goes through Check, so the first failure ends the
 * run and makes Run return 1. Wait drives async work by pumping both the forms message queue and
 * TestContext until the task finishes.
 */
using System; using System.ComponentModel; using System.Data; using System.Drawing; using System.IO; using System.IO.Compression; using System.Linq; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Diagnostics; using System.Windows.Forms; using System.Security.Cryptography; using System.Collections.Generic; using System.Runtime.Serialization; using System.Runtime.Serialization.Json;
namespace ReelTray { public static class Tests {
 /// <summary>
 /// Only passing checks are counted, so the count in the report matches the checks that actually
 /// ran. A failed check throws with its label, and Run's catch writes that text to the report.
 /// </summary>
 static int assertions=0; static readonly TestContext context=new TestContext(); static void Check(bool condition,string label){ if(!condition) throw new Exception("FAIL: "+label); assertions++; }
 /// <summary>
 /// Each pass runs pending window messages and the continuations queued on TestContext, then
 /// reinstalls TestContext in case forms code swapped in its own context. Without the pumping,
 /// awaits posted back to the context would never resume and the task would hang until the 10
 /// second deadline. GetResult rethrows the task's own exception rather than an AggregateException.
 /// </summary>
 static void Wait(Task task){ var deadline=DateTime.UtcNow.AddSeconds(10); while(!task.IsCompleted){ Application.DoEvents(); context.Pump(); SynchronizationContext.SetSynchronizationContext(context); Thread.Sleep(5); if(DateTime.UtcNow>deadline) throw new Exception("Test timeout"); } SynchronizationContext.SetSynchronizationContext(context); task.GetAwaiter().GetResult(); }
 /// <summary>
 /// A new GUID per run keeps each run's data separate, and the report path is args[1] when given.
 /// The hidden host form sits at (-2500,-2500), so controls get a live window and message handling
 /// without appearing on screen.
 /// </summary>
 public static int Run(string[] args){ var root=Path.Combine(Path.GetTempPath(),"ReelTray-Test-"+Guid.NewGuid().ToString("N")); var report=args.Length>1 ? args[1] : Path.Combine(root,"test-results.txt"); try{ Application.EnableVisualStyles(); using(var formHost=new Form()){ formHost.StartPosition=FormStartPosition.Manual; formHost.Location=new Point(-2500,-2500); formHost.Show(); Application.DoEvents(); SynchronizationContext.SetSynchronizationContext(context);
  Check(Links.Normalize("https://m.facebook.com/reel/123/?mibextid=abc")=="https://www.facebook.com/reel/123/","canonical mobile URL"); Check(Links.Normalize("http://facebook.com/reels/123/#x")=="https://www.facebook.com/reel/123/","reels alias and tracking"); Check(Links.Normalize("https://www.facebook.com/watch/?v=123&x=1")=="https://www.facebook.com/reel/123/","watch alias"); Check(Links.Normalize("https://www.facebook.com/user/videos/123/")=="https://www.facebook.com/reel/123/","video alias"); Check(Links.Normalize("https://www.facebook.com/share/r/AbC9/?x=1")=="https://www.facebook.com/share/r/AbC9/","share URL case preserved"); foreach(var bad in new[]{"https://facebook.com.evil.test/reel/123","https://evil.facebook.com/reel/123","https://user@facebook.com/reel/123","file:///tmp/a","https://facebook.com/reel/123/evil","text https://facebook.com/reel/123","https://facebook.com:444/reel/123","https://facebook.com/"}) Check(Links.Normalize(bad)==null,"reject: "+bad);
  // The engine is paused so Add only enqueues. The two different links to one video must give one
  // job saved in a YouTube subfolder. A fresh Store reading the same root shows that Add saves at
  // once. The argument check expects a bundled script runtime and --no-playlist, so a link with
  // list= still fetches one video.
  Check(Links.Normalize("https://youtu.be/BaW_jenozKc?si=abc")=="https://www.youtube.com/watch?v=BaW_jenozKc","YouTube short URL"); Check(Links.Normalize("https://www.youtube.com/shorts/BaW_jenozKc?feature=share")=="https://www.youtube.com/watch?v=BaW_jenozKc","YouTube Shorts"); Check(Links.Identity("https://m.youtube.com/watch?v=BaW_jenozKc&list=PL123")==Links.Identity("https://youtu.be/BaW_jenozKc"),"YouTube video dedup despite playlist context"); foreach(var bad in new[]{"https://youtube.com/playlist?list=PL123","https://youtube.com/@channel","https://youtube.com.evil/watch?v=BaW_jenozKc","https://evil.youtube.com/watch?v=BaW_jenozKc","https://youtu.be/BaW_jenozKc/extra","https://youtube.com/watch?v=short","https://youtube.com/watch?v=BaW_jenozKc&v=aaaaaaaaaaa"}) Check(Links.Normalize(bad)==null,"reject YouTube URL: "+bad); Check(Links.Platform("https://youtu.be/BaW_jenozKc")=="YouTube" && Links.KnownId("https://youtube.com/shorts/BaW_jenozKc")=="BaW_jenozKc","YouTube platform and ID"); Check(Links.ArchiveKey("YouTube","BaW_jenozKc")=="youtube:BaW_jenozKc","YouTube archive isolation"); var yt=new QueueEngine(new Store(Path.Combine(root,"youtube")),new FakeDownloader()); yt.State.Paused=true; yt.Add("https://youtube.com/shorts/BaW_jenozKc"); yt.Add("https://youtu.be/BaW_jenozKc"); Check(yt.State.Jobs.Count==1 && yt.State.Jobs[0].Folder.EndsWith("YouTube"),"YouTube queue, dedup and own folder"); Check(new Store(yt.Store.Root).Read().Jobs[0].Platform=="YouTube","YouTube history survives restart"); var ytArgs=new YtDownloader("tools",root).Arguments(yt.State.Jobs[0]); Check(ytArgs.Contains("--js-runtimes") && ytArgs.Any(a=>a.StartsWith("deno:")) && ytArgs.Contains("--no-playlist"),"bundled YouTube runtime and single video only");
  // Defaults are checked before anything changes them. The first job is added with Maximum off and
  // the rest with it on. Each job's Folder is the state folder plus a platform subfolder, fixed
  // when the job is added, so changing State.Folder afterwards does not move it. The fourth link
  // is a mobile tracking variant of reel 111, so the count stays at three.
  var store=new Store(root); var dl=new FakeDownloader(); var e=new QueueEngine(store,dl); Check(e.State.Maximum && e.State.Monitor && e.State.Parallel==2,"defaults maximum and parallel two"); e.State.Parallel=1; e.State.Maximum=false; e.State.Folder=Path.Combine(root,"clips with spaces"); e.Add("https://facebook.com/reel/111"); e.State.Maximum=true; e.Add("https://facebook.com/reel/222"); e.Add("https://facebook.com/reel/333"); e.Add("https://m.facebook.com/reel/111/?x=1"); Check(e.State.Jobs.Count==3,"dedup tracking variants"); Check(!e.State.Jobs[0].Maximum && e.State.Jobs[1].Maximum,"quality snapshot"); e.State.Folder=Path.Combine(root,"different"); Check(e.State.Jobs[0].Folder==Path.Combine(root,"clips with spaces","Facebook"),"folder snapshot");
  // With Parallel at 1, the extra Tick calls while a job runs must not start another, which
  // FakeDownloader's Peak of 1 confirms. Each later Tick starts the next queued job in list order.
  // The test expects the third link (333) to end in Error with a detail containing the shown
  // fragment, and the first to end Done.
  e.State.Paused=true; e.Tick(); Check(e.Active==null,"paused queue"); e.State.Paused=false; e.Tick(); var t1=e.ActiveTask; e.Tick(); e.Tick(); Wait(t1); e.Tick(); Wait(e.ActiveTask); e.Tick(); Wait(e.ActiveTask); Check(dl.Peak==1 && dl.Current==0,"one concurrent download"); Check(dl.Order.SequenceEqual(e.State.Jobs.Select(j=>j.Url)),"FIFO"); Check(e.State.Jobs[0].Status=="Done" && e.State.Jobs[2].Status=="Error","success and errors"); Check(e.State.Jobs[2].Detail.Contains("acces"),"error history");
  // A second engine on the same root must load all three jobs with the Maximum each one had when
  // it was added, along with their statuses.
  var re=new QueueEngine(new Store(root),dl); Check(re.State.Jobs.Count==3 && !re.State.Jobs[0].Maximum && re.State.Jobs[1].Maximum,"persistent queue quality and history");
  // Stop returns a task that completes after the worker is cancelled. The job that was running
  // goes back to Queued rather than Error, and the downloader's Current drops back to 0.
  e.Add("https://facebook.com/reel/444"); e.Tick(); Wait(e.Stop()); Check(e.State.Jobs.Last().Status=="Queued" && dl.Current==0,"explicit stop restores pending and cancels worker");
  // Saving a job as Running and then reloading mirrors a process that ended mid-download, and
  // loading must turn it back into Queued. Retry on the failed 333 job must put it at the end of
  // the list with its saved Maximum of true. Cancel on a pending job must be written to disk at
  // once.
  e.State.Jobs.Last().Status="Running"; e.Save(); re=new QueueEngine(new Store(root),dl); Check(re.State.Jobs.Last().Status=="Queued","crash restart recovery"); re.Retry(re.State.Jobs[2]); Check(re.State.Jobs.Last().Url.Contains("333") && re.State.Jobs.Last().Maximum,"retry FIFO and saved quality"); re.Cancel(re.State.Jobs.Last()); Check(re.State.Jobs.Last().Status=="Cancelled","cancel pending"); var persisted=new Store(root).Read(); Check(persisted.Jobs.Last().Status=="Cancelled","cancel persisted");
  // Putting "--" before the URL as the last argument ends option parsing, so a link starting with
  // a dash cannot act as a flag. Quote follows Windows command-line rules: backslashes before the
  // closing quote are doubled, so C:\some path\ becomes "C:\some path\\", and an inner quote
  // becomes \".
  var runner=new YtDownloader("C:\\tools with spaces",root); var runArgs=runner.Arguments(persisted.Jobs[0]); Check(runArgs.Contains("--ignore-config") && !runArgs.Any(x=>x.Contains("cookies")||x.Contains("password")),"no credentials or user config"); Check(runArgs.Last()==persisted.Jobs[0].Url && runArgs[runArgs.Length-2]=="--","URL cannot become a flag"); Check(BaseDownloader.Format(false).Contains("resolution~") && !BaseDownloader.Format(true).Contains("720"),"portrait cap and maximum selection"); Check(BaseDownloader.Quote("C:\\some path\\")=="\"C:\\some path\\\\\"","Windows quoting trailing slash"); Check(BaseDownloader.Quote("x\"y")=="\"x\\\"y\"","Windows quoting quote");
  // Two saves leave an earlier copy, Maximum false, that can be recovered after the main file is
  // overwritten with invalid JSON. Read must return that earlier state, set Warning and keep the
  // bad file as one *.damaged-* copy. With no earlier copy, Read must throw rather than return a
  // blank state that a later save would write over the bad file.
  var broken=Path.Combine(root,"broken"); var bs=new Store(broken); var state=new State(); state.Maximum=false; bs.Save(state); state.Maximum=true; bs.Save(state); File.WriteAllText(bs.PathName,"not json"); var recovered=bs.Read(); Check(!recovered.Maximum && bs.Warning.Length>0 && Directory.GetFiles(broken,"*.damaged-*").Length==1,"backup recovery preserves damaged state"); var damaged=Path.Combine(root,"no-backup"); var damagedStore=new Store(damaged); File.WriteAllText(damagedStore.PathName,"bad"); var protectedFromOverwrite=false; try{damagedStore.Read();}catch{protectedFromOverwrite=true;} Check(protectedFromOverwrite,"corrupt state never silently discarded");
  // The helpers share the assertions counter and TestContext, so their passes are added to the
  // same report total.
  MultiPlatformTests(root);
  ParallelAndWindowTests(root,report);
  ToolTests(root);
 } File.WriteAllText(report,"PASS: "+assertions+" assertions\r\nTest data: "+root+"\r\nURL validation; dedup; FIFO start; parallel 1/2/3; pause; retry; cancellation; per-link quality/folder; persisted history/errors; restart; atomic backup recovery; safe arguments; tray close/reopen; UI retry; rate-limit pause.\r\n"); return 0 ; } catch(Exception ex){ File.WriteAllText(report,ex.ToString()); return 1; } }
 /// <summary>
 /// Walks the control tree depth first and returns every nested control, excluding c itself. The
 /// window checks need this because buttons and the grid sit inside panels.
 /// </summary>
 static Control[] Descendants(Control c){return c.Controls.Cast<Control>().SelectMany(x=>new[]{x}.Concat(Descendants(x))).ToArray();}
 static void MultiPlatformTests(string root){
  // Instagram reel, reels and user-prefixed links all reduce to the /p/CODE/ form with the
  // tracking query removed, and the code keeps its case.
  Check(Links.Normalize("https://instagram.com/reel/AbC_9-/?igsh=x")=="https://www.instagram.com/p/AbC_9-/","Instagram reel canonical"); Check(Links.Normalize("https://www.instagram.com/reels/AbC_9-/")==Links.Normalize("https://www.instagram.com/p/AbC_9-/"),"Instagram p and reel alias"); Check(Links.Normalize("https://www.instagram.com/user/reel/AbC_9-/")==Links.Normalize("https://www.instagram.com/p/AbC_9-/"),"Instagram user-prefix URL");
  Check(Links.Normalize("https://www.instagram.com/share/reel/AbC_9-/")=="https://www.instagram.com/share/reel/AbC_9-/","Instagram share URL");
  Check(Links.Normalize("https://m.tiktok.com/@Some.User/video/123/?lang=en")=="https://www.tiktok.com/@some.user/video/123/","TikTok tracking stripped");
  // Two different usernames with the same video number must give one identity, so the queue dedups
  // TikTok links by video ID alone.
  Check(Links.Identity("https://tiktok.com/@one/video/123/")==Links.Identity("https://tiktok.com/@two/video/123/"),"TikTok ID independent of username");
  // Short vm, vt and t links have no video ID to rebuild from, so only the query is removed and
  // the host is kept.
  Check(Links.Normalize("https://vm.tiktok.com/Z9Ab/?share=x")=="https://vm.tiktok.com/Z9Ab/","TikTok vm link");
  Check(Links.Normalize("https://vt.tiktok.com/Z9Ab/?share=x")=="https://vt.tiktok.com/Z9Ab/","TikTok vt link");
  Check(Links.Normalize("https://www.tiktok.com/t/Z9Ab/?share=x")=="https://www.tiktok.com/t/Z9Ab/","TikTok t link");
  // The rejects include lookalike hosts and foreign subdomains, user info, stories, profiles, live
  // pages, photo posts and tags, and short links with an extra path segment.
  foreach(var bad in new[]{"https://instagram.com.evil/reel/Abc/","https://evil.instagram.com/reel/Abc/","https://user@instagram.com/p/Abc/","https://instagram.com/reel/abc/evil","https://instagram.com/stories/user/123","https://instagram.com/user/","https://tiktok.com/@user","https://tiktok.com/@user/live","https://tiktok.com/@user/photo/123","https://tiktok.com/tag/cats","https://tiktok.com.evil/@user/video/123","https://evil.tiktok.com/@user/video/123","https://vm.tiktok.com/abc/evil"}) Check(Links.Normalize(bad)==null,"reject unsupported URL "+bad);
  // Archive keys carry the platform, so the same number on two sites stays as two separate
  // entries.
  Check(Links.ArchiveKey("Facebook","123")!=Links.ArchiveKey("TikTok","123"),"archive ID namespace separation");
  var dl=new FakeDownloader(); var e=new QueueEngine(new Store(Path.Combine(root,"platforms")),dl); e.State.Folder=Path.Combine(root,"all platforms");
  // Five links become three jobs: Instagram p/AbC matches reel/AbC, and the second TikTok username
  // repeats video 123. Facebook 123 and TikTok 123 both stay, because identity includes the
  // platform.
  e.Add("https://facebook.com/reel/123"); e.Add("https://instagram.com/reel/AbC/"); e.Add("https://tiktok.com/@user/video/123"); e.Add("https://tiktok.com/@other/video/123"); e.Add("https://instagram.com/p/AbC/?igsh=x");
  Check(e.State.Jobs.Count==3,"mixed queue dedup without cross-platform collision"); foreach(var j in e.State.Jobs){Check(j.Platform==Links.Platform(j.Url),"platform persisted");Check(j.Folder==Path.Combine(e.State.Folder,j.Platform),"platform subfolder");}
  // After two Tick and Wait rounds, every reloaded job must be Done and must keep the platform
  // derived from its URL.
  e.Tick(); Wait(e.ActiveTask); e.Tick(); Wait(e.ActiveTask); Check(dl.Order.SequenceEqual(e.State.Jobs.Select(j=>j.Url)),"mixed FIFO"); Check(new Store(e.Store.Root).Read().Jobs.All(j=>j.Platform==Links.Platform(j.Url) && j.Status=="Done"),"mixed history survives reload");
  // Existing queue/history from the Facebook-only version retains settings and its original Facebook archive keys.
  var oldRoot=Path.Combine(root,"legacy"); var oldStore=new Store(oldRoot); var old=new State(); old.Folder=Path.Combine(root,"original folder"); old.Jobs.Add(new Job{Url="https://www.facebook.com/reel/900/",Folder=old.Folder,Maximum=false,Platform=null}); oldStore.Save(old);
  // Removes the Platform member from the saved JSON wherever it sits in the object. Read must then
  // derive "Facebook" from the URL while keeping the saved folder and quality.
  var oldJson=File.ReadAllText(oldStore.PathName).Replace("\"Platform\":null,","").Replace(",\"Platform\":null",""); File.WriteAllText(oldStore.PathName,oldJson);
  var upgraded=oldStore.Read(); Check(upgraded.Jobs[0].Platform=="Facebook" && upgraded.Jobs[0].Folder==old.Folder && !upgraded.Jobs[0].Maximum,"legacy queue upgrade retains job settings");
  // The archive line is a bare number with no platform prefix. The Facebook job for reel 900 must
  // still be reported as already downloaded, without the tools folder that is passed in being
  // used.
  File.WriteAllText(Path.Combine(oldRoot,"archive.txt"),"900\n"); var sameData=new YtDownloader("not-needed",oldRoot); var done=sameData.Run(upgraded.Jobs[0],_=>{},CancellationToken.None); Wait(done); Check(done.Result.Success && done.Result.Detail.Contains("Deja descărcat"),"legacy numeric Facebook archive retained");
  // A TikTok video with the same number must not match that bare line, so the run has to reach the
  // tools folder, which does not exist there. A failed result and an IOException both show that
  // the archive did not skip the job.
  var tikJob=new Job{Url="https://tiktok.com/@user/video/900/",Folder=old.Folder,Maximum=true}; var tik=sameData.Run(tikJob,_=>{},CancellationToken.None); bool blocked=false; try{Wait(tik);blocked=!tik.Result.Success;}catch(IOException){blocked=true;} Check(blocked,"old Facebook archive does not skip TikTok ID");
 }
 /// <summary>
 /// The download job as Program joins it, through the tools folder beside the exe (the stand-ins of
 /// stubs/ here), then "Pornire cu Windows", whose earlier Run value is put back.
 /// </summary>
 static void ToolTests(string root){
  // The tools folder next to the test binary is used as is. The first link is added with Maximum
  // off and the second with it on. The check on the next line expects both jobs Done after this
  // one Tick and Wait.
  var data=Path.Combine(root,"download"); var tools=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"tools"); var archive=Path.Combine(data,"archive.txt"); var e=new QueueEngine(new Store(data),new YtDownloader(tools,data)); e.State.Folder=Path.Combine(root,"videos"); e.State.Maximum=false; e.Add("https://www.facebook.com/reel/1357/"); e.State.Maximum=true; e.Add("https://vm.tiktok.com/ZS9876/"); e.Tick(); Wait(e.ActiveTask);
  // Each saved file must lie inside its job folder. The archive must hold exactly the two
  // platform-prefixed keys, compared after sorting, so line order does not matter.
  Check(e.State.Jobs.All(j=>j.Status=="Done" && j.FilePath.StartsWith(j.Folder) && File.Exists(j.FilePath)) && File.ReadAllLines(archive).OrderBy(x=>x).SequenceEqual(new[]{"facebook:1357","tiktok:ZS9876"}),"reel and short link downloaded and archived");
  // Running the first job again must stop at the archive check and report the already-downloaded
  // detail.
  var again=new YtDownloader(tools,data).Run(e.State.Jobs[0],_=>{},CancellationToken.None); Wait(again); Check(again.Result.Detail.Contains("Deja descărcat"),"archived video not downloaded again");
  // The environment variable is set only around this job and cleared in finally, so it cannot
  // affect later runs. With the job's Maximum turned off, a 1080x1920 source must be refused with
  // the over-720p detail. The archive must stay at two lines, so a refused download is never
  // recorded.
  Environment.SetEnvironmentVariable("STUB_SIZES","1080x1920"); try{ e.Add("https://www.facebook.com/reel/2468/"); e.State.Jobs[2].Maximum=false; e.Tick(); Wait(e.ActiveTask); } finally { Environment.SetEnvironmentVariable("STUB_SIZES",null); } Check(e.State.Jobs[2].Status=="Error" && e.State.Jobs[2].Detail.Contains("depășește 720p") && File.ReadAllLines(archive).Length==2,"720p cap refuses a larger original");
  // Reads the current per-user Run value under the app's name first. It is written back in finally
  // only if a value already existed.
  var key=@"Software\Microsoft\Windows\CurrentVersion\Run"; object was; using(var run=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key)) was=run.GetValue("JalsaNia Video Downloader"); try{ Startup.Set(true); Check(Startup.Enabled,"start with Windows on"); Startup.Set(false); Check(!Startup.Enabled,"start with Windows off"); } finally { if(was!=null) using(var run=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key)) run.SetValue("JalsaNia Video Downloader",was); }
 }
 /// <summary>
 /// seq and copied feed the clipboard-sequence and clipboard-text functions given to MainForm.
 /// Because the lambdas capture these variables, later changes to them are what OnTick sees.
 /// </summary>
 static void ParallelAndWindowTests(string root, string report){ SynchronizationContext.SetSynchronizationContext(context); uint seq=1; string copied="https://facebook.com/reel/801/";
  // Three-worker execution and settings/queue survive restart.
  var dl=new FakeDownloader(); var e=new QueueEngine(new Store(Path.Combine(root,"parallel")),dl); for(int i=0;i<5;i++) e.Add("https://facebook.com/reel/"+(500+i)); e.Tick(); Check(e.ActiveCount==2,"default parallel starts two"); e.Tick(); Check(dl.Peak==2,"parallel cap respected"); e.State.Parallel=1; e.Tick(); Check(e.ActiveCount==2,"lowering cap preserves active work"); Wait(e.ActiveTask); e.Tick(); Check(e.ActiveCount==1,"lower cap applies to new work"); Wait(e.ActiveTask); e.State.Parallel=3; e.Add("https://facebook.com/reel/600"); e.Tick(); Check(e.ActiveCount==3,"three workers"); Wait(e.ActiveTask); Check(dl.Peak==3,"peak three"); Check(dl.Order.SequenceEqual(e.State.Jobs.Select(j=>j.Url)),"FIFO start with parallel workers");
  // Stop returns whatever Tick started to Queued, so both new links end up pending and no download
  // is left running.
  e.Add("https://facebook.com/reel/601"); e.Add("https://facebook.com/reel/602"); e.Tick(); Wait(e.Stop()); Check(e.State.Jobs.Count(j=>j.Status=="Queued")==2 && dl.Current==0,"stop all workers safely");
  // The reloaded engine must keep Parallel at 3 and both pending jobs.
  var re=new QueueEngine(new Store(e.Store.Root),dl); Check(re.State.Parallel==3 && re.State.Jobs.Count(j=>j.Status=="Queued")==2,"parallel setting and queue survive restart");
  // The test expects RateDownloader's first result to pause the whole state and record the
  // rate-limit detail. A job added afterwards must not start while the pause holds.
  var limited=new QueueEngine(new Store(Path.Combine(root,"limited")),new RateDownloader()); limited.Add("https://facebook.com/reel/700"); limited.Add("https://facebook.com/reel/701"); limited.Tick(); Wait(limited.ActiveTask); Check(limited.State.Paused && limited.State.Jobs[0].Detail.Contains("limitării"),"429 pauses scheduling"); limited.Add("https://facebook.com/reel/702"); limited.Tick(); Check(limited.ActiveCount==0,"no new requests after rate limit");
  // Error status is visible in UI; retry and persisted per-link quality change are available.
  var q=new QueueEngine(new Store(Path.Combine(root,"ui")),new FakeDownloader()); q.State.Paused=true; q.State.Monitor=false; q.State.Maximum=false; q.Add("https://facebook.com/reel/800"); var j=q.State.Jobs[0]; j.Status="Error"; j.Detail="Test: indisponibil"; q.Save(); var ui=new MainForm(q,false,()=>seq,()=>copied);
  // The window opens off screen. The checks cover its title, its Brand colours, the single picture
  // box holding an image, and the promotion button found by its Name.
  try{ ui.StartPosition=FormStartPosition.Manual;ui.Location=new Point(-2500,-2500);ui.Show();Application.DoEvents(); Check(ui.Text=="JalsaNia Video Downloader","JalsaNia window name"); Check(ui.BackColor==Brand.Paper,"JalsaNia background"); Check(Descendants(ui).OfType<PictureBox>().Single().Image!=null,"embedded JalsaNia logo"); Check(Descendants(ui).OfType<Button>().Single(b=>b.Name=="JalsaNiaPromotion").BackColor==Brand.Green,"permanent branded promotion button"); Check(Brand.Website.StartsWith("https://jalsania.app/testeri/?"),"promotion targets business page");
  // The job was saved as Error before the form opened, so the first grid cell must show the
  // localized error word. The retry button must re-queue the job and keep its Maximum of false.
  var controls=Descendants(ui); var table=controls.OfType<DataGridView>().Single(); Check(table.Rows[0].Cells[0].Value.ToString()=="Eroare","error visible in UI"); var retry=controls.OfType<Button>().Single(b=>b.Text=="Reîncearcă"); retry.PerformClick(); Check(j.Status=="Queued" && !j.Maximum,"UI retry retains quality");
  // Changing the spinner must write through to State and to the saved store at once, so no
  // separate save step is needed.
  var parallel=controls.OfType<NumericUpDown>().Single(); parallel.Value=3; Check(q.State.Parallel==3 && new Store(q.Store.Root).Read().Parallel==3,"UI parallel setting persisted");
  // With one row, the per-link quality button acts on job j and switches Maximum from false to
  // true. The new value must be saved.
  var quality=controls.OfType<Button>().Single(b=>b.Text=="Calitate link"); quality.PerformClick(); Check(j.Maximum && new Store(q.Store.Root).Read().Jobs[0].Maximum,"selected-link quality change persisted");
  // OnTick is private, so it is called through reflection. With Monitor off nothing is added. Once
  // it is on, a new sequence number with a link adds one job. The same number is ignored, and a
  // new number with the same link dedups. Plain text is skipped, and Instagram and TikTok links
  // are then added.
  var onTick=typeof(MainForm).GetMethod("OnTick",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic); onTick.Invoke(ui,new object[0]); Check(q.State.Jobs.Count==1,"clipboard disabled"); q.State.Monitor=true; onTick.Invoke(ui,new object[0]); Check(q.State.Jobs.Count==2,"clipboard sequence enqueues link"); onTick.Invoke(ui,new object[0]); Check(q.State.Jobs.Count==2,"unchanged clipboard ignored"); seq++; onTick.Invoke(ui,new object[0]); Check(q.State.Jobs.Count==2,"recopied clipboard deduplicated"); copied="ordinary text"; seq++; onTick.Invoke(ui,new object[0]); Check(q.State.Jobs.Count==2,"non-link clipboard ignored"); copied="https://instagram.com/reel/ClipABC/?igsh=1"; seq++; onTick.Invoke(ui,new object[0]); copied="https://vm.tiktok.com/ClipDEF/"; seq++; onTick.Invoke(ui,new object[0]);
   // Grid rows follow job order, so rows 2 and 3 are the Instagram and TikTok jobs added last.
   Check(q.State.Jobs.Count==4,"Clipboard accepts all three platforms"); Check(table.Rows[2].Cells["platform"].Value.ToString()=="Instagram" && table.Rows[3].Cells["platform"].Value.ToString()=="TikTok","UI shows platform");
   // A Shorts link adds a fifth job that shows YouTube, and the youtu.be form of the same video is
   // then dropped as a duplicate.
   copied="https://youtube.com/shorts/BaW_jenozKc"; seq++; onTick.Invoke(ui,new object[0]); Check(q.State.Jobs.Count==5 && table.Rows[4].Cells["platform"].Value.ToString()=="YouTube","Clipboard and UI accept YouTube Shorts"); copied="https://youtu.be/BaW_jenozKc"; seq++; onTick.Invoke(ui,new object[0]); Check(q.State.Jobs.Count==5,"Clipboard deduplicates YouTube aliases");
   // The screenshot is saved beside the report file, so it lands in the same folder as the
   // results.
   using(var shot=new Bitmap(ui.Width,ui.Height)) { ui.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size)); shot.Save(Path.Combine(Path.GetDirectoryName(report),"ReelTray-preview.png")); }
  // Two window sizes are checked, one small and one wide, each for layout limits and a screenshot.
  foreach(var size in new[]{new Size(810,640),new Size(1440,900)}){
   ui.Size=size;
   // Forces layout to run before the bounds below are read.
   ui.PerformLayout();
   Application.DoEvents();
   var promo=controls.OfType<Button>().Single(b=>b.Name=="JalsaNiaPromotion");
   Check(promo.Visible && promo.Width>=200 && promo.Height>=30,"promotion available at "+size);
   Check(table.Height>=100 && table.Width>=700,"queue preserved at "+size);
   // Each visible button must lie fully inside its parent's client area, so no button is clipped
   // at this size. The label includes both rectangles to show the overflow on failure.
   foreach(var button in controls.OfType<Button>().Where(b=>b.Visible)) { var parent=button.Parent.ClientRectangle; Check(parent.Contains(button.Bounds),"button fits parent: "+button.Text+" "+size+" bounds="+button.Bounds+" parent="+button.Parent.ClientRectangle); }
   using(var shot=new Bitmap(ui.Width,ui.Height)){
    ui.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size));
    shot.Save(Path.Combine(Path.GetDirectoryName(report),"JalsaNiaVideoDownloader-"+size.Width+".png"));
   }
  }
  // Closing must hide the form instead of disposing it, which keeps the app running in the tray.
  ui.Close(); Check(!ui.Visible && !ui.IsDisposed,"window close hides in tray");
  // The tray icon is a private field, so it is read through reflection to reach it.
  var tray=(NotifyIcon)typeof(MainForm).GetField("tray",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).GetValue(ui);
  // NotifyIcon's protected OnMouseClick is invoked with a left button and a click count of 1,
  // which raises MouseClick as one click would. The form must become visible again.
  typeof(NotifyIcon).GetMethod("OnMouseClick",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Invoke(tray,new object[]{new MouseEventArgs(MouseButtons.Left,1,0,0,0)}); Check(ui.Visible,"single tray click opens history");
  // ExitApp stops the workers and saves before it closes the form, so the form is disposed only
  // once its task completes.
  var exit=(Task)typeof(MainForm).GetMethod("ExitApp",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Invoke(ui,new object[0]); Wait(exit); Check(ui.IsDisposed,"explicit exit closes UI");
 } finally { ui.Dispose(); }
 } } }
