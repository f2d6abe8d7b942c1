/*
 * Request body with the user's Guid, the expired access token and the refresh token.
 */
using System;

namespace DralaRel.Models.Request
{
    public class RefreshTokenRequest
    {
        public Guid UserId { get; set; }
        public string ExpiredToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
