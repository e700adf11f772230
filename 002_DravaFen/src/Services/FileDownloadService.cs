/*
 * Streams an HTTP download to a file in 8 KB blocks and reports percent progress and a completed
 * or failed message through events rather than exceptions. A background watchdog samples the
 * shared byte count once a second. It cancels the shared token when no bytes arrive for about the
 * timeout's number of seconds, while the client's Timeout bounds the request. A cancellation by
 * the watchdog is reported as a timeout, and any other exception as a failure with its details.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace DravaFen.Services
{
    class FileDownloadService
    {
        public event EventHandler<string> DownloadCompleted;
        public event EventHandler<string> DownloadFailed;
        public event EventHandler<int> ProgressChanged;

        public async Task DownloadFileAsync(string url, string destinationPath, TimeSpan timeout)
        {
            // Shared by the read loop and the watchdog; cancelling it aborts the pending read or
            // write.
            var cancellationTokenSource = new System.Threading.CancellationTokenSource();
            using var client = new HttpClient { Timeout = timeout };

            try
            {
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationTokenSource.Token); /* Uses the response content as a stream, rather than downloading the whole file straight away */
                response.EnsureSuccessStatusCode();
                using var contentStream = await response.Content.ReadAsStreamAsync(cancellationTokenSource.Token);
                using var fileStream = new System.IO.FileStream(destinationPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 8192, true);

                var buffer = new byte[8192]; /* Each file is read a block at a time to the buffer according to the buffer size, */
                int bytesRead = 0;
                long totalBytesRead = 0; /* This variable is use to calculate how much of the file is downloaded, incrementing with each read from the buffer */

                /* WARNING: Does not immediately download entire file into memory as stream, cast to long and passed as variable instead to prevent repeated calls */
                long totalBytes = response.Content.Headers.ContentLength ?? -1;
                // Stall watchdog: checks resets whenever totalBytesRead has moved since the last
                // pass. With a 10 s timeout, ten passes in a row with no new bytes cancel the
                // token, after about nine to ten seconds of stall.
                _ = Task.Run(async () =>
                {
                    long previousBytes = totalBytesRead;
                    int checks = 0;
                    while (totalBytes != totalBytesRead)
                    {
                        if (previousBytes != totalBytesRead)
                        {
                            checks = 0;
                            previousBytes = totalBytesRead;
                        }
                        else
                        {
                            checks++;
                        }
                        if (checks >= timeout.TotalSeconds)
                        {
                            cancellationTokenSource.Cancel();
                            break;
                        }
                        await Task.Delay(1000);
                    }
                });
                 while (totalBytes != totalBytesRead)
                {
                    bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationTokenSource.Token);
                    // With no Content-Length the loop ends at the end of the stream; with a known
                    // length it ends when the byte count equals that length.
                    if (bytesRead == 0 && totalBytes == -1)
                    {
                        break;
                    }
                    await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationTokenSource.Token);
                    totalBytesRead += bytesRead;
                   
                    // Integer percent of a known length, so 2048 of 8192 bytes gives 25; an
                    // unknown length always reports 0.
                    int progress = totalBytes == -1 ? 0 : (int)((totalBytesRead * 100) / totalBytes);
                    OnProgressChanged(progress);
                }

                // The file is closed before success is reported, so it is complete when handlers
                // run.
                fileStream.Close();
                OnDownloadCompleted($"Download completed. File saved at: {destinationPath}");
            }
            catch (OperationCanceledException ex) when (cancellationTokenSource.Token.IsCancellationRequested)
            {
                // Only cancellations of this token reach this branch, and they are reported as a
                // timeout.
                OnDownloadFailed($"Download timed out.");
            }
            catch (Exception ex)
            {
                OnDownloadFailed($"Download failed. Error: {ex}");
            }
        }
        public Task DownloadFileAsync(string url, string destinationPath)
        {
            // Uses a 10-second timeout for both the request and the stall watchdog.
            return DownloadFileAsync(url, destinationPath, TimeSpan.FromSeconds(10));
        }

        private void OnDownloadCompleted(string message)
        {
            DownloadCompleted?.Invoke(this, message);
        }

        private void OnDownloadFailed(string message)
        {
            DownloadFailed?.Invoke(this, message);
        }

        private void OnProgressChanged(int progress)
        {
            ProgressChanged?.Invoke(this, progress);
        }
    }
}
