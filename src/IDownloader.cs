/*
 * Contract for running a job asynchronously with progress text and cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ReelTray
{
    public interface IDownloader
    {
        Task<DownloadResult> Run(Job j, Action<string> progress, CancellationToken token);
    }
}
