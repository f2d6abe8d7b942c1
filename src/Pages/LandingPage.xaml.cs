/*
 * Routes the app once, on first appearance: if DeviceService reports internet access it pushes the
 * biometric login page and passes on the intent-launch flag, otherwise it pushes the no-internet
 * page.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls;
using DralaRel.Models;
using DralaRel.Platforms.Android.Helper.Implementation;

namespace DralaRel.Pages;

public partial class LandingPage : ContentPage
{
	private readonly bool _launchedViaIntent;
	private readonly DeviceService _deviceService = new();
	private bool _hasNavigated;
	public LandingPage(bool launchedViaIntent = false)
	{
        InitializeComponent();
		_launchedViaIntent = launchedViaIntent;
    }

    protected override async void OnAppearing()
    {
        // OnAppearing fires again when a pushed page is popped, so this flag stops a second page
        // from being pushed.
        if (_hasNavigated)
        {
            return;
        }
        _hasNavigated = true;
        if (_deviceService.IsDeviceConnectToInternet())
        {
			await Navigation.PushAsync(new Pages.BiometricsLogin(_launchedViaIntent));
        }
        else
        {
            await Navigation.PushAsync(new Pages.NoInternet());
        }
    }
}
