/*
 * Starts installing an APK file that is already on disk. It exposes the file through the app's
 * FileProvider. If the app may not yet install packages, it opens the unknown-sources settings
 * screen first. It then launches the system installer with a read grant, and any failure is
 * written to the console and rethrown.
 */
using Android.Content;
using Android.Provider;
using AndroidX.Core.Content;
using Environment = Android.OS.Environment;
using Uri = Android.Net.Uri;

namespace DralaRel.Platforms.Android
{
    public static class ApkInstaller
    {
        public static void Install(string apkFilePath)
        {
            try
            {
                Context context = global::Android.App.Application.Context;
                Java.IO.File jfile = new Java.IO.File(apkFilePath);
                jfile.SetReadable(true);

                if (!jfile.Exists())
                {
                    throw new Exception("APK file not found at: " + apkFilePath);
                }

                // Create URI through the file provider
                Uri apkUri = FileProvider.GetUriForFile(context,
                    context.PackageName + ".fileprovider",
                    jfile);

                // Check if device is running Android O or later, and if permission is required
                if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.O && !context.PackageManager.CanRequestPackageInstalls())
                {
                    // Request permission if not granted
                    Intent permissionIntent = new Intent(Settings.ActionManageUnknownAppSources);
                    permissionIntent.SetData(Uri.Parse("package:" + context.PackageName));
                    permissionIntent.SetFlags(ActivityFlags.NewTask);
                    // The settings screen opens without waiting for the user's choice, and the
                    // installer intent below starts right after it.
                    context.StartActivity(permissionIntent);
                }

                // Create install intent
                Intent installIntent = new Intent(Intent.ActionView);
                installIntent.SetDataAndType(apkUri, "application/vnd.android.package-archive");
                // NewTask is needed because the intent starts from the application context, not an
                // activity. The read grant lets the installer open the content URI.
                installIntent.AddFlags(ActivityFlags.NewTask | ActivityFlags.GrantReadUriPermission);

                // Start installation
                context.StartActivity(installIntent);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error installing APK: " + e.Message);
                // Rethrown so the caller still sees the failure after it is logged.
                throw;
            }
        }
    }
}
