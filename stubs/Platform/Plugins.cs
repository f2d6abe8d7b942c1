// Stand-in for the plug-ins NuGet does not serve here: Plugin.Fingerprint, Maui.Biometric (its prompt waits for
// the finger on the stand-in phone's sensor) and CommunityToolkit.Maui (Toast, UseMauiCommunityToolkit).
using StandIn;

namespace Plugin.Fingerprint
{
    public interface IFingerprint
    {
        Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false);
    }

    public static class CrossFingerprint
    {
        public static IFingerprint Current { get; } = new Fingerprint();

        private class Fingerprint : IFingerprint
        {
            public Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false) =>
                Task.FromResult(Phone.Settings.BiometricsEnrolled || (allowAlternativeAuthentication && Phone.Settings.Secured));
        }
    }
}

namespace Maui.Biometric
{
    [Flags]
    public enum Authenticator { Biometric = 1, DeviceCredential = 2 }

    public class AuthenticationRequest(string title, string description)
    {
        public string Title => title;
        public string Description => description;
        public Authenticator Authenticators { get; set; }
        public string CancelTitle { get; set; }
        public bool ConfirmationRequired { get; set; }
    }

    public class AuthenticationResponse
    {
        public bool IsSuccessful { get; init; }
    }

    public interface IBiometric
    {
        Task<AuthenticationResponse> AuthenticateAsync(AuthenticationRequest request, CancellationToken token = default);
    }

    public static class BiometricAuthentication
    {
        public static IBiometric Current { get; } = new Prompt();

        /// <summary>The system's biometric prompt: it waits for the finger on the sensor (ok or failed) or Cancel.</summary>
        private class Prompt : IBiometric
        {
            public Task<AuthenticationResponse> AuthenticateAsync(AuthenticationRequest request, CancellationToken token = default)
            {
                var answer = new TaskCompletionSource<AuthenticationResponse>();
                Phone.ShowDialog("biometric prompt", request.Title, request.Description, new()
                {
                    ["finger ok"] = () => answer.SetResult(new AuthenticationResponse { IsSuccessful = true }),
                    ["finger failed"] = () => answer.SetResult(new AuthenticationResponse { IsSuccessful = false }),
                    [request.CancelTitle ?? "Cancel"] = () => answer.SetResult(new AuthenticationResponse { IsSuccessful = false }),
                });
                return answer.Task;
            }
        }
    }

    public static class BiometricAppBuilderExtensions
    {
        /// <summary>
        /// Registers nothing and returns the builder as given, as does UseMauiCommunityToolkit
        /// below, while the real extensions add their services.
        /// </summary>
        public static MauiAppBuilder UseBiometricAuthentication(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration { Short, Long }
}

namespace CommunityToolkit.Maui.Alerts
{
    public class Toast
    {
        private string _text;

        /// <summary>
        /// Duration and text size are ignored, and Show only prints the line and completes at once,
        /// with no toast on screen.
        /// </summary>
        public static Toast Make(string message, Core.ToastDuration duration = Core.ToastDuration.Short, double textSize = 14) =>
            new() { _text = message };

        public Task Show(CancellationToken token = default)
        {
            Phone.Show($"toast: {_text}");
            return Task.CompletedTask;
        }
    }
}
