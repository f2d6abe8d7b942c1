/*
 * Runs the app and its backend as separate dotnet processes for end-to-end tests. PhoneRun
 * prepares a data folder with device settings, a domain list and optional secure storage, then
 * starts Phone.dll on it. It collects the app's output lines under a lock, so tests can wait for
 * them in order with Expect or probe for them with Shows. Backend starts one server process for
 * the whole run, and tests reset its JSON data file and read the requests it recorded. Parallel
 * runs are off because every test shares that one server and its data file.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DralaRel.Tests;

/// <summary>The stand-in phone run as a user runs it: its own process, typed lines in, screen lines out.</summary>
public sealed class PhoneRun : IDisposable
{
    /// <summary>
    /// Found once by walking up from the test output folder; both classes resolve stub files
    /// against it.
    /// </summary>
    public static readonly string Root = FindRoot();
    private readonly Process _process;
    private readonly List<string> _lines = new();
    /// <summary>
    /// Index of the first output line Expect has not yet consumed. Each match moves it past the
    /// matched line, so expecting the same text twice needs two separate lines.
    /// </summary>
    private int _cursor;

    public string Data { get; }

    public PhoneRun(Action<JsonNode> device = null, string domains = null, string url = null, Dictionary<string, string> secureStorage = null, string data = null)
    {
        // A data folder passed in is reused as it stands, which lets a later run see files an
        // earlier run left, such as fcm_token.
        Data = data ?? Directory.CreateTempSubdirectory("phone-").FullName;
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "stubs/device.json")));
        // The callback edits the parsed stub settings in place before they are written, e.g.
        // device => device["Online"] = false.
        device?.Invoke(settings);
        File.WriteAllText(Path.Combine(Data, "device.json"), settings.ToJsonString());
        var firestore = Directory.CreateDirectory(Path.Combine(Data, "firestore")).FullName;
        File.WriteAllText(Path.Combine(firestore, "Domains.json"), domains ?? File.ReadAllText(Path.Combine(Root, "stubs/firestore/Domains.json")));
        if (secureStorage != null)
        {
            File.WriteAllText(Path.Combine(Data, "secure_storage.json"), JsonSerializer.Serialize(secureStorage));
        }
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Phone.dll"), "--device", Path.Combine(Data, "device.json"), "--data", Data, "--firestore", firestore })
        {
            start.ArgumentList.Add(arg);
        }
        if (url != null)
        {
            // The optional url goes last, as a positional argument.
            start.ArgumentList.Add(url);
        }
        _process = Process.Start(start)!;
        // The handlers are attached before the Begin…ReadLine calls, so no line is missed. Each
        // stdout line wakes any Expect blocked in Monitor.Wait.
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
        _process.BeginOutputReadLine();
        // Stderr lines are kept with a prefix, so they show in failure dumps and can match. They
        // do not pulse, so a waiter only notices one when its 200 ms wait ends.
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) { _lines.Add("stderr: " + e.Data); } };
        _process.BeginErrorReadLine();
    }

    /// <summary>Waits for a screen line containing the text, after the last one expected; returns it.</summary>
    public string Expect(string text, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        lock (_lines)
        {
            while (true)
            {
                var at = _lines.FindIndex(_cursor, l => l.Contains(text));
                if (at >= 0)
                {
                    _cursor = at + 1;
                    return _lines[at];
                }
                // Once the process has exited, one more 200 ms wait gives late output a chance. If
                // a line arrives, the loop scans again; otherwise the call fails and prints the
                // whole screen so far.
                if (DateTime.UtcNow > until || (_process.HasExited && !Monitor.Wait(_lines, 200)))
                {
                    throw new Xunit.Sdk.XunitException($"No line with \"{text}\". Screen:\n{string.Join("\n", _lines)}");
                }
                // Wakes on a new stdout line, or after 200 ms, to recheck the deadline.
                Monitor.Wait(_lines, 200);
            }
        }
    }

    /// <summary>Whether a line containing the text shows within the time, after the last one expected.</summary>
    public bool Shows(string text, int seconds)
    {
        try
        {
            // The cursor is restored after a match, so the probe consumes nothing; on failure
            // Expect never moved it. With seconds 0 the deadline is the call time, so in practice
            // only lines already received count.
            var cursor = _cursor;
            Expect(text, seconds);
            _cursor = cursor;
            return true;
        }
        catch (Xunit.Sdk.XunitException)
        {
            return false;
        }
    }

    public void Send(string line) => _process.StandardInput.WriteLine(line);

    /// <summary>A value in the app's secure storage, waiting up to the given time for it to be there.</summary>
    public string SecureStorage(string key, int seconds = 0)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            try
            {
                var file = Path.Combine(Data, "secure_storage.json");
                // The app may be rewriting the file, so a read that fails to parse is caught and
                // retried after 200 ms. A missing file or key gives null, which is returned once
                // the deadline passes; with seconds 0 that is after one read.
                var value = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)).GetValueOrDefault(key) : null;
                if (value != null || DateTime.UtcNow > until)
                {
                    return value;
                }
            }
            catch (JsonException) { }
            Thread.Sleep(200);
        }
    }

    public void Dispose()
    {
        // Kills a still-running app and waits for it to end, so the next test starts after it is
        // gone; the data folder stays on disk.
        if (!_process.HasExited)
        {
            _process.Kill();
        }
        _process.WaitForExit();
    }

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        // Climbs one folder at a time until it reaches the folder holding DralaRel.slnx.
        while (!File.Exists(Path.Combine(dir, "DralaRel.slnx")))
        {
            dir = Path.GetDirectoryName(dir);
        }
        return dir;
    }
}

/// <summary>The stand-in backend, started once for the test run on its own copy of the data file.</summary>
public static class Backend
{
    /// <summary>
    /// Static fields are set in declaration order, so Folder, DataFile and Files exist before Start
    /// uses them for Server.
    /// </summary>
    private static readonly string Folder = Directory.CreateTempSubdirectory("backend-").FullName;
    private static readonly string DataFile = Path.Combine(Folder, "data.json");
    public static readonly string Files = Path.Combine(Folder, "files");
    private static readonly Process Server = Start();

    public static JsonNode Data
    {
        // The data file is read with comments skipped; the setter writes plain JSON back.
        get => JsonNode.Parse(File.ReadAllText(DataFile), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        set => File.WriteAllText(DataFile, value.ToJsonString());
    }

    /// <summary>Sets the data file back to the one shipped, with changes.</summary>
    public static void Reset(Action<JsonNode> change = null)
    {
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(PhoneRun.Root, "stubs/Backend/data.json")), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        change?.Invoke(data);
        Data = data;
        // Also deletes the refresh tokens the backend recorded, so the next test starts without
        // the ones earlier tests left.
        File.Delete(Path.Combine(Folder, "records", "refresh_tokens.json"));
    }

    /// <summary>The bodies the backend stored for a path since the test run began.</summary>
    public static List<JsonNode> Records(string path)
    {
        var file = Path.Combine(Folder, "records", "requests.jsonl");
        // The log holds one JSON object per line, with Path and Body, and grows for the whole run.
        // Callers take Count first and Skip that many to see only their own requests.
        return !File.Exists(file) ? new() : File.ReadAllLines(file).Select(l => JsonNode.Parse(l)).Where(r => (string)r["Path"] == path).Select(r => r["Body"]).ToList();
    }

    private static Process Start()
    {
        File.Copy(Path.Combine(PhoneRun.Root, "stubs/Backend/data.json"), DataFile);
        File.Copy(Path.Combine(PhoneRun.Root, "stubs/Backend/files/Obvilio.apk"), Path.Combine(Directory.CreateDirectory(Files).FullName, "Obvilio.apk"));
        var backend = Path.Combine(PhoneRun.Root, "stubs/Backend");
        // Picks the most recently written Backend.dll under bin, whichever build configuration
        // produced it.
        var dll = Directory.GetFiles(Path.Combine(backend, "bin"), "Backend.dll", SearchOption.AllDirectories).OrderBy(File.GetLastWriteTimeUtc).Last();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var arg in new[] { dll, "--contentRoot", backend, "--DataFile", DataFile, "--FilesDir", Files, "--RecordsDir", Path.Combine(Folder, "records") })
        {
            start.ArgumentList.Add(arg);
        }
        var server = Process.Start(start)!;
        string line;
        // Blocks until the server prints its ready line. A null line means its output closed
        // first.
        while ((line = server.StandardOutput.ReadLine()) != null && !line.Contains("Backend ready")) { }
        if (line == null)
        {
            throw new InvalidOperationException("The stand-in backend did not start: is port 443 taken by another one?");
        }
        // Keeps draining stdout in the background so the server does not stall on a full pipe.
        new Thread(() => server.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
        return server;
    }

    public static void Stop() => Server.Kill();
}

/// <summary>Every test runs in one collection, which stops the backend when the run ends.</summary>
[CollectionDefinition("Phone")]
public class PhoneCollection : ICollectionFixture<PhoneCollection>, IDisposable
{
    /// <summary>
    /// xUnit disposes the collection fixture after the last test in the collection, which ends the
    /// server.
    /// </summary>
    public void Dispose() => Backend.Stop();
}
