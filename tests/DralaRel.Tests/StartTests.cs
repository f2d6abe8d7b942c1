/*
 * Start-up tests. One builds App in this process and checks its page tree. The others run the app
 * as a process and follow its screen lines through the storage permission, window colours, offline
 * retry and crash reporting.
 */
using Xunit;

namespace DralaRel.Tests;

[Collection("Phone")]
public class StartTests
{
    [Fact]
    public void App_builds_its_page_tree_from_App_xaml()
    {
        // Boots the phone platform in this process with the stub device file, a new data folder
        // and the repository root, before App is constructed.
        StandIn.Phone.Boot(Path.Combine(PhoneRun.Root, "stubs/device.json"), Directory.CreateTempSubdirectory().FullName, PhoneRun.Root);

        var app = new App();

        var navigation = Assert.IsType<NavigationPage>(app.MainPage);
        Assert.IsType<Pages.LandingPage>(navigation.CurrentPage);
        Assert.Equal(2, app.Resources.MergedDictionaries.Count);
    }

    [Fact]
    public void Start_colours_the_window_asks_for_storage_and_goes_on_to_sign_in_when_online()
    {
        Backend.Reset();
        using var phone = new PhoneRun();

        // Each Expect searches after the previous match, so these lines must appear in this order.
        phone.Expect("page: LandingPage");
        phone.Expect("page: BiometricsLogin");
        phone.Expect("permission request: android.permission.WRITE_EXTERNAL_STORAGE, android.permission.READ_EXTERNAL_STORAGE");
        phone.Expect("window: status bar #0b0b21");
        phone.Expect("window: navigation bar #0b0b21");
        phone.Expect("window: background #0b0b21");
    }

    [Fact]
    public void Offline_start_shows_NoInternet_whose_Retry_goes_on_only_once_online()
    {
        Backend.Reset();
        using var phone = new PhoneRun(device => device["Online"] = false);
        phone.Expect("page: NoInternet");

        phone.Send("tap Retry");
        phone.Send("network on");
        phone.Expect("network: on");
        // Neither the Retry tapped while offline nor the network coming back moves the app on by
        // itself. With 0 seconds, only lines already received are checked.
        Assert.False(phone.Shows("page: BiometricsLogin", 0));
        phone.Send("tap Retry");

        phone.Expect("page: BiometricsLogin");
    }

    [Fact]
    public void Unhandled_exception_is_recorded_reported_and_ends_the_app_with_1()
    {
        Backend.Reset();
        var before = Backend.Records("app/crash_report/log").Count;
        // A userId that is not a GUID makes the start fail with a FormatException.
        using var phone = new PhoneRun(secureStorage: new() { ["userId"] = "not-a-guid" });

        phone.Expect("crashlytics: recorded FormatException");
        phone.Expect("exit: 1");

        // Skipping the reports counted before keeps only the one from this run.
        var report = Backend.Records("app/crash_report/log").Skip(before).Single();
        Assert.Equal("a1b2c3d4e5f60718", (string)report["DeviceId"]);
        Assert.Contains("Guid", (string)report["CrashReason"]);
        Assert.Contains("Platform: Android", (string)report["DeviceInfo"]);
    }
}
