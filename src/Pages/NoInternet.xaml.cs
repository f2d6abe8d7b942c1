/*
 * Lets the user retry from a no-connection page; each retry checks connectivity and, only when
 * online, pushes the biometric login page.
 */
using DralaRel.Platforms.Android.Helper.Implementation;

namespace DralaRel.Pages
{
    public partial class NoInternet : ContentPage
    {
        private readonly DeviceService _deviceService = new();
        public NoInternet()
        {
            InitializeComponent();
        }

        public async void OnRetry(object sender, EventArgs e)
        {
            bool isConnected = _deviceService.IsDeviceConnectToInternet();
            // When offline, the tap does nothing and the user stays on this page.
            if (isConnected)
            {
                await Navigation.PushAsync(new BiometricsLogin(false));
            }
        }
    }
}
