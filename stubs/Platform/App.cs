// Stand-in for Android's application and activity classes (Android.App, AndroidX.AppCompat, AndroidX's FileProvider)
// and for MAUI's Android layer (MauiApplication, MauiAppCompatActivity, the Android lifecycle builder).
using System.Xml.Linq;
using Android.Content;
using Android.OS;
using Microsoft.Maui.LifecycleEvents;
using StandIn;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
        public string DataPathPrefix { get; set; }
        public bool AutoVerify { get; set; }
    }

    public class Application : Context
    {
        protected Application() => Context = this;

        public static Context Context { get; private set; }

        public virtual void OnCreate() { }
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; }
        public Android.Views.Window Window { get; } = new();

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnPause() { }
        protected virtual void OnResume() { }
        public virtual void OnBackPressed() => FinishAffinity();

        /// <summary>
        /// Only prints; no activity is paused or destroyed, where Android finishes this activity
        /// and those below it in the task with the same affinity.
        /// </summary>
        public void FinishAffinity() => Phone.Show("activity: finished");

        // The system's calls into the activity, as Android's ActivityThread makes them.
        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);
        public void PerformNewIntent(Intent intent) => OnNewIntent(intent);
        public void PerformPause() => OnPause();
        public void PerformResume() => OnResume();
    }

    public class KeyguardManager : Java.Lang.Object
    {
        public bool IsDeviceSecure => Phone.Settings.Secured;
    }

    public enum NotificationImportance { None = 0 }

    public enum NotificationVisibility { Secret = -1 }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) => (Id, Name) = (id, name);

        public string Id { get; }
        public string Name { get; }
        public NotificationVisibility LockscreenVisibility { get; set; }
    }

    public class NotificationManager : Java.Lang.Object
    {
        public void CreateNotificationChannel(NotificationChannel channel) => Phone.Show($"notification channel: {channel.Id}");
    }

    public class AlertDialog : Java.Lang.Object
    {
        private readonly Builder _builder;

        private AlertDialog(Builder builder) => _builder = builder;

        public Android.Views.Window Window { get; } = new();

        /// <summary>
        /// Gives a fresh button tied to nothing, so styling it changes nothing shown; Android
        /// returns the dialog's own button.
        /// </summary>
        public Android.Widget.Button GetButton(int which) => new();

        public void Show()
        {
            // Button texts become dictionary keys, so two buttons with the same text throw
            // ArgumentException here, which Android allows.
            var buttons = _builder.Buttons.ToDictionary(b => b.Text, b => (Action)(() => b.Click(this, new DialogClickEventArgs(b.Which))));
            Phone.ShowDialog("dialog", _builder.Title?.ToString(), _builder.Message?.ToString(), buttons);
        }

        public class Builder
        {
            internal Java.Lang.ICharSequence Title, Message;
            internal readonly List<(string Text, int Which, EventHandler<DialogClickEventArgs> Click)> Buttons = new();

            public Builder(Context context) { }

            public Builder SetTitle(Java.Lang.ICharSequence title) { Title = title; return this; }
            public Builder SetMessage(Java.Lang.ICharSequence message) { Message = message; return this; }
            /// <summary>
            /// The cancelable flag and the icon are ignored here.
            /// </summary>
            public Builder SetCancelable(bool cancelable) => this;
            public Builder SetIcon(Android.Graphics.Drawables.Drawable icon) => this;

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> click)
            {
                Buttons.Add((text, (int)DialogButtonType.Positive, click));
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> click)
            {
                Buttons.Add((text, (int)DialogButtonType.Negative, click));
                return this;
            }

            public AlertDialog Create() => new(this);
        }
    }
}

namespace AndroidX.AppCompat.App
{
    public class ActionBar : Java.Lang.Object
    {
        public string Title { get; set; }

        public void Hide() { }
    }

    public class AppCompatActivity : Android.App.Activity
    {
        public ActionBar SupportActionBar { get; } = new();
    }
}

namespace AndroidX.Core.Content
{
    /// <summary>Content URIs for the app's files, from the provider and paths declared in the app's manifest.</summary>
    public static class FileProvider
    {
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Platforms/Android/AndroidManifest.xml"));
            var provider = manifest.Descendants("provider").FirstOrDefault(p =>
                (string)p.Attribute(android + "authorities") == authority ||
                ((string)p.Attribute(android + "authorities"))?.Replace("${applicationId}", context.PackageName) == authority)
                ?? throw new Java.Lang.IllegalArgumentException($"Couldn't find meta-data for provider with authority {authority}");
            var resource = ((string)provider.Element("meta-data")!.Attribute(android + "resource"))!.Replace("@xml/", "");
            var paths = XDocument.Load(Path.Combine(AppContext.BaseDirectory, $"Platforms/Android/Resources/xml/{resource}.xml"));
            foreach (var entry in paths.Root!.Elements())
            {
                // Only cache-path and files-path roots are mapped; external and root path entries
                // are skipped here, though AndroidX's FileProvider maps them.
                var root = entry.Name.LocalName switch
                {
                    "cache-path" => Microsoft.Maui.Storage.FileSystem.CacheDirectory,
                    "files-path" => Microsoft.Maui.Storage.FileSystem.AppDataDirectory,
                    _ => null
                };
                if (root == null)
                {
                    continue;
                }
                var folder = Path.GetFullPath(Path.Combine(root, (string)entry.Attribute("path") ?? "."));
                var relative = Path.GetRelativePath(folder, file.AbsolutePath);
                // The first root in file order that contains the file wins and the path is not
                // URI-encoded, where AndroidX picks the most specific root and encodes the path.
                if (!relative.StartsWith(".."))
                {
                    return Android.Net.Uri.Parse($"content://{authority}/{(string)entry.Attribute("name")}/{relative}");
                }
            }
            throw new Java.Lang.IllegalArgumentException($"Failed to find configured root that contains {file.AbsolutePath}");
        }
    }
}

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application
    {
        protected MauiApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership) { }

        public static MauiApplication Current { get; private set; }
        public IServiceProvider Services { get; private set; }
        public IApplication Application { get; private set; }

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            Current = this;
            StandIn.Essentials.Install(GetType().Assembly);
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
            StandIn.Maui.Renderer.AttachApplication(Application, Services);
            base.OnCreate();
        }
    }

    public class MauiAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        /// <summary>
        /// Only the OnCreate lifecycle event is raised here; MAUI's activity also raises resume,
        /// pause, new-intent and other Android lifecycle events to ILifecycleEventService handlers.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // As on Android, the activity-created callbacks run inside base.OnCreate, before the window is made.
            var services = MauiApplication.Current.Services;
            services.GetRequiredService<ILifecycleEventService>()
                .InvokeEvents<AndroidLifecycle.OnCreate>(nameof(AndroidLifecycle.OnCreate), del => del(this, savedInstanceState));
            StandIn.Maui.Renderer.CreateWindow(MauiApplication.Current.Application);
        }
    }
}

namespace Microsoft.Maui.LifecycleEvents
{
    public static class AndroidLifecycle
    {
        public delegate void OnCreate(Android.App.Activity activity, Bundle savedInstanceState);
    }

    public interface IAndroidLifecycleBuilder : ILifecycleBuilder { }

    public static class AndroidLifecycleExtensions
    {
        public static ILifecycleBuilder AddAndroid(this ILifecycleBuilder builder, Action<IAndroidLifecycleBuilder> configure)
        {
            configure(new AndroidLifecycleBuilder(builder));
            return builder;
        }

        public static IAndroidLifecycleBuilder OnCreate(this IAndroidLifecycleBuilder builder, AndroidLifecycle.OnCreate del)
        {
            builder.AddEvent(nameof(AndroidLifecycle.OnCreate), del);
            return builder;
        }

        private class AndroidLifecycleBuilder(ILifecycleBuilder builder) : IAndroidLifecycleBuilder
        {
            public void AddEvent<TDelegate>(string eventName, TDelegate action) where TDelegate : Delegate => builder.AddEvent(eventName, action);
        }
    }
}
