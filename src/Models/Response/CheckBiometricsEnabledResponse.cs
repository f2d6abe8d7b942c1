/*
 * Response shape whose Data wraps a single flag that says whether the user has biometrics enabled.
 */
namespace DralaRel.Models.Response
{
    public class CheckBiometricsEnabledResponse
    {
        public CheckBiometricsEnabledResponseData Data { get; set; }
    }
    public class CheckBiometricsEnabledResponseData
    {
        public bool IsBiometricsEnabled { get; set; }
    }
}
