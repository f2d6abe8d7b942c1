// Stand-in for the Android side of MAUI Essentials: Preferences, SecureStorage, Launcher, AppInfo, DeviceInfo,
// FileSystem, Screenshot and MainThread, set through Essentials' internal setters when the app starts.
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace StandIn;

public static class Essentials
{
    public static void Install(Assembly app)
    {
        var meta = app.GetCustomAttributes<AssemblyMetadataAttribute>().ToDictionary(a => a.Key, a => a.Value);
        var store = new KeyValueFile(Path.Combine(Phone.DataFolder, "shared_prefs.json"));
        Set(typeof(Preferences), "SetDefault", new PreferencesImpl(store));
        Set(typeof(SecureStorage), "SetDefault", new SecureStorageImpl(new KeyValueFile(Path.Combine(Phone.DataFolder, "secure_storage.json"))));
        Set(typeof(Launcher), "SetDefault", new LauncherImpl());
        Set(typeof(AppInfo), "SetCurrent", new AppInfoImpl(meta["ApplicationId"], meta["ApplicationDisplayVersion"]));
        Set(typeof(DeviceInfo), "SetCurrent", new DeviceInfoImpl());
        Set(typeof(FileSystem), "SetCurrent", new FileSystemImpl());
        Set(typeof(Screenshot), "SetDefault", new ScreenshotImpl());
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { (Func<bool>)(() => Phone.Looper.IsOnThread), (Action<Action>)(a => Phone.Looper.Dispatch(a)) });
    }

    private static void Set(Type type, string setter, object implementation) =>
        type.GetMethod(setter, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new[] { implementation });
}

/// <summary>A string map kept in a JSON file in the phone's data folder.</summary>
public class KeyValueFile
{
    private readonly string _path;
    private readonly Dictionary<string, string> _values;

    public KeyValueFile(string path)
    {
        _path = path;
        _values = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new();
    }

    public string Get(string key)
    {
        lock (_values)
        {
            return _values.TryGetValue(key, out var value) ? value : null;
        }
    }

    public bool Remove(string key) => Change(v => v.Remove(key));

    public void Set(string key, string value) => Change(v => v[key] = value);

    public void Clear() => Change(v => v.Clear());

    private T Change<T>(Func<Dictionary<string, string>, T> change)
    {
        lock (_values)
        {
            var result = change(_values);
            File.WriteAllText(_path, JsonSerializer.Serialize(_values));
            return result;
        }
    }

    private void Change(Action<Dictionary<string, string>> change) => Change(v => { change(v); return true; });
}

/// <summary>
/// The sharedName argument is ignored, so all named preference sets share one file, where MAUI
/// keeps each in its own.
/// </summary>
class PreferencesImpl(KeyValueFile store) : IPreferences
{
    public bool ContainsKey(string key, string sharedName = null) => store.Get(key) != null;
    public void Remove(string key, string sharedName = null) => store.Remove(key);
    public void Clear(string sharedName = null) => store.Clear();
    public void Set<T>(string key, T value, string sharedName = null)
    {
        if (value == null) store.Remove(key);
        else store.Set(key, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
    }
    public T Get<T>(string key, T defaultValue, string sharedName = null)
    {
        var value = store.Get(key);
        return value == null ? defaultValue : (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Values are kept as plain JSON in the data folder, where MAUI on Android encrypts them with a key
/// from the Android keystore.
/// </summary>
class SecureStorageImpl(KeyValueFile store) : ISecureStorage
{
    public Task<string> GetAsync(string key) => Task.FromResult(store.Get(key));
    public Task SetAsync(string key, string value)
    {
        store.Set(key, value ?? throw new ArgumentNullException(nameof(value)));
        return Task.CompletedTask;
    }
    public bool Remove(string key) => store.Remove(key);
    public void RemoveAll() => store.Clear();
}

class LauncherImpl : ILauncher
{
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(uri.Scheme is "http" or "https" || Phone.Settings.InstalledSchemes.Contains(uri.Scheme));

    public Task<bool> OpenAsync(Uri uri)
    {
        if (!CanOpenAsync(uri).Result)
        {
            throw new Java.Lang.Exception($"No Activity found to handle Intent {{ act=android.intent.action.VIEW dat={uri} }}");
        }
        Phone.Show($"launcher: opened {uri.OriginalString} in {(uri.Scheme is "http" or "https" ? "the browser" : $"the {uri.Scheme} app")}");
        return Task.FromResult(true);
    }

    /// <summary>
    /// The file becomes a file URI and must pass the scheme check above, where MAUI opens it
    /// through a FileProvider content URI in a chooser.
    /// </summary>
    public Task<bool> OpenAsync(OpenFileRequest request) => OpenAsync(new Uri(request.File.FullPath));

    public async Task<bool> TryOpenAsync(Uri uri) => await CanOpenAsync(uri) && await OpenAsync(uri);
}

class AppInfoImpl(string packageName, string version) : IAppInfo
{
    public string PackageName => packageName;
    /// <summary>
    /// Name and BuildString are fixed here, where MAUI reads them from the installed package;
    /// RequestedTheme is always Dark rather than the system's theme.
    /// </summary>
    public string Name => "Obvilio";
    public string VersionString => version;
    public Version Version => Version.Parse(version);
    public string BuildString => "1";
    public void ShowSettingsUI() => Phone.Show($"activity: action=android.settings.APPLICATION_DETAILS_SETTINGS data=package:{packageName}");
    public AppTheme RequestedTheme => AppTheme.Dark;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

class DeviceInfoImpl : IDeviceInfo
{
    public string Model => Phone.Settings.Model;
    public string Manufacturer => Phone.Settings.Manufacturer;
    public string Name => Phone.Settings.Name;
    public string VersionString => Phone.Settings.OsVersion;
    public Version Version => Version.Parse(Phone.Settings.OsVersion);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Virtual;
}

class FileSystemImpl : IFileSystem
{
    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(Phone.DataFolder, "cache")).FullName;
    public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(Phone.DataFolder, "files")).FullName;
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

class ScreenshotImpl : IScreenshot
{
    // No renderer draws the screen here, so there is nothing to capture.
    public bool IsCaptureSupported => false;
    public Task<IScreenshotResult> CaptureAsync() => throw new FeatureNotSupportedException("The stand-in phone has no renderer.");
}
