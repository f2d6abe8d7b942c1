/*
 * Request body that carries the installed app version string for comparison with the latest
 * version.
 */
namespace DralaRel.Models.Request
{
    public class CheckAppVersionRequest
    {
        public string CurrentAppVersion { get; set; }
    }
}
