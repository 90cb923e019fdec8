/*
 * Provides blocking wrappers over HttpClient. DownloadFile makes up to MaxRetries attempts, and
 * each attempt runs DownloadOnce into a ".partial" sibling file that is moved onto the target only
 * after the stream ends. A single static cancellation source is shared by every call: once
 * RequestCancel trips it, each later download throws immediately until ResetCancel installs a new
 * one. DownloadString has a whole-request timeout, while file downloads rely only on a per-read
 * stall limit.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace melritec
{
    /// <summary>
    /// Small HTTP helper. Adds User-Agent, timeouts, retries with exponential
    /// backoff, partial-then-rename, progress callbacks, and a user-cancel token.
    /// </summary>
    public static class HttpClientEx
    {
        /// <summary>
        /// This counts total attempts, so 3 means one first try plus two retries.
        /// </summary>
        private const int MaxRetries = 3;
        private const int StallSeconds = 30;     // abort if no data received for this long
        private const int ManifestTimeout = 20;  // seconds
        private const int BufferSize = 64 * 1024;

        // Global cancel — the UI sets this when the user hits Cancel.
        private static CancellationTokenSource _userCancel = new CancellationTokenSource();

        /// <summary>
        /// Sets the process-wide protocol flags once, before first use, and ignores any error.
        /// </summary>
        static HttpClientEx()
        {
            try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11; } catch { }
        }

        public static void RequestCancel()
        {
            try { _userCancel.Cancel(); } catch { }
        }

        /// <summary>
        /// Code already holding the old token stays bound to the disposed source.
        /// </summary>
        public static void ResetCancel()
        {
            try { _userCancel.Dispose(); } catch { }
            _userCancel = new CancellationTokenSource();
        }

        /// <summary>
        /// Blocks the calling thread and does not observe the user cancel token.
        /// </summary>
        public static string DownloadString(string url)
        {
            using (var h = NewClient(TimeSpan.FromSeconds(ManifestTimeout)))
                return h.GetStringAsync(url).GetAwaiter().GetResult();
        }

        public static void DownloadFile(string url, string outPath, Action<long, long> progress = null)
        {
            DownloadFile(url, outPath, progress, log: null);
        }

        /// <param name="log">optional status sink for retry messages</param>
        public static void DownloadFile(string url, string outPath, Action<long, long> progress, Action<string> log)
        {
            log = log ?? (_ => { });
            // GetDirectoryName returns null for a root path, so the current directory is used
            // instead.
            Directory.CreateDirectory(Path.GetDirectoryName(outPath) ?? ".");
            var partial = outPath + ".partial";
            Exception lastEx = null;

            for (int attempt = 1; attempt <= MaxRetries; attempt++)
            {
                if (_userCancel.IsCancellationRequested)
                    throw new OperationCanceledException("Cancelled by user.");
                try
                {
                    if (attempt > 1) log("Retry " + attempt + "/" + MaxRetries + " in progress...");
                    DownloadOnce(url, partial, progress);

                    // Replace existing target: delete it, then move
                    if (File.Exists(outPath)) File.Delete(outPath);
                    // File.Move fails if the destination exists, hence the delete first.
                    File.Move(partial, outPath);
                    return;
                }
                catch (OperationCanceledException) when (_userCancel.IsCancellationRequested)
                {
                    // This branch is reached only when the shared flag is set. Other
                    // cancellations, such as a stall, go to the retry branch below.
                    SafeDelete(partial);
                    throw new OperationCanceledException("Cancelled by user.");
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    log("Download attempt " + attempt + " failed: " + ex.Message);
                    SafeDelete(partial);
                    // No backoff follows the final attempt.
                    if (attempt >= MaxRetries) break;
                    // exponential backoff: 2s, 4s
                    int wait = (int)Math.Pow(2, attempt);
                    log("Waiting " + wait + "s before retry...");
                    // WaitOne returns true as soon as the token is cancelled, which ends the
                    // backoff early.
                    if (_userCancel.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(wait)))
                        throw new OperationCanceledException("Cancelled by user.");
                }
            }
            // The last failure is kept as the inner exception.
            throw new IOException("Download failed after " + MaxRetries + " attempts: " + (lastEx == null ? "unknown error" : lastEx.Message), lastEx);
        }

        private static HttpClient NewClient(TimeSpan timeout)
        {
            var h = new HttpClient { Timeout = timeout };
            h.DefaultRequestHeaders.UserAgent.ParseAdd("ObvirexLauncher/1.0");
            return h;
        }

        private static void DownloadOnce(string url, string partialPath, Action<long, long> progress)
        {
            // No overall timeout is set, so a long download of a large file is not cut off; stalls
            // are caught per read instead.
            using (var h = NewClient(Timeout.InfiniteTimeSpan))
            using (var resp = h.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, _userCancel.Token).GetAwaiter().GetResult())
            {
                resp.EnsureSuccessStatusCode();

                // When the server sends no Content-Length, total is 0 and callbacks receive 0 as
                // the total.
                long total = resp.Content.Headers.ContentLength ?? 0;
                using (var s = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (var fs = File.Create(partialPath))
                {
                    var buffer = new byte[BufferSize];
                    long downloaded = 0;
                    DateTime lastProgress = DateTime.UtcNow;
                    while (true)
                    {
                        if (_userCancel.IsCancellationRequested) throw new OperationCanceledException();

                        // Per-read stall timeout via cancellation.
                        using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(_userCancel.Token))
                        {
                            // The linked source fires after StallSeconds for this single read, or
                            // at once when the user cancels.
                            readCts.CancelAfter(TimeSpan.FromSeconds(StallSeconds));
                            int read;
                            try
                            {
                                read = s.ReadAsync(buffer, 0, buffer.Length, readCts.Token).GetAwaiter().GetResult();
                            }
                            catch (OperationCanceledException) when (_userCancel.IsCancellationRequested)
                            {
                                throw; // user cancel
                            }
                            catch (OperationCanceledException)
                            {
                                throw new TimeoutException("Download stalled: no data received for " + StallSeconds + " seconds.");
                            }

                            // A zero-byte read marks the end of the stream.
                            if (read <= 0) break;
                            fs.Write(buffer, 0, read);
                            downloaded += read;

                            // Throttle progress updates: ~10/sec is plenty for a UI bar.
                            var now = DateTime.UtcNow;
                            // The equality check forces a final callback when the length is known.
                            // With total 0, a last chunk arriving under 100 ms after the previous
                            // update is not reported.
                            if ((now - lastProgress).TotalMilliseconds >= 100 || downloaded == total)
                            {
                                if (progress != null) progress(downloaded, total);
                                lastProgress = now;
                            }
                        }
                    }
                }
            }
        }

        private static void SafeDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }
}
