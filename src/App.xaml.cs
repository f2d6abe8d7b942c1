/*
 * Builds the root navigation on a landing page and wires two global crash hooks. Android runtime
 * exceptions are republished through the static UnhandledException event. Domain-level unhandled
 * exceptions are logged to Crashlytics and posted to the crash-report API, and then the process
 * exits.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using DralaRel.Models.Request;
using DralaRel.Pages;
using DralaRel.Platforms.Android.Helper.Implementation;
using DralaRel.Services.Implementations;
using Application = Microsoft.Maui.Controls.Application;

namespace DralaRel
{
    public partial class App : Application
    {
        private readonly CrashlyticsService _crashlyticsService;
        private readonly DeviceService _deviceService;

        public App()
        {
            InitializeComponent();
            MainPage = new NavigationPage(new LandingPage());
            _crashlyticsService = new CrashlyticsService();
            _deviceService = new DeviceService();
            // Re-raises Android runtime exceptions as the static event, marked as terminating,
            // with the app itself as sender when none is given.
            Android.Runtime.AndroidEnvironment.UnhandledExceptionRaiser += (sender, args) =>
            {
                UnhandledException?.Invoke(sender ?? this, new System.UnhandledExceptionEventArgs(args.Exception, true));
            };
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                if (args.ExceptionObject is Exception ex)
                {
                    // Blocks the handler thread until the log and the report post finish, because
                    // HandleException then ends the process with exit code 1.
                    Task.Run(async () => await HandleException(ex)).Wait(); // Wait for the async method to complete 
                }
            };
          
        }

        public static event UnhandledExceptionEventHandler UnhandledException;

        async Task HandleException(Exception ex)
        {
            _crashlyticsService.Log(ex);

            // Message and stack trace are HTML-encoded, and a null value becomes an empty string.
            await _crashlyticsService.UpdateDataBase(new LogCrashReport
            {
                CrashReason = ex?.Message != null ? HttpUtility.HtmlEncode(ex.Message) : string.Empty,
                CrashStackTrace = ex?.StackTrace != null ? HttpUtility.HtmlEncode(ex.StackTrace) : string.Empty,
                DeviceId = _deviceService.GetDeviceId(),
                DeviceInfo = _deviceService.GetDeviceInfo()
            });
            Environment.Exit(1);
        }
    }
}
