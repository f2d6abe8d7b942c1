/*
 * Request body with a device's id, device details, event type and platform for an analytics
 * insert.
 */
namespace DralaRel.Models.Request
{
    public class AppAnalyticsInsertRequest
    {
        public string DeviceId { get; set; }
        public string DeviceInfo { get; set; }
        public string EventType { get; set; }
        public string Platform { get; set; }
    }
}
