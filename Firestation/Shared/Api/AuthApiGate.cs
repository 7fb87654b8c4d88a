/*
 * Wraps the identity server's OAuth2 and OpenID Connect endpoints through IdentityModel's clients,
 * covering password sign-in, token refresh, access-token revocation and user-info lookup, plus a
 * plain POST to the account forgot-password route. Each token call builds a fresh client from
 * AUTH_URL, an endpoint path and the fixed client credentials. The access token, refresh token and
 * last email are all read from the shared Identity. Sign-in and refresh turn a token response into
 * AuthData wrapped in an ApiResult, and user info becomes a UserModel. A 401 from user info is
 * pushed to the AccountUnauthorizedObservable so other code can react to a lost session.
 */
using System.Net.Http;
using IdentityModel.Client;
using System.Threading.Tasks;
using System.Net;
using LorneVex.Core.Mobile.Interfaces;
using Firestation.Shared.Models.Logic;
using LorneVex.Core.Mobile.Observables;
using System.Linq;

namespace Firestation.Shared.Api
{
    public class AuthApiGate
    {
        private static readonly string AUTH_URL = Api.AUTH_URL;
        private const string CLIENT_KEY = "<client-id>";
        private const string CLIENT_SECRET = "<client-secret>";
        private const string AUTH_SCOPES = "openid email profile offline_access firestation-api";
        private const string POSTFIX = "account/";
        private const string TOKEN_ENDPOINT = "connect/token";
        private const string TOKEN_REVOCATION = "connect/revocation";
        private const string USER_INFO_ENDPOINT = "connect/userinfo";


        /// <summary>
        /// Shared by every instance and used here only by ForgotPassRequest, since the other calls
        /// go through IdentityModel clients.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        private readonly Identity _identity;
        private readonly IAnalytics _analytics;
        private readonly AccountUnauthorizedObservable _unauthObs;

        public AuthApiGate(Identity identity, IAnalytics analytics, AccountUnauthorizedObservable unauthObs)
        {
            _identity = identity;
            _analytics = analytics;
            _unauthObs = unauthObs;
        }

        /// <summary>
        /// Resource-owner password grant; the offline_access scope in AUTH_SCOPES is the OpenID
        /// Connect scope that asks the server for a refresh token alongside the access token.
        /// </summary>
        public async Task<ApiResult<AuthData>> SignIn(string email, string password)
        {
            var client = new TokenClient(AUTH_URL + TOKEN_ENDPOINT, CLIENT_KEY, CLIENT_SECRET);
            var tokenResponse = await client.RequestResourceOwnerPasswordAsync(email, password, AUTH_SCOPES);

            if (tokenResponse.IsError)
            {
                // The HTTP reason phrase wins when there is one; otherwise the OAuth error code
                // from the response body is returned.
                return new ApiResult<AuthData>(tokenResponse.HttpErrorReason ?? tokenResponse.Error);
            }

            // AccessTokenExpiration holds the token's expires_in lifetime in seconds as the server
            // sent it, not an absolute time.
            return new ApiResult<AuthData>(new AuthData
            {
                AccessToken = tokenResponse.AccessToken,
                RefreshToken = tokenResponse.RefreshToken,
                Email = email,
                AccessTokenExpiration = tokenResponse.ExpiresIn
            });
        }

        public async Task<string> SignOut()
        {
            var client = new TokenRevocationClient(AUTH_URL + TOKEN_REVOCATION, CLIENT_KEY, CLIENT_SECRET);
            var accessToken = _identity.GetUserAccessToken();

            // With no token there is nothing to revoke, and the empty string is also what success
            // returns, so both read as done to the caller.
            if (accessToken == null)
                return string.Empty;

            // call revocation endpoint

            try
            {
                // Only the access token is sent for revocation; the refresh token held by Identity
                // is not touched here.
                var response = await client.RevokeAccessTokenAsync(accessToken);
                if (response.IsError)
                {
                    _analytics.TrackApiFailure("sign out", string.Empty, (int) response.HttpStatusCode,response.HttpErrorReason );

                    return response.HttpErrorReason;
                }
            }
            catch (System.Exception exception)
            {
                // Exceptions are logged and swallowed, so a network failure still falls through to
                // the empty-string result.
                _analytics.TrackException(exception);
            }
            return string.Empty;
        }

        public async Task<ApiResult<AuthData>> RefreshToken()
        {

            var client = new TokenClient(AUTH_URL + TOKEN_ENDPOINT, CLIENT_KEY, CLIENT_SECRET);
            // Uses the refresh token stored in Identity; the token endpoint replies with a new
            // pair, and both values are taken from that response.
            var tokenResponse = await client.RequestRefreshTokenAsync(_identity.GetUserRefreshToken());

            AuthData result = null;

            if (!tokenResponse.IsError)
            {
                // The token response carries no email, so the last email remembered by Identity is
                // copied in.
                result = new AuthData
                {
                    AccessToken = tokenResponse.AccessToken,
                    RefreshToken = tokenResponse.RefreshToken,
                    Email = _identity.GetLastEmail(),
                    AccessTokenExpiration = tokenResponse.ExpiresIn
                };
            }

            // On error the result stays null and the error text from the response is not passed
            // on.
            return new ApiResult<AuthData>(result);
        }

        public async Task<UserModel> LoadUserInfo()
        {
            var client = new UserInfoClient(AUTH_URL + USER_INFO_ENDPOINT);
            var userInfoResponse = await client.GetAsync(_identity.GetUserAccessToken());

            // The observer is notified first; the IsError check below still decides what is
            // returned.
            if (userInfoResponse.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                _unauthObs.Notify();
            }

            if (userInfoResponse.IsError)
            {
                _analytics.TrackApiFailure("user info", string.Empty, (int)userInfoResponse.HttpStatusCode, userInfoResponse.Error);
                return null;
            }

            var rolesResponse = userInfoResponse.TryGet("role");
            // An empty or missing role claim falls back to the single role "firestation:owner";
            // otherwise the space-separated claim is split and trimmed, so "a b" gives ["a","b"].
            // The "sub" claim must parse as a long, and a parse failure is not caught here.
            var result = new UserModel
            {
                Email = userInfoResponse.TryGet("email"),
                UserId = long.Parse(userInfoResponse.TryGet("sub")),
                FirstName = userInfoResponse.TryGet("given_name"),
                LastName = userInfoResponse.TryGet("family_name"),
                Roles = string.IsNullOrEmpty(rolesResponse) ? new []{ "firestation:owner"} : rolesResponse.Split(' ').Select(v => v.Trim()).ToArray(),
            };

            return result;
        }

        public async Task<ApiResult<bool?>> ForgotPassRequest(string email)
        {
            // The email is URL encoded, so a '+' or '&' in the address stays in it.
            var forgotRequest = "forgotpass?email=" + WebUtility.UrlEncode(email);

            // No Authorization header is sent, and exceptions from the send are not caught, so
            // they reach the caller.
            var request = new HttpRequestMessage(HttpMethod.Post, AUTH_URL + POSTFIX + forgotRequest);
            var response = await _httpClient.SendAsync(request);

            return new ApiResult<bool?>(response.IsSuccessStatusCode);
        }
    }
}
