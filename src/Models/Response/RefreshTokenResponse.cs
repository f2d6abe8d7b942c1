/*
 * Response shape whose Data carries a new access token and refresh token, together with the user's
 * id and name. UserId is a string here, while the request sends it as a Guid.
 */
namespace DralaRel.Models.Response
{
    public class RefreshTokenResponse
    {
        public RefreshTokenResponseData Data { get; set; }
    }
    public class RefreshTokenResponseData
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
    }
}
