/*
 * Wraps the Android device queries that the pages use: the Android ID as a device key, a readable
 * hardware summary, lock-screen and biometric availability, network connectivity, and saving a
 * screenshot into the shared Pictures folder. Each method reads system services through
 * Application.Context on each call and the class holds no state, so new instances can be created
 * freely.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Provider;
using CommunityToolkit.Maui.Alerts;
using Java.IO;
using Microsoft.Maui.Devices;

using Environment = Android.OS.Environment;
using Microsoft.Maui.Media;
using Microsoft.Maui.ApplicationModel;
using Plugin.Fingerprint;
using File = Java.IO.File;
using Application = Android.App.Application;

namespace DralaRel.Platforms.Android.Helper.Implementation
{
    public class DeviceService
    {
        public string GetDeviceId()
        {
            // A null result throws InvalidOperationException, so callers never get a null id.
            return Settings.Secure.GetString(Application.Context.ContentResolver, Settings.Secure.AndroidId) ?? throw new InvalidOperationException("Device ID is null.");
        }

        public string GetDeviceInfo()
        {
            // Builds one comma-separated line such as "Model: X, Manufacturer: Y, ..."; the login
            // page sends it with install analytics.
            var deviceInfo = $"Model: {DeviceInfo.Model}, " +
                $"Manufacturer: {DeviceInfo.Manufacturer}, " +
                $"Name: {DeviceInfo.Name}, " +
                $"OS Version: {DeviceInfo.VersionString}, " +
                $"Platform: {DeviceInfo.Platform}, " +
                $"Idiom: {DeviceInfo.Idiom}, " +
                $"DeviceType: {DeviceInfo.DeviceType}";
            return deviceInfo;
        }
        public bool IsDeviceSecured()
        {
            var keyguardManager = (KeyguardManager)Application.Context.GetSystemService(Context.KeyguardService);

            // KeyguardManager.IsDeviceSecure exists only from API 23 (M), so older versions or a
            // missing service report false.
            if (keyguardManager != null && Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                return keyguardManager.IsDeviceSecure;
            }

            return false;
        }
        
        public async Task<bool> IsBiometricAvailableAsync()
        {
            // Says only whether biometric authentication can be used, not whether the user has
            // passed it.
            return await CrossFingerprint.Current.IsAvailableAsync();
        }
        public bool IsDeviceConnectToInternet()
        {
            var connectivityManager = (ConnectivityManager)Application.Context.GetSystemService(Context.ConnectivityService);
            // ActiveNetworkInfo is null when there is no default network, and the null-conditional
            // also covers a missing service; either case returns false.
            NetworkInfo activeNetworkInfo = connectivityManager?.ActiveNetworkInfo;

            // Check if there is an active network that is connected
            if (activeNetworkInfo != null && activeNetworkInfo.IsConnected)
            {
                return true;
            }
            return false;            
        }

        public async Task SaveScreenshotToGalleryAsync()
        {
            // When capture is unsupported, the method returns without any message.
            if (Screenshot.Default.IsCaptureSupported)
            {
                // Request storage write permission; from Android 11 the app writes its own images to
                // Pictures without it, and from Android 13 it is never granted.
                var status = Build.VERSION.SdkInt >= BuildVersionCodes.R ? PermissionStatus.Granted : await Permissions.RequestAsync<Permissions.StorageWrite>();
                // Below Android 11, a permission that is denied stops here with a toast, and
                // nothing is captured.
                if (status != PermissionStatus.Granted)
                {
                    // Show toast indicating permission is required
                    await Toast.Make("Storage permission is required to save the screenshot.", CommunityToolkit.Maui.Core.ToastDuration.Long).Show();
                    return;
                }

                var screenshot = await Screenshot.Default.CaptureAsync();
                using var stream = await screenshot.OpenReadAsync(ScreenshotFormat.Png, 100);

                // Define the folder and file name
                string folderName = "Obvilio";
                // The timestamp has one-second resolution, so two saves in the same second share a
                // name, and FileMode.Create below overwrites the first.
                string fileName = $"Obvilio_{DateTime.Now:yyyyMMdd-HHmmss}.png";

                // Get the public directory for pictures
                string picturesPath = Environment.GetExternalStoragePublicDirectory(Environment.DirectoryPictures).AbsolutePath;
                string appFolderPath = Path.Combine(picturesPath, folderName);

                // Ensure the directory exists
                Directory.CreateDirectory(appFolderPath);

                // Define the file path
                string filePath = Path.Combine(appFolderPath, fileName);

                // Save the file
                using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    await stream.CopyToAsync(fileStream);

                    // Notify the media scanner about the new file
                    var mediaScanIntent = new Intent(Intent.ActionMediaScannerScanFile);
                    mediaScanIntent.SetData(global::Android.Net.Uri.FromFile(new File(filePath)));
                    Application.Context.SendBroadcast(mediaScanIntent);

                    // Show toast "Image Saved"
                    await Toast.Make("Image Saved", CommunityToolkit.Maui.Core.ToastDuration.Long).Show();
                }
            }
        }

    }
}
