// Stand-in for the phone itself: its settings (read from a device file), its data folder, its UI thread
// (Android's main looper) and its screen, which prints one line for each thing it shows.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Maui.Dispatching;

namespace StandIn;

public class DeviceSettings
{
    public string AndroidId { get; set; }
    public bool Online { get; set; }
    public bool BiometricsEnrolled { get; set; }
    public bool Secured { get; set; }
    public int SdkInt { get; set; }
    public bool UnknownSourcesAllowed { get; set; }
    public List<string> InstalledSchemes { get; set; } = new();
    public List<string> GrantedPermissions { get; set; } = new();
    public string Model { get; set; }
    public string Manufacturer { get; set; }
    public string Name { get; set; }
    public string OsVersion { get; set; }
}

public static class Phone
{
    public static DeviceSettings Settings { get; private set; }
    public static string DataFolder { get; private set; }
    public static string FirestoreFolder { get; private set; }
    public static Looper Looper { get; private set; }
    public static TextWriter Screen { get; set; } = Console.Out;

    // The open dialog's buttons (a MAUI alert, an Android AlertDialog or the biometric prompt).
    public static Dictionary<string, Action> Dialog { get; set; }

    public static void Boot(string deviceFile, string dataFolder, string firestoreFolder)
    {
        Settings = JsonSerializer.Deserialize<DeviceSettings>(File.ReadAllText(deviceFile));
        DataFolder = Directory.CreateDirectory(dataFolder).FullName;
        FirestoreFolder = firestoreFolder;
        Looper = new Looper();
        SynchronizationContext.SetSynchronizationContext(Looper);
        DispatcherProvider.SetCurrent(Looper);
    }

    public static void Show(string line)
    {
        lock (Screen)
        {
            Screen.WriteLine(line);
            Screen.Flush();
        }
    }

    public static void ShowDialog(string kind, string title, string message, Dictionary<string, Action> buttons)
    {
        Dialog = buttons;
        Show($"{kind}: {title} | {message} | {string.Join(" ", buttons.Keys.Select(b => $"[{b}]"))}");
    }

    public static bool Press(string button)
    {
        if (Dialog == null || !Dialog.TryGetValue(button, out var action))
        {
            return false;
        }
        Dialog = null;
        action();
        return true;
    }
}

/// <summary>The UI thread: a queue that the thread which calls Loop drains; its synchronization context and dispatcher.</summary>
public sealed class Looper : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly int _threadId = Environment.CurrentManagedThreadId;

    public bool IsOnThread => Environment.CurrentManagedThreadId == _threadId;

    public void Loop()
    {
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            // Not caught: an exception here is unhandled, as on Android's main thread.
            action();
        }
    }

    /// <summary>
    /// After Quit, Enqueue drops new work silently and Dispatch still returns true, whereas MAUI's
    /// Android dispatcher returns false once its looper is quitting.
    /// </summary>
    public void Quit() => _queue.CompleteAdding();

    public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));

    public override void Send(SendOrPostCallback d, object state)
    {
        if (IsOnThread)
        {
            d(state);
            return;
        }
        using var done = new ManualResetEventSlim();
        Enqueue(() => { try { d(state); } finally { done.Set(); } });
        done.Wait();
    }

    public override SynchronizationContext CreateCopy() => this;

    private void Enqueue(Action action)
    {
        if (!_queue.IsAddingCompleted)
        {
            _queue.Add(action);
        }
    }

    public bool IsDispatchRequired => !IsOnThread;

    public bool Dispatch(Action action)
    {
        Enqueue(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Enqueue(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => throw new NotSupportedException("The stand-in phone has no dispatcher timers.");

    public IDispatcher GetForCurrentThread() => IsOnThread ? this : null;
}
