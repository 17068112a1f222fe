/*
 * Runs a tray-resident window over a QueueEngine, showing its settings, a job grid, command
 * buttons, detail text and status, and writing each setting change to engine.State followed by
 * engine.Save(). A 700 ms timer drives OnTick, which may pick up a link from the clipboard, calls
 * engine.Tick, then redraws the grid and status line. User actions and the engine tick go through
 * Guard, which on an exception stops the timer and pauses the queue. Closing the window only hides
 * it, and the form really closes only through ExitApp after engine.Stop completes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ReelTray;

public class MainForm:Form{
 /// <summary>
 /// Injectable readers; when the constructor gets null they fall back to the Win32 clipboard
 /// sequence number and to the clipboard text, or null when it holds no text.
 /// </summary>
 readonly Func<uint> readSequence; readonly Func<string> readClipboard;

 readonly QueueEngine engine;
 readonly NotifyIcon tray;
 readonly System.Windows.Forms.Timer timer=new(){Interval=700};
 readonly DataGridView grid=new();
 readonly TextBox entry=new(),folder=new(),detail=new();
 readonly CheckBox maximum=new(),monitor=new(),startup=new();
 readonly Label status=new();
 readonly Button pause=new();
 /// <summary>
 /// q.State.Parallel must lie within 1..3, since it is assigned to Value in the constructor.
 /// </summary>
 readonly NumericUpDown parallel=new(){Minimum=1,Maximum=3,Width=45};
 /// <summary>
 /// clipboardSeq is the last clipboard sequence number handled, and 0 makes the next tick read the
 /// clipboard again. busy blocks an overlapping tick. loading stays true until the end of the
 /// constructor, and the change handlers ignore events while it is set.
 /// </summary>
 uint clipboardSeq;bool exiting,busy,loading=true;
 readonly bool startHidden;

 [DllImport("user32.dll")]static extern uint GetClipboardSequenceNumber();
 [DllImport("user32.dll")]static extern bool DestroyIcon(IntPtr icon);

 public MainForm(QueueEngine q,bool hidden,Func<uint> sequence=null,Func<string> clipboard=null){
  engine=q;startHidden=hidden;
  readSequence=sequence??(() => GetClipboardSequenceNumber());
  readClipboard=clipboard??(() => Clipboard.ContainsText()?Clipboard.GetText():null);
  Text="JalsaNia Video Downloader";Size=new Size(880,720);MinimumSize=new Size(810,640);
  BackColor=Brand.Paper;StartPosition=FormStartPosition.CenterScreen;Font=new Font("Segoe UI",9F);Icon=MakeIcon();

  // Rows from top: header, options, folder, link entry, grid (takes the remaining height),
  // commands, detail, status, promotion. Controls are added out of order with explicit row
  // indexes.
  var p=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(12),ColumnCount=1,RowCount=9};
  p.RowStyles.Add(new RowStyle(SizeType.Absolute,68));p.RowStyles.Add(new RowStyle(SizeType.Absolute,65));
  p.RowStyles.Add(new RowStyle(SizeType.Absolute,40));p.RowStyles.Add(new RowStyle(SizeType.Absolute,40));
  p.RowStyles.Add(new RowStyle(SizeType.Percent,100));p.RowStyles.Add(new RowStyle(SizeType.Absolute,40));
  p.RowStyles.Add(new RowStyle(SizeType.Absolute,82));p.RowStyles.Add(new RowStyle(SizeType.Absolute,28));
  p.RowStyles.Add(new RowStyle(SizeType.Absolute,74));Controls.Add(p);

  var row=Row();monitor.Text="Monitorizare Clipboard";monitor.AutoSize=true;monitor.Checked=q.State.Monitor;
  maximum.Text="Calitate maximă (linkuri noi)";maximum.AutoSize=true;maximum.Checked=q.State.Maximum;
  startup.Text="Pornire cu Windows";startup.AutoSize=true;startup.Checked=Startup.Enabled;
  row.Controls.AddRange(new Control[]{monitor,maximum,startup});p.Controls.Add(row,0,1);row.WrapContents=true;
  row.Controls.Add(new Label{Text="Simultan:",AutoSize=true,Padding=new Padding(0,4,0,0)});parallel.Value=q.State.Parallel;row.Controls.Add(parallel);

  var top=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3};
  top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,65));top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,100));
  top.Controls.Add(new Label{Text="Folder:",AutoSize=true,Padding=new Padding(0,7,0,0)});folder.Dock=DockStyle.Fill;folder.ReadOnly=true;folder.Text=q.State.Folder;top.Controls.Add(folder);top.Controls.Add(Btn("Alege…",PickFolder));
  p.Controls.Add(top,0,2);

  var linkRow=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};
  linkRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));linkRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,130));
  // The button passes manual=true, so success clears the box and any other result is shown in a
  // dialog.
  entry.Dock=DockStyle.Fill;linkRow.Controls.Add(entry);linkRow.Controls.Add(Btn("Adaugă link",(s,e)=>Add(entry.Text,true)));p.Controls.Add(linkRow,0,3);

  grid.Dock=DockStyle.Fill;grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;grid.ReadOnly=true;grid.MultiSelect=false;
  grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.RowHeadersVisible=false;grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
  // RefreshGrid writes cells by index, so the columns must stay in this order: state, quality,
  // link, added time, platform.
  grid.BackgroundColor=Color.White;grid.Columns.Add("state","Stare");grid.Columns.Add("quality","Calitate");grid.Columns.Add("link","Link");grid.Columns.Add("time","Adăugat");grid.Columns[0].FillWeight=22;grid.Columns[1].FillWeight=18;grid.Columns[2].FillWeight=90;grid.Columns[3].FillWeight=32;
grid.Columns.Add("platform","Platformă");grid.Columns[4].FillWeight=25;
// Sorting is off because RefreshGrid maps grid row i to Jobs[i], and a sorted view would pair rows
// with the wrong jobs.
foreach(DataGridViewColumn c in grid.Columns)c.SortMode=DataGridViewColumnSortMode.NotSortable;grid.SelectionChanged+=(s,e)=>ShowDetail();p.Controls.Add(grid,0,4);

  var commands=Row();
  pause.Text=engine.State.Paused?"Reia coada":"Pauză coadă";pause.AutoSize=true;
  pause.Click+=(s,e)=>Guard(()=>{engine.State.Paused=!engine.State.Paused;engine.Save();pause.Text=engine.State.Paused?"Reia coada":"Pauză coadă";});commands.Controls.Add(pause);
  commands.Controls.Add(Btn("Reîncearcă",(s,e)=>Guard(()=>{var j=Selected();if(j!=null)engine.Retry(j);RefreshGrid();})));
  commands.Controls.Add(Btn("Anulează",(s,e)=>Guard(()=>{var j=Selected();if(j!=null)engine.Cancel(j);RefreshGrid();})));
  // Uses the selected job's folder, or the default folder when nothing is selected, and creates it
  // first so explorer is given a path that exists.
  commands.Controls.Add(Btn("Deschide folder",(s,e)=>Guard(()=>{var j=Selected();var dir=j!=null?j.Folder:engine.State.Folder;Directory.CreateDirectory(dir);Process.Start("explorer.exe",BaseDownloader.Quote(dir))?.Dispose();})));
  commands.Controls.Add(Btn("Ieșire",async(s,e)=>await ExitApp()));p.Controls.Add(commands,0,5);

  // The per-job quality flag flips only for jobs that are not Running or Done, and the change is
  // saved at once.
  commands.Controls.Add(Btn("Calitate link",(s,e)=>Guard(()=>{var j=Selected();if(j==null)return;if(j.Status=="Running"||j.Status=="Done"){MessageBox.Show(this,"Calitatea poate fi schimbată pentru linkurile în așteptare, anulate sau eșuate.");return;}j.Maximum=!j.Maximum;engine.Save();RefreshGrid();})));
  detail.Dock=DockStyle.Fill;detail.Multiline=true;detail.ReadOnly=true;detail.ScrollBars=ScrollBars.Vertical;p.Controls.Add(detail,0,6);
  status.Dock=DockStyle.Fill;status.AutoEllipsis=true;p.Controls.Add(status,0,7);
var header=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Margin=new Padding(0)};header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,60));header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));var logo=new PictureBox{Image=Brand.Logo(),SizeMode=PictureBoxSizeMode.Zoom,Dock=DockStyle.Fill,Margin=new Padding(0,4,8,8)};var title=new Label{Text="JalsaNia Video Downloader\nFacebook • Instagram • TikTok • YouTube | Gratuit • v1.3",Dock=DockStyle.Fill,Font=new Font("Segoe UI",12F,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft};header.Controls.Add(logo,0,0);header.Controls.Add(title,1,0);p.Controls.Add(header,0,0);

var promotion=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,BackColor=Brand.Mint,Padding=new Padding(10,8,10,8),Margin=new Padding(0,4,0,0)};
promotion.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));promotion.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,220));
promotion.Controls.Add(new Label{Text="Oferit gratuit de JalsaNia\nAi clienți și programări? Organizează-le online cu JalsaNia.",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,0);
var promotionButton=Btn("Programări pentru afacerea ta",(s,e)=>Brand.OpenWebsite(this));promotionButton.Name="JalsaNiaPromotion";promotionButton.AutoSize=false;promotionButton.Dock=DockStyle.Fill;
promotion.Controls.Add(promotionButton,1,0);p.Controls.Add(promotion,0,8);
Brand.Theme(p);grid.EnableHeadersVisualStyles=false;grid.ColumnHeadersDefaultCellStyle.BackColor=Brand.Green;grid.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;grid.DefaultCellStyle.SelectionBackColor=Brand.Mint;grid.DefaultCellStyle.SelectionForeColor=Brand.Ink;

  // This menu item reads the clipboard directly, not through readClipboard, and adds as a manual
  // entry, so errors appear in a dialog.
  var menu=new ContextMenuStrip();menu.Items.Add("Deschide",null,(s,e)=>Reveal());menu.Items.Add("Adaugă din Clipboard",null,(s,e)=>Guard(()=>{if(Clipboard.ContainsText())Add(Clipboard.GetText(),true);}));
  // Delegates to the pause button so the toggle, save and label update run in one place.
  menu.Items.Add("Pauză / Reia coada",null,(s,e)=>pause.PerformClick());menu.Items.Add("Ieșire",null,async(s,e)=>await ExitApp());
  tray=new NotifyIcon{Icon=Icon,Text="JalsaNia Video Downloader",Visible=true,ContextMenuStrip=menu};tray.MouseClick+=(s,e)=>{if(e.Button==MouseButtons.Left)Reveal();};
  parallel.ValueChanged+=(s,e)=>{if(!loading)Guard(()=>{engine.State.Parallel=(int)parallel.Value;engine.Save();});};
  maximum.CheckedChanged+=(s,e)=>{if(!loading)Guard(()=>{engine.State.Maximum=maximum.Checked;engine.Save();});};
  // Resetting clipboardSeq makes the next monitored tick read whatever is already on the
  // clipboard.
  monitor.CheckedChanged+=(s,e)=>{if(!loading)Guard(()=>{engine.State.Monitor=monitor.Checked;engine.Save();clipboardSeq=0;});};
  // Closing hides the form to the tray unless ExitApp has set exiting, or Windows shutdown or Task
  // Manager closes it. Minimizing also hides it. Clearing loading just before the first
  // RefreshGrid and timer start lets later user changes reach the handlers.
  startup.CheckedChanged+=(s,e)=>{if(!loading)Guard(()=>Startup.Set(startup.Checked));};FormClosing+=(s,e)=>{if(!exiting&&e.CloseReason!=CloseReason.WindowsShutDown&&e.CloseReason!=CloseReason.TaskManagerClosing){e.Cancel=true;Hide();tray.ShowBalloonTip(2000,"JalsaNia Video Downloader rulează în fundal","Pentru oprire, alege Ieșire din meniul de lângă ceas.",ToolTipIcon.Info);}};Resize+=(s,e)=>{if(WindowState==FormWindowState.Minimized)Hide();};Shown+=(s,e)=>{if(startHidden)Hide();if(engine.Store.Warning.Length>0)MessageBox.Show(engine.Store.Warning);};timer.Tick+=(s,e)=>OnTick();loading=false;RefreshGrid();timer.Start();
 }

 static FlowLayoutPanel Row()=>new(){Dock=DockStyle.Fill,WrapContents=false};
 static Button Btn(string text,EventHandler click){var b=new Button{Text=text,AutoSize=true,Height=29};b.Click+=click;return b;}

 /// <summary>
 /// Paused is set only in memory here, not saved, and the timer stays stopped until the application
 /// restarts.
 /// </summary>
 void Guard(Action action){
  try{action();}catch(Exception ex){timer.Stop();engine.State.Paused=true;MessageBox.Show(this,ex.Message+"\nMonitorizarea și coada au fost oprite. Repornește aplicația după remediere.","JalsaNia Video Downloader",MessageBoxButtons.OK,MessageBoxIcon.Error);}
 }
 /// <summary>
 /// Success is detected by comparing engine.Add's returned message with the exact success text.
 /// Clipboard adds (manual=false) only update the status line, so monitoring never opens dialogs.
 /// </summary>
 void Add(string text,bool manual){Guard(()=>{var r=engine.Add(text);status.Text=r;if(manual){if(r=="Link adăugat în coadă.")entry.Clear();else MessageBox.Show(this,r,"JalsaNia Video Downloader");}RefreshGrid();});}
 /// <summary>
 /// The new folder is created before it is stored and saved. Cancelling the dialog changes nothing.
 /// </summary>
 void PickFolder(object sender,EventArgs args){using(var dialog=new FolderBrowserDialog{Description="Folder pentru linkurile adăugate de acum înainte",SelectedPath=engine.State.Folder})if(dialog.ShowDialog(this)==DialogResult.OK)Guard(()=>{Directory.CreateDirectory(dialog.SelectedPath);engine.State.Folder=dialog.SelectedPath;engine.Save();folder.Text=dialog.SelectedPath;});}
 /// <summary>
 /// Skips the tick while a previous one is still running, which can happen if a message loop pumps
 /// during it, and once exiting has been set.
 /// </summary>
 void OnTick(){
  if(busy||exiting)return;busy=true;
  try{
   // clipboardSeq advances only after a successful read. If another process holds the clipboard
   // and an ExternalException is thrown, it keeps its old value, say 41 while the clipboard is at
   // 42, so the next tick retries. Text that Links.Normalize rejects is marked as handled without
   // being added.
   if(engine.State.Monitor){var seq=readSequence();if(seq!=clipboardSeq){try{var text=readClipboard();if(Links.Normalize(text)!=null)Add(text,false);clipboardSeq=seq;}catch(ExternalException){}}}
   Guard(engine.Tick);RefreshGrid();pause.Text=engine.State.Paused?"Reia coada":"Pauză coadă";
   // Example: with no active job, not paused, three Queued jobs and monitoring on, the status
   // reads "Pregătit. 3 în așteptare • Clipboard activ".
   int waiting=engine.State.Jobs.Count(j=>j.Status=="Queued");status.Text=engine.Active!=null?engine.ActiveCount+" active • "+engine.Live:(engine.State.Paused?"Coada este în pauză. ":"Pregătit. ")+waiting+" în așteptare • "+(engine.State.Monitor?"Clipboard activ":"Clipboard oprit");
  }finally{busy=false;}
 }
 /// <summary>
 /// Each grid row's Tag holds its Job, so selection maps straight back to the engine's job object.
 /// </summary>
 Job Selected()=>grid.SelectedRows.Count>0?grid.SelectedRows[0].Tag as Job:null;
 static Icon MakeIcon()
 {
  return Brand.Icon();
 }
 /// <summary>
 /// Rows are rebuilt only when the count differs from Jobs.Count, for example from 5 to 6.
 /// Otherwise existing rows are refilled in place by index. The selection is remembered by Id
 /// beforehand and restored for the matching job.
 /// </summary>
 void RefreshGrid(){
  string selected=Selected()==null?null:Selected().Id;
  if(grid.Rows.Count!=engine.State.Jobs.Count){grid.Rows.Clear();foreach(var j in engine.State.Jobs){var r=grid.Rows.Add();grid.Rows[r].Tag=j;}}
  for(int i=0;i<engine.State.Jobs.Count;i++){var j=engine.State.Jobs[i];var r=grid.Rows[i];r.Tag=j;r.Cells[0].Value=StatusName(j.Status);r.Cells[1].Value=j.Maximum?"Maximă":"≤720p";r.Cells[2].Value=j.Url;r.Cells[3].Value=j.Added;r.Cells[4].Value=j.Platform;if(j.Id==selected)r.Selected=true;}ShowDetail();
 }
 /// <summary>
 /// Unrecognized status values are shown unchanged.
 /// </summary>
 static string StatusName(string value){switch(value){case "Queued": return "În coadă";case "Running": return "Descarcă";case "Done": return "Terminat";case "Error": return "Eroare";case "Cancelled": return "Anulat";default: return value;}}
 /// <summary>
 /// The text is written only when it changed, so the per-tick refresh does not reset the caret or
 /// scroll position. With no selection, the previous text stays.
 /// </summary>
 void ShowDetail(){var j=Selected();if(j!=null){var text=j.Detail+"\r\nFolder: "+j.Folder+(j.FilePath.Length>0?"\r\nFișier: "+j.FilePath:"");if(detail.Text!=text)detail.Text=text;}}
 /// <summary>
 /// Restores the window state, because minimizing hid the form.
 /// </summary>
 void Reveal(){Show();WindowState=FormWindowState.Normal;Activate();}
 async Task ExitApp(){
  // exiting is set first so FormClosing allows the close and OnTick stops. The form is disabled
  // while engine.Stop is awaited.
  if(exiting)return;exiting=true;bool ticking=timer.Enabled;timer.Stop();Enabled=false;
  try{await engine.Stop();tray.Visible=false;tray.Dispose();Enabled=true;Close();}
  catch(Exception ex){exiting=false;Enabled=true;MessageBox.Show(ex.Message,"Nu s-a putut salva coada");if(ticking)timer.Start();}
 }
 /// <summary>
 /// Disposes the timer and tray icon, which are not added to the form's Controls.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing){timer.Dispose();tray.Dispose();}base.Dispose(disposing);}
}
