/*
 * Response shape whose Data says whether an update is available and gives the URL to download it
 * from.
 */
namespace DralaRel.Models.Response
{
    public class AppVersionResponse
    {
        public ApiVersionResponseData Data { get; set; }
    }
    public class ApiVersionResponseData
    {
        public bool IsUpdateAvailable { get; set; }
        public string Url { get; set; }
    }
}
