// Stand-in for the Android, Java and AndroidX APIs the app calls (Mono.Android's bindings): only the members
// the app uses, answering from the stand-in phone's settings and printing what Android would show.
using StandIn;

namespace Java.Lang
{
    public class Object { }

    public interface ICharSequence { }

    public class Throwable : System.Exception
    {
        public Throwable(string message, System.Exception inner = null) : base(message, inner) { }

        public static Throwable FromException(System.Exception e) => e as Throwable ?? new Throwable(e.Message, e);
    }

    public class Exception : Throwable
    {
        public Exception(string message) : base(message) { }
    }

    public class IllegalArgumentException : Exception
    {
        public IllegalArgumentException(string message) : base(message) { }
    }

    public static class JavaSystem
    {
        public static long CurrentTimeMillis() => System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) => AbsolutePath = System.IO.Path.GetFullPath(path);

        public string AbsolutePath { get; }

        public bool Exists() => System.IO.File.Exists(AbsolutePath) || System.IO.Directory.Exists(AbsolutePath);

        /// <summary>
        /// Only reports whether the path exists and changes no permission, where Java's setReadable
        /// changes the read permission and returns whether that succeeded.
        /// </summary>
        public bool SetReadable(bool readable) => Exists();
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
        }
    }

    public static class Resource
    {
        public static class Drawable
        {
            public const int IcDialogAlert = 17301543;
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1 }

    public class RaiseThrowableEventArgs : System.EventArgs
    {
        public System.Exception Exception { get; init; }
    }

    public static class AndroidEnvironment
    {
        /// <summary>
        /// Nothing in this class raises the event, so its handlers never run here; Mono.Android
        /// raises it for unhandled exceptions about to pass into Java.
        /// </summary>
        public static event System.EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }

    public enum BuildVersionCodes { M = 23, O = 26, R = 30 }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)Phone.Settings.SdkInt;
        }
    }

    public static class Environment
    {
        public const string DirectoryPictures = "Pictures";

        public static Java.IO.File GetExternalStoragePublicDirectory(string type) =>
            new(System.IO.Path.Combine(Phone.DataFolder, "sdcard", type));
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        private readonly string _text;

        private Uri(string text) => _text = text;

        public static Uri Parse(string text) => new(text);

        public static Uri FromFile(Java.IO.File file) => new("file://" + file.AbsolutePath);

        public string GetQueryParameter(string key)
        {
            var query = _text.Contains('?') ? _text[(_text.IndexOf('?') + 1)..].Split('#')[0] : "";
            return query.Split('&').Select(p => p.Split('=', 2)).Where(p => System.Uri.UnescapeDataString(p[0]) == key)
                .Select(p => p.Length > 1 ? System.Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "").FirstOrDefault();
        }

        public override string ToString() => _text;
    }

    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsConnected => Phone.Settings.Online;
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        public NetworkInfo ActiveNetworkInfo => Phone.Settings.Online ? new NetworkInfo() : null;
    }
}

namespace Android.Media
{
    /// <summary>The media scanner, which picks up the files announced by ActionMediaScannerScanFile broadcasts.</summary>
    public static class MediaScanner { }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionManageUnknownAppSources = "android.settings.MANAGE_UNKNOWN_APP_SOURCES";

        public static class Secure
        {
            public const string AndroidId = "android_id";

            /// <summary>
            /// Any name other than android_id gives null here, where Android returns that secure
            /// setting's value.
            /// </summary>
            public static string GetString(Android.Content.ContentResolver resolver, string name) =>
                name == AndroidId ? Phone.Settings.AndroidId : null;
        }
    }
}

namespace Android.Content
{
    public class ContentResolver : Java.Lang.Object { }

    [System.Flags]
    public enum ActivityFlags { GrantReadUriPermission = 1, NewTask = 0x10000000 }

    public enum DialogButtonType { Positive = -1, Negative = -2 }

    public class DialogClickEventArgs : System.EventArgs
    {
        public DialogClickEventArgs(int which) => Which = which;

        public int Which { get; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string ActionMediaScannerScanFile = "android.intent.action.MEDIA_SCANNER_SCAN_FILE";

        public Intent(string action, Android.Net.Uri data = null)
        {
            Action = action;
            Data = data;
        }

        public string Action { get; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }

        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            return this;
        }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Type = type;
            return SetData(data);
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags) => SetFlags(Flags | flags);

        public override string ToString() => $"action={Action} data={Data} type={Type}";
    }

    public abstract class Context : Java.Lang.Object
    {
        public const string KeyguardService = "keyguard";
        public const string ConnectivityService = "connectivity";
        public const string NotificationService = "notification";

        public string PackageName => Microsoft.Maui.ApplicationModel.AppInfo.PackageName;
        public Android.Content.PM.PackageManager PackageManager { get; } = new();
        public ContentResolver ContentResolver { get; } = new();

        /// <summary>
        /// Unknown names give null, as on Android, but this stub knows only three services, where
        /// Android has many more.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name) => name switch
        {
            KeyguardService => new Android.App.KeyguardManager(),
            ConnectivityService => new Android.Net.ConnectivityManager(),
            NotificationService => new Android.App.NotificationManager(),
            _ => null
        };

        /// <summary>
        /// Only prints the intent, where Android starts the matching activity or throws
        /// ActivityNotFoundException when none matches.
        /// </summary>
        public void StartActivity(Intent intent) => Phone.Show($"activity: {intent}");

        /// <summary>
        /// No receiver gets the broadcast here, so a media-scan broadcast scans nothing.
        /// </summary>
        public void SendBroadcast(Intent intent) => Phone.Show($"broadcast: {intent}");
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Multiple = 0, SingleTop = 1 }

    [System.Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800, Density = 0x1000 }

    public enum Permission { Denied = -1, Granted = 0 }

    public class PackageManager : Java.Lang.Object
    {
        public bool CanRequestPackageInstalls() => Phone.Settings.UnknownSourcesAllowed;
    }
}

namespace Android.Graphics
{
    public readonly struct Color
    {
        private readonly uint _argb;

        private Color(uint argb) => _argb = argb;

        public static Color White => new(0xFFFFFFFF);
        public static Color Red => new(0xFFFF0000);

        /// <summary>
        /// Takes hex only and throws FormatException on bad input, where Android also accepts color
        /// names such as red and throws IllegalArgumentException; alpha FF is added only for "#"
        /// plus six digits.
        /// </summary>
        public static Color ParseColor(string text) =>
            new(uint.Parse(text.TrimStart('#'), System.Globalization.NumberStyles.HexNumber) | (text.Length == 7 ? 0xFF000000 : 0));

        public override string ToString() => (_argb >> 24) == 0xFF ? $"#{_argb & 0xFFFFFF:x6}" : $"#{_argb:x8}";
    }

    public static class PorterDuff
    {
        public sealed class Mode
        {
            public static readonly Mode SrcIn = new();
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public Color? ColorFilter { get; private set; }

        public void SetColorFilter(Color color, PorterDuff.Mode mode) => ColorFilter = color;
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) => Color = color;

        public Color Color { get; }
    }
}

namespace Android.Text
{
    public enum SpanTypes { ExclusiveExclusive = 33 }

    public class SpannableString : Java.Lang.Object, Java.Lang.ICharSequence
    {
        private readonly string _text;

        public SpannableString(string text) => _text = text;

        public int Length() => _text.Length;

        /// <summary>
        /// Spans are dropped, so the string keeps its text but no styling.
        /// </summary>
        public void SetSpan(object what, int start, int end, SpanTypes flags) { }

        public override string ToString() => _text;
    }
}

namespace Android.Text.Style
{
    public class ForegroundColorSpan : Java.Lang.Object
    {
        public ForegroundColorSpan(Android.Graphics.Color color) => ForegroundColor = color;

        public Android.Graphics.Color ForegroundColor { get; }
    }
}

namespace Android.Views
{
    public enum SoftInput { AdjustResize = 16 }

    public class View : Java.Lang.Object
    {
        public void SetBackgroundColor(Android.Graphics.Color color) => Phone.Show($"window: background {color}");
    }

    public class Window : Java.Lang.Object
    {
        public View DecorView { get; } = new();

        /// <summary>
        /// Ignored here; Android changes how the window makes room for the keyboard.
        /// </summary>
        public void SetSoftInputMode(SoftInput mode) { }

        public void SetStatusBarColor(Android.Graphics.Color color) => Phone.Show($"window: status bar {color}");

        public void SetNavigationBarColor(Android.Graphics.Color color) => Phone.Show($"window: navigation bar {color}");

        public void SetBackgroundDrawable(Android.Graphics.Drawables.Drawable drawable) { }
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast : Java.Lang.Object
    {
        private readonly string _text;

        private Toast(string text) => _text = text;

        public static Toast MakeText(Android.Content.Context context, string text, ToastLength duration) => new(text);

        public void Show() => Phone.Show($"toast: {_text}");
    }

    public class Button : Android.Views.View
    {
        public void SetTextColor(Android.Graphics.Color color) { }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        /// <summary>
        /// Ignores the id and gives a blank drawable, where Android loads that resource and throws
        /// Resources.NotFoundException for an unknown id.
        /// </summary>
        public static Android.Graphics.Drawables.Drawable GetDrawable(Android.Content.Context context, int id) => new();

        public static Android.Content.PM.Permission CheckSelfPermission(Android.Content.Context context, string permission) =>
            Phone.Settings.GrantedPermissions.Contains(permission) ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied;
    }
}

namespace AndroidX.Core.Content.Resources
{
    public static class ResourcesCompat { }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        /// <summary>
        /// Only prints; no prompt is answered and OnRequestPermissionsResult is not called, so
        /// granted permissions stay as the phone's settings list them.
        /// </summary>
        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode) =>
            Phone.Show($"permission request: {string.Join(", ", permissions)}");
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    /// <summary>The resource ids the Android build generates from the app's resources; the app's code names none.</summary>
    public class ResourceConstant { }
}
