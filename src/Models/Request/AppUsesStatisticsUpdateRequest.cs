/*
 * Request body that names the device whose usage statistics should be updated.
 */
namespace DralaRel.Models.Request
{
    public class AppUsesStatisticsUpdateRequest
    {
        public string DeviceId { get; set; }
    }
}
