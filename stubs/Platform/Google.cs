// Stand-in for Google's services on Android: FirebaseApp, Firestore (each collection read from a JSON file in the
// firestore folder), Crashlytics (records printed and kept in the phone's data folder), Google Play services'
// tasks, and Plugin.Firebase's cloud messaging (a device token kept in the phone's data folder).
using System.Text.Json;
using StandIn;

namespace Firebase
{
    public class FirebaseApp : Java.Lang.Object
    {
        public static FirebaseApp Instance { get; private set; }

        /// <summary>
        /// Ignores the context and never returns null, while Firebase on Android returns null when
        /// its default options cannot be loaded.
        /// </summary>
        public static FirebaseApp InitializeApp(Android.Content.Context context) => Instance ??= new FirebaseApp();
    }
}

namespace Android.Gms.Tasks
{
    public class Task : Java.Lang.Object
    {
        internal System.Threading.Tasks.Task<object> Result { get; init; }
    }
}

namespace Android.Gms.Extensions
{
    public static class TasksExtensions
    {
        public static async System.Threading.Tasks.Task<T> AsAsync<T>(this Android.Gms.Tasks.Task task) => (T)await task.Result;
    }
}

namespace Firebase.Firestore
{
    public class FirebaseFirestore : Java.Lang.Object
    {
        /// <summary>
        /// Gives a new object on each read, unlike Firestore's single default instance; without an
        /// app it throws IllegalArgumentException, where Firebase throws IllegalStateException.
        /// </summary>
        public static FirebaseFirestore Instance => FirebaseApp.Instance != null
            ? new FirebaseFirestore()
            : throw new Java.Lang.IllegalArgumentException("Default FirebaseApp is not initialized in this process.");

        public CollectionReference Collection(string path) => new(path);
    }

    public class Query : Java.Lang.Object
    {
        private protected string Path;
        private protected List<(string Field, object Value)> Filters = new();

        public Query WhereEqualTo(string field, object value) =>
            new Query { Path = Path, Filters = Filters.Append((field, value)).ToList() };

        public Android.Gms.Tasks.Task Get() => new() { Result = System.Threading.Tasks.Task.Run<object>(Read) };

        private QuerySnapshot Read()
        {
            var file = System.IO.Path.Combine(Phone.FirestoreFolder, Path + ".json");
            var documents = File.Exists(file) ? JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(File.ReadAllText(file)) : new();
            return new QuerySnapshot(documents
                .Select(d => d.ToDictionary(p => p.Key, p => Value(p.Value)))
                .Where(d => Filters.All(f => d.TryGetValue(f.Field, out var v) && Equals(v, f.Value)))
                .Select(d => new DocumentSnapshot(d)).ToList());
        }

        /// <summary>
        /// Every JSON number becomes a double, so WhereEqualTo with an int value never matches
        /// here, though Firestore treats 1 and 1.0 as equal; objects and arrays become null.
        /// </summary>
        private static object Value(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => e.GetDouble(),
            JsonValueKind.String => e.GetString(),
            _ => null
        };
    }

    public class CollectionReference : Query
    {
        public CollectionReference(string path) => Path = path;
    }

    public class QuerySnapshot(IList<DocumentSnapshot> documents) : Java.Lang.Object
    {
        public IList<DocumentSnapshot> Documents => documents;
    }

    public class DocumentSnapshot(IDictionary<string, object> data) : Java.Lang.Object
    {
        public IDictionary<string, object> Data => data;
    }
}

namespace Firebase.Crashlytics
{
    public class FirebaseCrashlytics : Java.Lang.Object
    {
        public static FirebaseCrashlytics Instance { get; } = new();

        public void RecordException(Java.Lang.Throwable throwable)
        {
            var record = $"{(throwable.InnerException ?? throwable).GetType().Name}: {throwable.Message}";
            File.AppendAllText(Path.Combine(Phone.DataFolder, "crashlytics.log"), record + System.Environment.NewLine);
            Phone.Show($"crashlytics: recorded {record}");
        }
    }
}

namespace Plugin.Firebase.Crashlytics
{
    /// <summary>Plugin.Firebase's cross-platform Crashlytics entry point.</summary>
    public static class CrossFirebaseCrashlytics { }
}

namespace Plugin.Firebase.CloudMessaging
{
    public interface IFirebaseCloudMessaging
    {
        Task CheckIfValidAsync();
        Task<string> GetTokenAsync();
    }

    public static class CrossFirebaseCloudMessaging
    {
        public static IFirebaseCloudMessaging Current { get; } = new FirebaseCloudMessagingImplementation();
    }

    public class FirebaseCloudMessagingImplementation : IFirebaseCloudMessaging
    {
        public static string ChannelId { get; set; }

        /// <summary>Hands a tapped notification's intent to the plug-in; intents without one are ignored.</summary>
        public static void OnNewIntent(Android.Content.Intent intent) { }

        public Task CheckIfValidAsync() => global::Firebase.FirebaseApp.Instance != null
            ? Task.CompletedTask
            : throw new InvalidOperationException("FirebaseApp is not initialized.");

        public Task<string> GetTokenAsync()
        {
            var file = Path.Combine(Phone.DataFolder, "fcm_token");
            if (!File.Exists(file))
            {
                // The token is made up once and kept on the phone, not fetched from Firebase Cloud
                // Messaging.
                File.WriteAllText(file, Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant());
            }
            return Task.FromResult(File.ReadAllText(file));
        }
    }
}
