/*
 * Builds the MAUI app with the community toolkit, biometric authentication, two OpenSans font
 * aliases and a custom Android WebView handler.
 */
using System.Net.Http;
using Android.OS;
using CommunityToolkit.Maui;
using Firebase;
using Maui.Biometric;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.LifecycleEvents;
using DralaRel.Helper;
using DralaRel.Platforms.Android.Controls;
using DralaRel.Platforms.Android.Helper.Implementation;
using DralaRel.Services.Implementations;

namespace DralaRel;

public static class MauiProgram
	{
		public static MauiApp CreateMauiApp()
		{
			var builder = MauiApp.CreateBuilder();
			builder.UseMauiApp<App>().UseMauiCommunityToolkit().UseBiometricAuthentication()
				.ConfigureFonts(fonts =>
				{
                       
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
					fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
				}).ConfigureLifecycleEvents(events => 
				{
                    // Firebase is initialized in each Android activity's OnCreate lifecycle event,
                    // using that activity as context.
                    events.AddAndroid(android => android.OnCreate((activity, _) => 
                    FirebaseApp.InitializeApp(activity)));

                }).ConfigureMauiHandlers(handlers =>
				{
					handlers.AddHandler<Microsoft.Maui.Controls.WebView, AndroidWebViewHandler>();
				});
			
			// The container holds one shared instance of each service. CrashlyticsService and
			// DeviceService objects created with new, as in App, are separate from these.
			builder.Services.AddSingleton<HttpClient>();
			builder.Services.AddSingleton<ApiHelper>();
			builder.Services.AddSingleton<FirebaseService>();
			builder.Services.AddSingleton<DeviceService>();
			builder.Services.AddSingleton<CrashlyticsService>();
			
			
			return builder.Build();
		}
	}
