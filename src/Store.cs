using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;

namespace ReelTray
{
    public class Job
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string Url;
        public string Platform;
        public string Folder;
        public bool Maximum;
        public string Status = "Queued";
        public string Detail = "";
        public string FilePath = "";
        public DateTime Added = DateTime.Now;
    }
    public class State
    {
        public List<Job> Jobs = new List<Job>();
        public string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "JalsaNia Video Downloader");
        public bool Maximum = true;
        public bool Monitor = true;
        public int Parallel = 2;
        public bool Paused;
    }
    public class DownloadResult
    {
        public bool Success;
        public string Detail = "";
        public string FilePath = "";
    }
    public class Store
    {
        public readonly string Root;
        public readonly string PathName;
        public string Warning = "";
        private readonly DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(State));
        public Store(string root)
        {
            Directory.CreateDirectory(root);
            Root = root;
            PathName = Path.Combine(root, "state.json");
        }
        private string Backup => PathName + ".bak";
        /// <summary>
        /// The state goes to a temp file first and then replaces the state file, so a crash never
        /// leaves a half-written file; the previous file becomes the backup.
        /// </summary>
        public void Save(State state)
        {
            string tmp = PathName + ".tmp";
            using (FileStream f = new FileStream(tmp, FileMode.Create, FileAccess.Write)) { serializer.WriteObject(f, state); f.Flush(true); }
            if (File.Exists(PathName)) File.Replace(tmp, PathName, Backup);
            else File.Move(tmp, PathName);
        }
        public State Read()
        {
            if (!File.Exists(PathName)) return new State();
            try { return Load(PathName); }
            catch (Exception ex)
            {
                // An empty state is never returned for a damaged file, since the next save would
                // write over the whole history.
                if (!File.Exists(Backup)) throw new IOException("Fișierul cozii este deteriorat și nu are copie de rezervă: " + PathName + "\n" + ex.Message);
                string damaged = PathName + ".damaged-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                File.Move(PathName, damaged);
                State state = Load(Backup);
                Warning = "Fișierul cozii era deteriorat și a fost refăcut din copia de rezervă. Fișierul deteriorat a fost păstrat: " + damaged;
                return state;
            }
        }
        private State Load(string file)
        {
            State state;
            using (FileStream f = File.OpenRead(file)) state = (State)serializer.ReadObject(f);
            foreach (Job j in state.Jobs)
            {
                // A job still Running was cut off by a crash, so it is queued again; files written
                // before platforms existed get the platform from the link.
                if (j.Status == "Running") j.Status = "Queued";
                if (j.Platform == null) j.Platform = Links.Platform(j.Url);
            }
            return state;
        }
    }
}
