using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ReelTray
{
    public class BaseDownloader
    {
        // A side of at most 720 pixels, matched as text in yt-dlp's "WxH" resolution field.
        private const string Side = "(\\d{1,2}|[1-6]\\d\\d|7[01]\\d|720)";
        private readonly string tools;
        public BaseDownloader(string toolsDir, string stateRoot)
        {
            tools = toolsDir;
        }
        /// <summary>
        /// Quotes one argument by the Windows command-line rule: backslashes before a quote, inner
        /// or closing, are doubled and the quote becomes \".
        /// </summary>
        public static string Quote(string arg)
        {
            StringBuilder b = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\') { slashes++; continue; }
                b.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            return b.Append('\\', slashes * 2).Append('"').ToString();
        }
        /// <summary>
        /// Without maximum quality the smaller side must be at most 720, so portrait videos count
        /// too; when no such format exists the best one is taken and the 720p check rejects it.
        /// </summary>
        public static string Format(bool maximum)
        {
            if (maximum) return "bv*+ba/b";
            string cap = "[resolution~='^" + Side + "x\\d+$|^\\d+x" + Side + "$']";
            return "bv*" + cap + "+ba/b" + cap + "/bv*+ba/b";
        }
        public string[] Arguments(Job j)
        {
            return new[] { "--ignore-config", "--no-plugin-dirs", "--no-playlist", "--js-runtimes", "deno:" + Path.Combine(tools, "deno.exe"), "-f", Format(j.Maximum), "-P", j.Folder, "-o", "%(title).80B [%(id)s].%(ext)s", "--newline", "--progress", "--print", "after_move:REELFILE:%(filepath)s", "--", j.Url };
        }
        public async Task<DownloadResult> Run(Job j, Action<string> progress, CancellationToken token)
        {
            Directory.CreateDirectory(j.Folder);
            string exe = Path.Combine(tools, "yt-dlp.exe");
            if (!File.Exists(exe)) throw new FileNotFoundException("Lipsește programul de descărcare: " + exe, exe);
            DownloadResult r = await YtDownloader.ProcessRun(exe, Arguments(j), progress, token);
            Match m = Regex.Match(r.Detail, @"(?m)^REELFILE:(.+?)\r?$");
            if (m.Success) r.FilePath = m.Groups[1].Value;
            return r;
        }
    }
}
