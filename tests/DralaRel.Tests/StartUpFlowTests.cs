/*
 * Start-up flow tests, each resetting the backend data and starting a fresh app. They cover domain
 * choice from the Domains list, the update modal and its download paths, first-launch and
 * later-launch analytics, and the biometric sign-in, which either refreshes the stored tokens or
 * wipes storage. Seeded secure storage and changed backend or device settings pick which branch
 * the start takes. The assertions read the app's screen lines, its secure storage file and the
 * backend's recorded requests.
 */
using Xunit;

namespace DralaRel.Tests;

[Collection("Phone")]
public class StartUpFlowTests
{
    private const string Demo = "3f2a8c1e-5b7d-4e9a-9c21-0d6f4b8a7e11";

    /// <summary>
    /// Secure storage as an earlier sign-in leaves it. A refresh token the backend refuses, such as
    /// "stale-token", drives the refused-refresh path.
    /// </summary>
    private static Dictionary<string, string> SignedIn(string refreshToken = "refresh-1") =>
        new() { ["userId"] = Demo, ["userName"] = "demo", ["token"] = "old-token", ["refreshToken"] = refreshToken };

    [Fact]
    public void No_active_domain_shows_Unavailable_with_its_default_text_and_Exit_ends_the_app()
    {
        Backend.Reset();
        // The only domain is inactive, so no site can be chosen.
        using var phone = new PhoneRun(domains: """[{ "Name": "Sky", "DomainUrl": "https://www.portal.example/", "IsActive": false }]""");

        phone.Expect("modal: Unavailable");
        phone.Expect("web: shows The service is temporarily unavailable. Please try again after some time");
        phone.Send("tap Exit");
        phone.Expect("exit: 0");
    }

    [Fact]
    public void The_active_domain_gives_the_site_and_the_api_host()
    {
        Backend.Reset();
        // Counted before the start, so the later check sees only posts made by this run.
        var before = Backend.Records("app/device_token/insert").Count;
        using var phone = new PhoneRun(domains: """
            [{ "Name": "Sky", "DomainUrl": "https://www.portal.example/", "IsActive": false },
             { "Name": "1Sky", "DomainUrl": "https://www.1portal.example/", "IsActive": true }]
            """);

        phone.Expect("page: MainPage");
        phone.Expect("web: https://www.1portal.example/");
        Assert.True(Backend.Records("app/device_token/insert").Count > before);
    }

    [Fact]
    public void An_update_opens_UpdateApp_whose_Update_Now_downloads_and_starts_the_installer_through_the_FileProvider()
    {
        // A latest version above the app's own makes the start show the update modal.
        Backend.Reset(data => data["LatestVersion"] = "9.0.0");
        using var phone = new PhoneRun();

        phone.Expect("modal: UpdateApp");
        phone.Send("tap Update Now");
        phone.Expect("text: Downloading update...");
        phone.Expect("text: 100%");
        phone.Expect("activity: action=android.settings.MANAGE_UNKNOWN_APP_SOURCES data=package:com.example.obvilio");
        phone.Expect("activity: action=android.intent.action.VIEW data=content://com.example.obvilio.fileprovider/cache/Obvilio.apk type=application/vnd.android.package-archive");
        // The file downloaded into the phone's cache folder must equal the shipped apk byte for
        // byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(PhoneRun.Root, "stubs/Backend/files/Obvilio.apk")), File.ReadAllBytes(Path.Combine(phone.Data, "cache/Obvilio.apk")));
        // The modal holds the start, so MainPage does not show within a second.
        Assert.False(phone.Shows("page: MainPage", 1));
    }

    [Fact]
    public void With_installs_from_unknown_sources_allowed_the_installer_starts_without_the_settings()
    {
        Backend.Reset(data => data["LatestVersion"] = "9.0.0");
        using var phone = new PhoneRun(device => device["UnknownSourcesAllowed"] = true);

        phone.Expect("modal: UpdateApp");
        phone.Send("tap Update Now");
        phone.Expect("activity: action=android.intent.action.VIEW data=content://");
        // With installs from unknown sources allowed, the settings activity is never started.
        Assert.False(phone.Shows("MANAGE_UNKNOWN_APP_SOURCES", 1));
    }

    [Fact]
    public void A_failed_download_alerts_Update_Failed_and_then_quits()
    {
        // Missing.apk is not in the backend's files folder, so the download fails.
        Backend.Reset(data => { data["LatestVersion"] = "9.0.0"; data["UpdateFile"] = "Missing.apk"; });
        using var phone = new PhoneRun();

        phone.Expect("modal: UpdateApp");
        phone.Send("tap Update Now");
        phone.Expect("alert: Update Failed | Something went wrong. Please check your internet connection or try again later. | [Exit]");
        phone.Send("tap Exit");
        phone.Expect("exit: 0");
    }

    [Fact]
    public void A_download_that_fails_midway_on_a_full_disk_alerts_Update_Failed_and_then_quits()
    {
        // A 1 MiB file of zeros (1 << 20 = 1,048,576 bytes) for the backend to serve.
        File.WriteAllBytes(Path.Combine(Backend.Files, "Large.apk"), new byte[1 << 20]);
        Backend.Reset(data => { data["LatestVersion"] = "9.0.0"; data["UpdateFile"] = "Large.apk"; });
        using var phone = new PhoneRun();
        // Created after the app starts but before Update Now is tapped. The cache file becomes a
        // link to /dev/full, where writes fail with no space left, so the download fails once it
        // writes.
        File.CreateSymbolicLink(Path.Combine(Directory.CreateDirectory(Path.Combine(phone.Data, "cache")).FullName, "Obvilio.apk"), "/dev/full");

        phone.Expect("modal: UpdateApp");
        phone.Send("tap Update Now");
        phone.Expect("alert: Update Failed");
        phone.Send("tap Exit");
        phone.Expect("exit: 0");
    }

    [Fact]
    public void The_first_launch_posts_App_Installed_and_the_push_token_and_later_launches_the_statistics_update()
    {
        Backend.Reset();
        // Counted before either launch, so each check below looks only at requests these two runs
        // made.
        var (installs, tokens, statistics) = (Backend.Records("app/app_analytics/insert").Count, Backend.Records("app/device_token/insert").Count, Backend.Records("app/users_statistics/update").Count);
        string data;
        // Leaving the block ends the first app before the checks, and its data folder is kept for
        // the second launch.
        using (var first = new PhoneRun())
        {
            first.Expect("page: MainPage");
            data = first.Data;
        }
        var install = Backend.Records("app/app_analytics/insert").Skip(installs).Single();
        Assert.Equal("App_Installed", (string)install["EventType"]);
        Assert.Equal("a1b2c3d4e5f60718", (string)install["DeviceId"]);
        // The push token posted must be the one the app saved in its data folder.
        Assert.Equal(File.ReadAllText(Path.Combine(data, "fcm_token")), (string)Backend.Records("app/device_token/insert").Skip(tokens).First()["DeviceToken"]);

        // Reusing the data folder makes this a later launch rather than a first one.
        using var second = new PhoneRun(data: data);
        second.Expect("page: MainPage");
        // Gives the second launch time to post before counting. The install count staying at one
        // more shows it posted no second App_Installed.
        Thread.Sleep(500);
        Assert.Equal(installs + 1, Backend.Records("app/app_analytics/insert").Count);
        Assert.Equal("a1b2c3d4e5f60718", (string)Backend.Records("app/users_statistics/update").Skip(statistics).Single()["DeviceId"]);
    }

    [Fact]
    public void A_user_whose_biometrics_are_off_gets_storage_wiped_and_MainPage_reset()
    {
        // Turns biometrics off for the first user in the backend data, so the seeded sign-in leads
        // to wiped storage instead of a prompt.
        Backend.Reset(data => data["Users"][0]["IsBiometricsEnabled"] = false);
        using var phone = new PhoneRun(secureStorage: SignedIn());

        phone.Expect("page: MainPage");
        Assert.Null(phone.SecureStorage("userId"));
        Assert.False(phone.Shows("biometric prompt", 0));
    }

    [Fact]
    public void Biometrics_on_for_the_user_but_none_on_the_device_shows_Device_is_not_secured()
    {
        Backend.Reset();
        // The user has biometrics on, but the device reports none enrolled.
        using var phone = new PhoneRun(device => device["BiometricsEnrolled"] = false, secureStorage: SignedIn());

        phone.Expect("page: Unavailable");
        phone.Expect("web: shows Device is not secured. Please Secured the device to use OBVILIO");
    }

    [Fact]
    public void Finger_ok_refreshes_the_tokens_stores_them_and_opens_MainPage_signed_in()
    {
        Backend.Reset();
        using var phone = new PhoneRun(secureStorage: SignedIn());
        phone.Expect("biometric prompt: Please authenticate to proceed");

        phone.Send("finger ok");
        phone.Expect("page: MainPage");
        // The portal page loads twice, and each Expect consumes one of the two lines.
        phone.Expect("web: https://www.portal.example/");
        phone.Expect("web: https://www.portal.example/");
        phone.Send("js localStorage.getItem('token')");

        // Read without waiting, after both page loads.
        var token = phone.SecureStorage("token");
        Assert.NotEqual("old-token", token);
        // The site holds the token as a JSON string, so for a token abc the expected line is web:
        // result "\"abc\"".
        phone.Expect($"web: result \"\\\"{token}\\\"\"");
        Assert.NotEqual("refresh-1", phone.SecureStorage("refreshToken"));
    }

    [Fact]
    public void A_refused_refresh_wipes_storage_toasts_and_opens_MainPage_reset()
    {
        Backend.Reset();
        // A refresh token the backend refuses.
        using var phone = new PhoneRun(secureStorage: SignedIn("stale-token"));
        phone.Expect("biometric prompt");

        phone.Send("finger ok");
        phone.Expect("toast: Detected new Device please login again.");
        phone.Expect("page: MainPage");
        Assert.Null(phone.SecureStorage("userId"));
    }

    [Fact]
    public void A_failed_finger_toasts_and_opens_MainPage_reset()
    {
        Backend.Reset();
        using var phone = new PhoneRun(secureStorage: SignedIn());
        phone.Expect("biometric prompt");

        // A failed fingerprint takes the same wipe-and-reset path as a refused refresh, but with
        // its own toast.
        phone.Send("finger failed");
        phone.Expect("toast: Authentication Failed. You need to Enter Username and Password to use OBVILIO");
        phone.Expect("page: MainPage");
        Assert.Null(phone.SecureStorage("userId"));
    }
}
