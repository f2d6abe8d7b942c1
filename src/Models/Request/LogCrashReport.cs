/*
 * Request body for a crash report. Platform defaults to "Android", and the other fields are null
 * unless set.
 */
namespace DralaRel.Models.Request
{
    public class LogCrashReport
    {
        public string DeviceId { get; set; } = null;
        public string DeviceInfo { get; set; } = null;
        public string CrashReason { get; set; } = null;
        public string CrashStackTrace { get; set; }
        public string Platform { get; set; } = "Android";
    }
}
