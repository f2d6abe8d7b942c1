/*
 * Request body that pairs a device id with its device token for registration.
 */
namespace DralaRel.Models.Request
{
    public class AppDeviceTokenInsertRequest
    {
        public string DeviceId { get; set; }
        public string DeviceToken { get; set; }
    }
}
