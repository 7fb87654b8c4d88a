/*
 * A plain holder for access and refresh tokens, an email and the access token's expiration value.
 */
namespace Firestation.Shared.Models.Logic
{
    public class AuthData
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string Email { get; set; }
        public long AccessTokenExpiration { get; set; }
    }
}
