/*
 * Keeps a saved queue of video download jobs and runs up to State.Parallel of them at once. Add
 * turns a pasted link into a canonical URL through Links and rejects duplicates by identity.
 * Repeated calls to Tick start workers for queued jobs; each Execute awaits the downloader, writes
 * the outcome onto the job and saves. A rate-limit failure pauses the queue, and a failed save
 * sets FatalError, which makes the next Tick throw. Stop cancels every worker, waits for them,
 * then saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ReelTray
{
    public class QueueEngine
    {
        public readonly State State;
        public readonly Store Store;
        private readonly IDownloader downloader;
        private readonly List<Worker> workers = new List<Worker>();
        private bool stopping;
        /// <summary>
        /// Completes when every worker running at the moment of reading has finished; workers
        /// started later are not included.
        /// </summary>
        public Task ActiveTask => Task.WhenAll(workers.Select(w => w.Task).ToArray());
        /// <summary>
        /// Shows only the first worker's job, so with several parallel downloads the others are not
        /// reported here.
        /// </summary>
        public Job Active => workers.Count == 0 ? null : workers[0].Job;
        public int ActiveCount => workers.Count;
        /// <summary>
        /// Every worker writes its progress text here and any finishing worker clears it, so it
        /// shows whichever worker reported last.
        /// </summary>
        public string Live = "";
        public string FatalError = "";
        public QueueEngine(Store store, IDownloader dl)
        {
            Store = store;
            // The state is read once and written straight back before any job runs.
            State = store.Read();
            downloader = dl;
            Store.Save(State);
        }
        public void Save() { Store.Save(State); }
        public string Add(string text)
        {
            string url = Links.Normalize(text);
            if (url == null) return "Link nerecunoscut. Copiază un video Facebook, Instagram, TikTok sau YouTube.";
            // Compares identities, not raw text, so a youtu.be link and a watch link with the same
            // id count as one; jobs in any status, finished ones included, block re-adding.
            if (State.Jobs.Any(j => Links.Identity(j.Url) == Links.Identity(url))) return "Linkul există deja în coadă sau istoric.";
            // The job takes the current Maximum and a per-platform subfolder of the current
            // Folder, so later settings changes leave queued jobs as they were.
            State.Jobs.Add(new Job { Url = url, Platform = Links.Platform(url), Maximum = State.Maximum, Folder = Path.Combine(State.Folder, Links.Platform(url)) });
            Save();
            return "Link adăugat în coadă.";
        }
        public void Tick()
        {
            // Once a post-job save has failed, every Tick throws until FatalError is cleared.
            if (FatalError.Length > 0) throw new IOException(FatalError);
            if (stopping || State.Paused) return;
            // Fills free slots in list order; with Parallel 2 and one worker running, at most one
            // new job starts.
            while (workers.Count < State.Parallel)
            {
                Job j = State.Jobs.FirstOrDefault(x => x.Status == "Queued");
                if (j == null) break;
                // Marking the job Running before the worker starts keeps the next loop pass from
                // picking the same job.
                j.Status = "Running"; j.Detail = "Se descarcă…"; Save();
                Worker w = new Worker { Job = j };
                workers.Add(w);
                // Execute runs synchronously up to its first await and then returns; the task is
                // kept so Stop and ActiveTask can wait on it.
                w.Task = Execute(w);
            }
        }
        private async Task Execute(Worker w)
        {
            Job job = w.Job;
            DownloadResult result = null;
            Action<string> p = x => Live = x;
            try
            {
                result = await downloader.Run(job, p, w.Cts.Token);
                job.Status = result.Success ? "Done" : "Error";
                job.Detail = result.Detail;
                job.FilePath = result.FilePath;
                // Matches a standalone 429, "too many requests", or "rate", any one character,
                // then "limit". A match pauses the whole queue, so Tick starts nothing more until
                // Paused is cleared.
                if (!result.Success && Regex.IsMatch((result.Detail ?? ""), @"\b429\b|too many requests|rate.limit", RegexOptions.IgnoreCase))
                {
                    State.Paused = true;
                    job.Detail += "\r\nCoada a fost pusă în pauză din cauza limitării serverului. Reia mai târziu cu 1 descărcare simultană.";
                }
            }
            catch (OperationCanceledException) { job.Status = "Queued"; job.Detail = "Întrerupt; se va relua"; }
            catch (Exception ex) { job.Status = "Error"; job.Detail = ex.Message; }
            finally
            {
                // Removing the worker frees its slot for the next Tick, whatever the outcome.
                workers.Remove(w);
                Live = "";
                w.Cts.Dispose();
                // A failed save pauses the queue and records FatalError instead of leaving the
                // worker task faulted.
                try { Save(); }
                catch (Exception ex) { State.Paused = true; FatalError = "Nu s-a putut salva coada: " + ex.Message; }
            }
        }
        public void Retry(Job j)
        {
            if (j.Status != "Error" && j.Status != "Cancelled") return;
            // Moving the job to the end of the list puts it behind jobs that are already waiting
            // when Tick picks the next one.
            State.Jobs.Remove(j); State.Jobs.Add(j); j.Status = "Queued"; j.Detail = "Reîncercare"; Save();
        }
        public void Cancel(Job j)
        {
            // Only queued jobs change here; a running job is interrupted through Stop instead.
            if (j.Status == "Queued") { j.Status = "Cancelled"; j.Detail = "Anulat"; Save(); }
        }
        public async Task Stop()
        {
            // Set first so that Tick starts no new worker while cancellation is in progress.
            stopping = true;
            // A copy is needed because each Execute removes its own worker from the list as it
            // finishes.
            Worker[] active = workers.ToArray();
            // When the downloader throws OperationCanceledException, Execute puts the job back to
            // Queued, so it runs again later.
            foreach (Worker w in active) w.Cts.Cancel();
            await Task.WhenAll(active.Select(w => w.Task).ToArray());
            // A failed save means the program keeps running, so Tick may start jobs again.
            try { Save(); }
            catch { stopping = false; throw; }
        }
        private class Worker
        {
            public Job Job;
            public Task Task;
            /// <summary>
            /// Each worker owns its token source, and Execute disposes it when the job ends.
            /// </summary>
            public CancellationTokenSource Cts = new CancellationTokenSource();
        }
    }
    public static class Links
    {
        /// <summary>
        /// Maps a pasted link to one canonical URL per video, or to null when the scheme, host or
        /// path shape is not among the accepted forms; Platform, KnownId and Identity all depend on
        /// it.
        /// </summary>
        public static string Normalize(string text)
        {
            if (text == null || text.Length > 4096) return null;
            Uri u; if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out u)) return null;
            // Rejects schemes other than http and https, embedded credentials and explicit
            // non-default ports.
            if ((u.Scheme != "http" && u.Scheme != "https") || u.UserInfo.Length > 0 || !u.IsDefaultPort) return null;
            string h = u.Host.ToLowerInvariant(); string p = u.AbsolutePath;
            if (h == "youtube.com" || h == "www.youtube.com" || h == "m.youtube.com" || h == "music.youtube.com" || h == "youtu.be" || h == "www.youtu.be")
            {
                string vid = null; Match m;
                if (h.EndsWith("youtu.be", StringComparison.Ordinal)) { m = Regex.Match(p, "^/([A-Za-z0-9_-]{11})/?$"); if (m.Success) vid = m.Groups[1].Value; }
                else if (p.TrimEnd('/') == "/watch")
                {
                    // Collects every v parameter; the link is accepted only when there is exactly
                    // one and it is 11 valid characters, so ?v=a&v=b is rejected.
                    MatchCollection v = Regex.Matches(u.Query, @"(?:\?|&)v=([^&]*)(?=&|$)");
                    if (v.Count == 1 && Regex.IsMatch(v[0].Groups[1].Value, "^[A-Za-z0-9_-]{11}$")) vid = v[0].Groups[1].Value;
                }
                else { m = Regex.Match(p, "^/(?:shorts|embed)/([A-Za-z0-9_-]{11})/?$"); if (m.Success) vid = m.Groups[1].Value; }
                return vid == null ? null : "https://www.youtube.com/watch?v=" + vid;
            }
            if (h == "instagram.com" || h == "www.instagram.com" || h == "m.instagram.com")
            {
                Match m0 = Regex.Match(p, "^/(?:reels?|p|tv)/([A-Za-z0-9_-]{1,100})/?$");
                if (m0.Success) return "https://www.instagram.com/p/" + m0.Groups[1].Value + "/";
                // Profile-scoped paths such as /name/reel/ID/ map to the same /p/ form; share
                // paths are excluded here because the next pattern handles them.
                m0 = Regex.Match(p, @"^/(?!share/)(?:[A-Za-z0-9_.]+)/reels?/([A-Za-z0-9_-]{1,100})/?$");
                if (m0.Success) return "https://www.instagram.com/p/" + m0.Groups[1].Value + "/";
                m0 = Regex.Match(p, "^/share/(reel|p)/([A-Za-z0-9_-]{1,100})/?$");
                // Share links keep the share path and its reel or p segment instead of becoming
                // /p/ links.
                return m0.Success ? "https://www.instagram.com/share/" + m0.Groups[1].Value + "/" + m0.Groups[2].Value + "/" : null;
            }
            if (h == "tiktok.com" || h == "www.tiktok.com" || h == "m.tiktok.com")
            {
                Match m1 = Regex.Match(p, @"^/@([A-Za-z0-9_.-]{1,100})/video/(\d{1,30})/?$");
                // The username is lowercased so that case variants of one profile normalize to the
                // same URL.
                if (m1.Success) return "https://www.tiktok.com/@" + m1.Groups[1].Value.ToLowerInvariant() + "/video/" + m1.Groups[2].Value + "/";
                m1 = Regex.Match(p, "^/t/([A-Za-z0-9_]{1,100})/?$");
                return m1.Success ? "https://www.tiktok.com/t/" + m1.Groups[1].Value + "/" : null;
            }
            if (h == "vm.tiktok.com" || h == "vt.tiktok.com")
            {
                Match m1 = Regex.Match(p, "^/([A-Za-z0-9_]{1,100})/?$");
                // Short links keep their own host, so vm and vt links stay distinct.
                return m1.Success ? "https://" + h + "/" + m1.Groups[1].Value + "/" : null;
            }
            if (h != "facebook.com" && h != "www.facebook.com" && h != "m.facebook.com" && h != "web.facebook.com") return null;
            Match m2 = Regex.Match(p, @"^/reels?/(\d+)/?$", RegexOptions.IgnoreCase);
            if (m2.Success) return "https://www.facebook.com/reel/" + m2.Groups[1].Value + "/";
            m2 = Regex.Match(p, "^/share/r/([A-Za-z0-9]+)/?$", RegexOptions.IgnoreCase);
            if (m2.Success) return "https://www.facebook.com/share/r/" + m2.Groups[1].Value + "/";
            string fb = null;
            // Watch, video.php and /page/videos/ID links are all rewritten to the reel form, so
            // they get the same identity as a reel link with that id.
            if (p.TrimEnd('/') == "/watch" || p == "/video.php") { m2 = Regex.Match(u.Query, @"(?:\?|&)v=(\d+)(?:&|$)"); if (m2.Success) fb = m2.Groups[1].Value; }
            m2 = Regex.Match(p, @"^/[^/]+/videos/(\d+)/?$", RegexOptions.IgnoreCase);
            if (m2.Success) fb = m2.Groups[1].Value;
            return fb == null ? null : "https://www.facebook.com/reel/" + fb + "/";
        }
        public static string Platform(string url)
        {
            // The input is normalized again here, and an unrecognized link throws instead of
            // returning null.
            string n = Normalize(url); if (n == null) throw new ArgumentException("Link nerecunoscut");
            string h = new Uri(n).Host;
            // Any host other than the YouTube, Instagram and TikTok ones is reported as Facebook,
            // which matches the hosts Normalize can return.
            return h == "www.youtube.com" ? "YouTube" : h.EndsWith("instagram.com", StringComparison.Ordinal) ? "Instagram" : h.EndsWith("tiktok.com", StringComparison.Ordinal) ? "TikTok" : "Facebook";
        }
        public static string KnownId(string url)
        {
            string n = Normalize(url); if (n == null) return null;
            string platform = Platform(n); string path = new Uri(n).AbsolutePath;
            // A normalized YouTube query is always "?v=" followed by the id, so dropping three
            // characters leaves the id.
            if (platform == "YouTube") return new Uri(n).Query.Substring(3);
            // Only canonical forms with a fixed id match; TikTok short links and Instagram share
            // links give null, and Identity then falls back to the whole normalized URL.
            string pattern = platform == "Facebook" ? "^/reel/(\\d+)/$" : platform == "Instagram" ? "^/p/([A-Za-z0-9_-]+)/$" : @"^/@[^/]+/video/(\d+)/$";
            Match m = Regex.Match(path, pattern); return m.Success ? m.Groups[1].Value : null;
        }
        public static string Identity(string url)
        {
            string n = Normalize(url); if (n == null) return null;
            // For example, the youtu.be link above gives "youtube:abcdefghijk".
            return Platform(n).ToLowerInvariant() + ":" + (KnownId(n) ?? n);
        }
        public static string ArchiveKey(string platform, string id)
        {
            // The id must be 1 to 160 letters, digits, underscores or hyphens, and the platform
            // one of four exact names, or the method throws.
            if (!Regex.IsMatch(id ?? "", "^[A-Za-z0-9_-]{1,160}$")) throw new ArgumentException("ID video invalid");
            if (platform != "Facebook" && platform != "Instagram" && platform != "TikTok" && platform != "YouTube") throw new ArgumentException("Platformă invalidă");
            return platform.ToLowerInvariant() + ":" + id;
        }
    }
    public class FakeDownloader : IDownloader
    {
        public List<string> Order = new List<string>();
        public int Current, Peak;
        public async Task<DownloadResult> Run(Job j, Action<string> progress, CancellationToken token)
        {
            // Current and Peak record how many runs overlap, and Order records the order in which
            // runs start.
            Current++; Peak = Math.Max(Peak, Current); Order.Add(j.Url);
            try
            {
                // The delay observes the token, so Stop ends a run with a cancellation exception.
                await Task.Delay(70, token);
                // URLs containing 333 throw, and Execute records the job as Error.
                if (j.Url.Contains("333")) throw new IOException("Test: acces indisponibil");
                return new DownloadResult { Success = true, Detail = "Test OK" };
            }
            finally { Current--; }
        }
    }
}
