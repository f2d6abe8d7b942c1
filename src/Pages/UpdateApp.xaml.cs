/*
 * Downloads an APK from the URL given to the constructor and passes the saved file to
 * ApkInstaller. OnUpdate replaces the prompt with a progress bar, then streams the response into a
 * file in the cache directory in 64 KB chunks and posts progress to the UI thread as it goes. The
 * file is closed by its using block before Install receives the path. A missing URL, a non-success
 * status and any exception all end with the same alert, after which the app quits.
 */
using DralaRel.Models.Response;
using DralaRel.Platforms.Android;
using System.Net.Http.Json;
namespace DralaRel.Pages;

public partial class UpdateApp : ContentPage
{
	private readonly string latestApk;

    /// <summary>
    /// The url is stored without any check; it is validated only when OnUpdate runs.
    /// </summary>
    public UpdateApp(string url)
	{
        InitializeComponent();
		latestApk = url;
    }

    async void OnUpdate(object? sender, EventArgs e)
    {

        if (!string.IsNullOrEmpty(latestApk))
        {
            try
            {

                // Update labels and UI
                UpdateLabelHeader.Text = "Downloading update...";
                UpdateLabelDescription.IsVisible = false;
                DownloadProgressBar.IsVisible = true;
                UpdateButton.IsVisible = false;
                ProgressText.IsVisible = true;
                ProgressText.Text = "0%";

                using var httpClient = new HttpClient();
                // ResponseHeadersRead makes the call return as soon as the headers arrive, so the
                // body can be streamed in chunks and measured instead of being buffered whole in
                // memory.
                using var response = await httpClient.GetAsync(latestApk, HttpCompletionOption.ResponseHeadersRead);

                // No ConfigureAwait(false) has been used yet at this point, so execution is still
                // on the UI thread and the alert can be shown directly.
                if (!response.IsSuccessStatusCode)
                {
                    await DisplayAlert("Update Failed", "Something went wrong. Please check your internet connection or try again later.", "Exit");
                    Microsoft.Maui.Controls.Application.Current!.Quit();
                    return;
                }

                // Because the name is fixed, each download overwrites the previous file:
                // FileMode.Create truncates an existing one.
                var fileName = "Obvilio.apk";

                var filePath = System.IO.Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, fileName);

                // A missing Content-Length gives -1. In that case the progress block is skipped
                // and the bar stays at 0% while the file still downloads.
                var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                var receivedBytes = 0L;

                using (var fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 65536, true))
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    var buffer = new byte[65536];
                    int bytesRead;

                    long lastReported = 0;
                    DateTime lastUpdate = DateTime.UtcNow;

                    // Awaits from here on use ConfigureAwait(false), so the loop runs off the UI
                    // thread and every UI change must be marshalled back to it.
                    while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead)).ConfigureAwait(false);
                        receivedBytes += bytesRead;

                        if (totalBytes > 0)
                        {
                            // Example: with totalBytes 50,000,000, after 500,000 received bytes
                            // this is 0.01, which shows as "1%". The threshold below uses integer
                            // division, 50,000,000 / 100 = 500,000, so an update fires after more
                            // than 500,000 new bytes or after more than 100 ms, whichever comes
                            // first.
                            var percentage = (double)receivedBytes / totalBytes;
                            // Only update UI if > 1% change or >100ms passed
                            if (receivedBytes - lastReported > totalBytes / 100 || (DateTime.UtcNow - lastUpdate).TotalMilliseconds > 100)
                            {
                                // The percentage is a fresh local in each iteration, so every
                                // queued update shows the value it had when it was posted.
                                MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    DownloadProgressBar.Progress = percentage;
                                    ProgressText.Text = $"{(percentage * 100):F0}%";
                                });

                                // Both markers reset together so that the next update is measured
                                // from this report in bytes and in time.
                                lastReported = receivedBytes;
                                lastUpdate = DateTime.UtcNow;
                            }
                        }
                    }
                }
                // Install APK
                ApkInstaller.Install(filePath);
            }catch(Exception ex)
            {
                // The download resumes off the UI thread, where no alert can be shown.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    // DisplayAlert is awaited, so Quit runs only after the user dismisses the
                    // alert.
                    await DisplayAlert("Update Failed", "Something went wrong. Please check your internet connection or try again later.", "Exit");
                    Microsoft.Maui.Controls.Application.Current!.Quit();
                });
                return;
            }
                
        }
        else
        {
            // A null or empty URL from the constructor arrives here without any network request
            // being made.
            await DisplayAlert("Update Failed", "Something went wrong. Please check your internet connection or try again later.", "Exit");
            Microsoft.Maui.Controls.Application.Current!.Quit();
            return;
        }
    }
}
