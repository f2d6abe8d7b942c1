/*
 * Response shape whose Data carries the launch URL. The nested type has the same name as the
 * property that holds it.
 */
namespace DralaRel.Models.Response
{
    public class Launch9WicketResponse
    {
        public Data Data { get; set; }
    }

    public class Data
    {
        public string LaunchUrl { get; set; }
    }
}
