/*
 * Web wrapper tests. Once the app reaches MainPage, each test drives the page with typed commands
 * (link, js, button, back, pause, resume, intent) and checks the screen lines and secure storage.
 * They cover rewriting sibling portal hosts to the base URL, blocked and external links, and the
 * exchange flag. They also cover copying the site's login from its local storage into secure
 * storage, the exit confirmation behind Back, and links that arrive as deep links or intents. Most
 * tests start from OnMainPage, whose two expected page loads leave the cursor after MainPage's
 * start-up.
 */
using Xunit;

namespace DralaRel.Tests;

[Collection("Phone")]
public class WebWrapperTests
{
    /// <summary>
    /// A js command that sets the site's local storage as a login leaves it. Every value but
    /// isUserLoggedIn is stored JSON-quoted, and userId is the same GUID the tests read back from
    /// secure storage.
    /// </summary>
    private const string Login = "js localStorage.setItem('isUserLoggedIn','true'); localStorage.setItem('username','\"demo\"'); localStorage.setItem('providerUserId','\"p1\"'); " +
        "localStorage.setItem('userId','\"3f2a8c1e-5b7d-4e9a-9c21-0d6f4b8a7e11\"'); localStorage.setItem('refreshToken','\"refresh-1\"'); localStorage.setItem('token','\"site-token\"')";

    /// <summary>Starts with no stored user, so MainPage opens reset; returns once its storage is cleared.</summary>
    private static PhoneRun OnMainPage(Action<System.Text.Json.Nodes.JsonNode> device = null)
    {
        // The caller owns the returned run and disposes of it.
        Backend.Reset();
        var phone = new PhoneRun(device);
        phone.Expect("page: MainPage");
        phone.Expect("web: https://www.portal.example/");
        phone.Expect("web: https://www.portal.example/");
        return phone;
    }

    [Fact]
    public void A_sibling_portal_link_opens_the_same_path_on_BaseUrl()
    {
        using var phone = OnMainPage();

        // The 2portal host is a sibling of the base portal, so only its path and query carry over.
        phone.Send("link https://www.2portal.example/sports?x=1");

        phone.Expect("web: https://www.portal.example/sports?x=1");
    }

    [Fact]
    public void About_blank_and_the_inbox_are_blocked()
    {
        using var phone = OnMainPage();

        phone.Send("link about:blank");
        phone.Send("link https://www.portal.example/inbox");

        // Each probe waits up to one second and must see no load of the blocked address.
        Assert.False(phone.Shows("web: about:blank", 1));
        Assert.False(phone.Shows("web: https://www.portal.example/inbox", 1));
    }

    [Fact]
    public void Payment_links_open_their_app_or_toast_App_not_found()
    {
        using var phone = OnMainPage();

        // The upi scheme opens in its app; paytmmp finds no app and toasts instead.
        phone.Send("link upi://pay?pa=shop@bank");
        phone.Expect("launcher: opened upi://pay?pa=shop@bank in the upi app");
        phone.Send("link paytmmp://pay?pa=shop@bank");
        phone.Expect("toast: App not found");
    }

    [Fact]
    public void A_link_with_no_host_such_as_tel_is_loaded_without_a_crash()
    {
        using var phone = OnMainPage();

        phone.Send("link tel:+911234567890");

        // A link with no host, such as tel:, is loaded as is, and no crash is recorded in the next
        // second.
        phone.Expect("web: tel:+911234567890");
        Assert.False(phone.Shows("crashlytics", 1));
    }

    [Fact]
    public void Logout_on_another_site_comes_back_to_BaseUrl()
    {
        using var phone = OnMainPage();

        phone.Send("link https://other.example/logout/member");

        phone.Expect("web: https://other.example/logout/member");
        // After the logout page loads, the app returns to the base URL.
        phone.Expect("web: https://www.portal.example/");
    }

    [Fact]
    public void Launching_the_exchange_flags_it_and_toasts_until_back_at_BaseUrl()
    {
        using var phone = OnMainPage();

        phone.Send("link https://exchange.example/exchange/mobile/member");
        phone.Expect("toast: Please wait. Launching Exchange...");
        // The flag may lag the toast, so it is waited for up to two seconds.
        Assert.Equal("true", phone.SecureStorage("isLaunchingExchange", 2));

        phone.Send("link https://www.portal.example/");
        phone.Expect("web: https://www.portal.example/");
        // Gives the app time to clear the flag after the base URL loads.
        Thread.Sleep(500);
        Assert.Null(phone.SecureStorage("isLaunchingExchange"));
    }

    [Fact]
    public void Blank_target_and_apk_links_go_to_the_launcher_and_Save_as_image_does_nothing_without_capture()
    {
        using var phone = OnMainPage();

        // The second word marks a _blank target; the 3portal host is rewritten to the base portal
        // before the browser opens it.
        phone.Send("link https://www.3portal.example/promo?id=7 _blank");
        phone.Expect("launcher: opened https://www.portal.example/promo?id=7 in the browser");
        phone.Send("link https://www.portal.example/files/app.apk");
        phone.Expect("launcher: opened https://www.portal.example/files/app.apk in the browser");
        phone.Send("button save-img");
        phone.Expect("web: console Save as Image Clicked");

        // The || stops at the first true probe. Only the first probe waits one second; the other
        // two check lines already received.
        Assert.False(phone.Shows("web: https://www.3portal.example", 1) || phone.Shows("web: appscheme", 0) || phone.Shows("Image Saved", 0));
    }

    [Fact]
    public void After_a_reset_the_watcher_copies_the_sites_login_into_secure_storage()
    {
        using var phone = OnMainPage();

        // Drops the providerUserId item, with its trailing space, from the login script.
        phone.Send(Login.Replace("localStorage.setItem('providerUserId','\"p1\"'); ", ""));

        // The watcher copies after a delay, so userId gets up to eight seconds. Token and userName
        // are read after it, with less or no waiting.
        Assert.Equal("3f2a8c1e-5b7d-4e9a-9c21-0d6f4b8a7e11", phone.SecureStorage("userId", 8));
        Assert.Equal("site-token", phone.SecureStorage("token", 2));
        Assert.Equal("demo", phone.SecureStorage("userName"));
    }

    [Fact]
    public void Back_at_BaseUrl_logged_out_wipes_the_stored_login_and_watches_again()
    {
        Backend.Reset();
        // Seeded without a userName; the finger ok path signs in with the refresh token refresh-1.
        using var phone = new PhoneRun(secureStorage: new() { ["userId"] = "3f2a8c1e-5b7d-4e9a-9c21-0d6f4b8a7e11", ["token"] = "t", ["refreshToken"] = "refresh-1" });
        phone.Expect("biometric prompt");
        phone.Send("finger ok");
        phone.Expect("page: MainPage");
        phone.Expect("web: https://www.portal.example/");
        phone.Expect("web: https://www.portal.example/");

        // Clearing the site's storage and reloading the base URL counts as a logout.
        phone.Send("js localStorage.clear()");
        phone.Send("link https://www.portal.example/");
        phone.Expect("web: https://www.portal.example/");
        // Gives the app time to wipe storage before the check.
        Thread.Sleep(500);
        Assert.Null(phone.SecureStorage("userId"));

        // After the wipe the watcher runs again, so a new site login reaches secure storage.
        phone.Send(Login);
        Assert.Equal("site-token", phone.SecureStorage("token", 8));
    }

    [Fact]
    public void BiometricsEnabled_is_written_at_BaseUrl_and_on_resume()
    {
        // With no biometrics enrolled, the value written is "false".
        using var phone = OnMainPage(device => device["BiometricsEnrolled"] = false);

        phone.Send("js localStorage.removeItem('biometricsEnabled')");
        phone.Send("link https://www.portal.example/");
        phone.Expect("web: https://www.portal.example/");
        phone.Send("js localStorage.getItem('biometricsEnabled')");
        phone.Expect("web: result \"false\"");

        phone.Send("js localStorage.removeItem('biometricsEnabled')");
        // A pause followed by a resume writes the value again.
        phone.Send("pause");
        phone.Send("resume");
        Thread.Sleep(500);
        phone.Send("js localStorage.getItem('biometricsEnabled')");
        phone.Expect("web: result \"false\"");
    }

    [Fact]
    public void Back_goes_back_outside_the_portal_and_asks_to_exit_at_BaseUrl_where_No_stays_and_Yes_exits()
    {
        using var phone = OnMainPage();
        phone.Send("link https://other.example/page");
        phone.Expect("web: https://other.example/page");

        // Outside the portal, back goes back in history to the base URL; there, back asks to exit.
        phone.Send("back");
        phone.Expect("web: https://www.portal.example/");
        phone.Send("back");
        phone.Expect("dialog: Exit Confirmation | Are you sure you want to exit the application? | [Yes] [No]");
        phone.Send("tap No");
        // After No, no exit shows within a second, and back asks again.
        Assert.False(phone.Shows("exit:", 1));
        phone.Send("back");
        phone.Expect("dialog: Exit Confirmation");
        phone.Send("tap Yes");
        phone.Expect("exit: 0");
    }

    [Fact]
    public void Back_inside_the_portal_toasts_then_asks_to_exit_within_two_seconds()
    {
        using var phone = OnMainPage();
        phone.Send("link https://www.portal.example/sports");
        phone.Expect("web: https://www.portal.example/sports");

        // Inside the portal, the first back only toasts; a second one within two seconds opens the
        // dialog.
        phone.Send("back");
        phone.Expect("toast: Press back again to exit");
        phone.Send("back");
        phone.Expect("dialog: Exit Confirmation");
    }

    [Fact]
    public void Back_on_another_page_asks_to_exit()
    {
        Backend.Reset();
        // An offline start lands on NoInternet, a page other than MainPage.
        using var phone = new PhoneRun(device => device["Online"] = false);
        phone.Expect("page: NoInternet");

        phone.Send("back");

        phone.Expect("dialog: Exit Confirmation");
    }

    [Fact]
    public void A_deep_link_on_a_cold_start_ends_on_MainPage_at_the_link()
    {
        Backend.Reset();
        using var phone = new PhoneRun(url: "obvilio://open?url=https%3A%2F%2Fwww.portal.example%2Fcasino%3Fid%3D3");

        phone.Expect("page: MainPage");
        phone.Expect("web: https://www.portal.example/casino?id=3");
    }

    [Fact]
    public void A_portal_link_opened_while_running_opens_on_MainPage_and_other_hosts_are_ignored()
    {
        using var phone = OnMainPage();

        // A host outside the portal opens no page within two seconds. Shows restores the cursor,
        // so the next Expect still sees every line after it.
        phone.Send("intent https://evil.example/x");
        Assert.False(phone.Shows("page:", 2));
        phone.Send("intent https://www.portal.example/live");

        // Matches a new page line, since OnMainPage already consumed the first one.
        phone.Expect("page: MainPage");
        phone.Expect("web: https://www.portal.example/live");
    }
}
