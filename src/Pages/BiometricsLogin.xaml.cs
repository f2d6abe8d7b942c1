/*
 * Runs the startup gate when the app opens. It resolves the active domain from Firebase and sets
 * the base and API URLs in GlobalConstants, which every later ApiHelper call depends on. It then
 * checks for a required update, registers the push token and records install or usage analytics.
 * Biometric sign-in is offered only when there is a stored user id, the server's biometrics flag
 * and a usable sensor. Success refreshes the stored tokens and opens MainPage with the user id. A
 * missing user, disabled biometrics or a failed prompt clears SecureStorage and opens MainPage
 * without a user.
 */
using Maui.Biometric;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using Plugin.Firebase.CloudMessaging;
using Plugin.Firebase.Crashlytics;
using DralaRel.Helper;
using DralaRel.Models.Constants;
using DralaRel.Models.Request;
using DralaRel.Models.Response;
using DralaRel.Platforms.Android.Helper.Implementation;
using  DralaRel.Services.Implementations;
using CommunityToolkit.Maui.Alerts;

namespace DralaRel.Pages;

public partial class BiometricsLogin : ContentPage
{
    private readonly DeviceService _deviceService;
	private readonly ApiHelper _apiHelper;
	private readonly FirebaseService _firebaseService;
	/// <summary>
	/// Passed unchanged to every MainPage this page opens.
	/// </summary>
	private readonly bool _launchedViaIntent;

    public BiometricsLogin(bool launchedViaIntent = false)
    {
        InitializeComponent();
        _deviceService = new DeviceService();
        _apiHelper = new ApiHelper(new HttpClient());
		_firebaseService = new FirebaseService();
        _launchedViaIntent = launchedViaIntent;
    }

    protected async override void OnAppearing()
    {
        // Get the active domain from Firebase and process wild card to build initial api and base url.
        var domainModel = await _firebaseService.GetActiveDomainAsync();
        if (domainModel == null || string.IsNullOrEmpty(domainModel.DomainUrl))
        {
            await Navigation.PushModalAsync(new Unavailable());
            return;
        }

        // new Uri throws UriFormatException when DomainUrl is not an absolute URI.
        var domainUri = new Uri(domainModel.DomainUrl);
        GlobalConstants.BaseUrl = domainUri.AbsoluteUri;
        var parts = domainUri.Host.Split(".");
        // Keeps the last two host labels and puts ApiPrefix in front, so host x.y.z gives
        // ApiPrefix.y.z/api with no scheme; the host needs at least two labels.
        GlobalConstants.ApiUrl = string.Join(".", new[] { GlobalConstants.ApiPrefix, parts[parts.Length - 2], parts[parts.Length - 1] }) + "/api";
        //check for latest app version before doing anything
        if (await CheckAppVersion())
            return;
        GenerateToken();//generate token .
        #region save analytics data
        // FirstLaunch stays in Preferences once set, so only the first run sends App_Installed and
        // every later run sends a usage-statistics update instead.
        if (!Preferences.ContainsKey("FirstLaunch"))
        {
            Preferences.Set("FirstLaunch", true);
            var analyticsRequest = new AppAnalyticsInsertRequest
            {
                DeviceId = _deviceService.GetDeviceId(),
                DeviceInfo = _deviceService.GetDeviceInfo(),
                EventType = "App_Installed",
                Platform = "Android"
            };
            _apiHelper.PostAsync(GlobalConstants.InsertAppAnalytics, JsonConvert.SerializeObject(analyticsRequest), "");
        }
        else
        {
            var statisticsRequest = new AppUsesStatisticsUpdateRequest
            {
                DeviceId = _deviceService.GetDeviceId()
            };
            _apiHelper.PostAsync(GlobalConstants.UpdateAppUserStatistics, JsonConvert.SerializeObject(statisticsRequest), "");
        }
        #endregion

        // With no stored user id there is nothing to unlock biometrically, so the credentials page
        // opens.
        var userId = await SecureStorage.GetAsync("userId");
        if (string.IsNullOrEmpty(userId))
        {
            await ShowToastAndNavigate(string.Empty);
            return;
        }
        // Asks the server whether this user has biometrics on; a null reply or a reply without
        // Data counts as off.
        var isUserBiometricsEnabled = await IsUserBiometricsEnabledAsync(userId);
        if (!isUserBiometricsEnabled)
        {
            await ShowToastAndNavigate(string.Empty);
            return;
        }
        // The server flag and a usable sensor are both required; with the flag on but no sensor
        // the user goes to Unavailable and storage is kept.
        var useFingerPrint = await _deviceService.IsBiometricAvailableAsync();
        if (isUserBiometricsEnabled && !useFingerPrint)
        {
            await Navigation.PushAsync(new Unavailable("Device is not secured. Please Secured the device to use OBVILIO", true));
            return;
        }
        image.IsVisible = true;
        var request = new AuthenticationRequest("Please authenticate to proceed", "Please authenticate using Face ID or Fingerprint")
        {
            Authenticators = Authenticator.Biometric,
            CancelTitle = "Cancel authentication",
            ConfirmationRequired = false
        };
        // A cancelled prompt and a failed one both reach the toast below, which clears storage so
        // the next launch goes straight to credentials.
        var response = await BiometricAuthentication.Current.AuthenticateAsync(request);
        if (response.IsSuccessful)
        {
            await HandleSuccessfulAuthentication(userId);
            return;
        }
        await ShowToastAndNavigate("Authentication Failed. You need to Enter Username and Password to use OBVILIO");
    }
    private async Task GenerateToken()
    {
        await CrossFirebaseCloudMessaging.Current.CheckIfValidAsync();
        var token = await CrossFirebaseCloudMessaging.Current.GetTokenAsync();
        var deviceId = _deviceService.GetDeviceId();
        var request = new AppDeviceTokenInsertRequest
        {
            DeviceId = deviceId,
            DeviceToken = token
        };
        await _apiHelper.PostAsync(GlobalConstants.InsertAppDeviceToken, JsonConvert.SerializeObject(request), "");
    }

    /// <summary>
    /// new Guid throws FormatException if the stored id is not a GUID string.
    /// </summary>
    private async Task<bool> IsUserBiometricsEnabledAsync(string userId)
    {
        var request = new CheckBiometricsEnabledRequest { UserId = new Guid(userId) };
        var response = await _apiHelper.PostAsync(GlobalConstants.CheckUserBiometricsEnabled, JsonConvert.SerializeObject(request), "");
        if (response != null)
        {
            var responseData = JsonConvert.DeserializeObject<CheckBiometricsEnabledResponse>(response);
            return responseData?.Data?.IsBiometricsEnabled ?? false;
        }
        return false;
    }

    /// <summary>
    /// Sends the stored access and refresh tokens for the user to the refresh endpoint and saves
    /// the returned pair; missing entries are sent as empty strings.
    /// </summary>
    private async Task HandleSuccessfulAuthentication(string userId)
    {
        var accessToken = await SecureStorage.GetAsync("token") ?? string.Empty;
        var refreshToken = await SecureStorage.GetAsync("refreshToken") ?? string.Empty;
        var refreshRequest = new RefreshTokenRequest { UserId = new Guid(userId), RefreshToken = refreshToken, ExpiredToken = accessToken };
        var refreshResponse = await _apiHelper.PostAsync(GlobalConstants.RefreshToken, JsonConvert.SerializeObject(refreshRequest), "");

        if (refreshResponse != null)
        {
            var responseData = JsonConvert.DeserializeObject<RefreshTokenResponse>(refreshResponse);
            // A reply without Data wipes storage and opens the credentials page with the
            // new-device toast.
            if (responseData?.Data != null)
            {
                await SecureStorage.SetAsync("token", responseData.Data.AccessToken);
                await SecureStorage.SetAsync("refreshToken", responseData.Data.RefreshToken);
            }
            else
            {
                SecureStorage.RemoveAll();
                await Toast.Make("Detected new Device please login again.", CommunityToolkit.Maui.Core.ToastDuration.Long).Show();
                await Navigation.PushAsync(new MainPage(true, false, true,null, _launchedViaIntent));
                return;
            }

        }
        // Also reached when the refresh call returns null, in which case the old tokens stay in
        // storage.
        await Navigation.PushAsync(new MainPage(true, true, false, userId, _launchedViaIntent));
    }

    /// <summary>
    /// Clearing SecureStorage first drops userId and tokens, so any later launch starts at the
    /// credentials page; an empty message skips the toast.
    /// </summary>
    private async Task ShowToastAndNavigate(string message)
    {
        SecureStorage.RemoveAll();
        if (!string.IsNullOrEmpty(message))
        {
            await Toast.Make(message, CommunityToolkit.Maui.Core.ToastDuration.Long).Show();
        }
        await Navigation.PushAsync(new MainPage(true, false, true,null,  _launchedViaIntent));
    }
    /// <summary>
    /// Returns true only after pushing UpdateApp, when the server reports an update and gives a
    /// non-empty URL; a null reply or missing field returns false and startup continues.
    /// </summary>
    private async Task<bool> CheckAppVersion()
    {
        var checkAppRequest = new CheckAppVersionRequest
        {
            CurrentAppVersion = AppInfo.VersionString
        };
        var response = await _apiHelper.PostAsync(GlobalConstants.CheckLatestAppVersion, JsonConvert.SerializeObject(checkAppRequest), "");
        if (response != null)
        {
            var appVersion = JsonConvert.DeserializeObject<AppVersionResponse>(response);
            if (appVersion != null && appVersion.Data?.IsUpdateAvailable == true && !string.IsNullOrEmpty(appVersion.Data.Url))
            {
                await Navigation.PushModalAsync(new UpdateApp(appVersion.Data.Url));
                return true;
            }
        }
        return false;
    }
} 
