/*
 * Reports and requests the right to install packages. Below API 26 the right always counts as
 * granted; otherwise PackageManager decides. The request opens this app's unknown-sources settings
 * page as a new task.
 */
using Android.Content;
using Android.Provider;

namespace DralaRel.Platforms.Android.Services
{
    public static class PermissionChecker
    {
        public static bool IsInstallPermissionGranted()
        {
            Context context = global::Android.App.Application.Context;
            return global::Android.OS.Build.VERSION.SdkInt < global::Android.OS.BuildVersionCodes.O || context.PackageManager.CanRequestPackageInstalls();
        }

        public static void RequestInstallPermission()
        {
            Context context = global::Android.App.Application.Context;
            Intent intent = new Intent(Settings.ActionManageUnknownAppSources);
            intent.SetData(global::Android.Net.Uri.Parse("package:" + context.PackageName));
            intent.SetFlags(ActivityFlags.NewTask);
            context.StartActivity(intent);
        }
    }

}
