// Stand-in for IdentityModel 3.x's client API (TokenClient, TokenRevocationClient, UserInfoClient),
// gone from the versions NuGet serves: plain OAuth2 form posts and JSON over HttpClient.
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace IdentityModel.Client
{
    public abstract class Response
    {
        public HttpStatusCode HttpStatusCode { get; protected set; }
        public string HttpErrorReason { get; protected set; }
        public string Error { get; protected set; }
        public JObject Json { get; protected set; }
        public bool IsError { get; protected set; }

        protected static readonly HttpClient Http = new HttpClient();

        /// <summary>A protocol error has an "error" in its JSON body; any other failure is an HTTP one.</summary>
        protected async Task Read(Task<HttpResponseMessage> send)
        {
            try
            {
                var response = await send.ConfigureAwait(false);
                HttpStatusCode = response.StatusCode;
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                try { Json = JObject.Parse(body); } catch { Json = null; }
                if (response.IsSuccessStatusCode) return;
                IsError = true;
                Error = (string)Json?["error"];
                if (Error == null) HttpErrorReason = response.ReasonPhrase;
            }
            catch (HttpRequestException e)
            {
                IsError = true;
                Error = e.Message;
            }
        }
    }

    public class TokenResponse : Response
    {
        public string AccessToken => (string)Json?["access_token"];
        public string RefreshToken => (string)Json?["refresh_token"];
        public int ExpiresIn => (int?)Json?["expires_in"] ?? 0;

        internal static async Task<TokenResponse> Post(string address, Dictionary<string, string> form)
        {
            var response = new TokenResponse();
            await response.Read(Http.PostAsync(address, new FormUrlEncodedContent(form)));
            return response;
        }
    }

    public class TokenClient
    {
        private readonly string _address;
        private readonly string _clientId;
        private readonly string _clientSecret;

        /// <summary>
        /// The client id and secret go in the form body here; IdentityModel 3's TokenClient sends
        /// them by default in a Basic authorization header.
        /// </summary>
        public TokenClient(string address, string clientId, string clientSecret)
        {
            _address = address;
            _clientId = clientId;
            _clientSecret = clientSecret;
        }

        public Task<TokenResponse> RequestResourceOwnerPasswordAsync(string userName, string password, string scope = null) =>
            TokenResponse.Post(_address, new Dictionary<string, string>
            {
                ["grant_type"] = "password", ["username"] = userName, ["password"] = password, ["scope"] = scope ?? "",
                ["client_id"] = _clientId, ["client_secret"] = _clientSecret
            });

        public Task<TokenResponse> RequestRefreshTokenAsync(string refreshToken) =>
            TokenResponse.Post(_address, new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token", ["refresh_token"] = refreshToken ?? "",
                ["client_id"] = _clientId, ["client_secret"] = _clientSecret
            });
    }

    public class TokenRevocationResponse : Response
    {
        internal Task Send(string address, Dictionary<string, string> form) => Read(Http.PostAsync(address, new FormUrlEncodedContent(form)));
    }

    public class TokenRevocationClient
    {
        private readonly string _address;
        private readonly string _clientId;
        private readonly string _clientSecret;

        public TokenRevocationClient(string address, string clientId, string clientSecret)
        {
            _address = address;
            _clientId = clientId;
            _clientSecret = clientSecret;
        }

        public async Task<TokenRevocationResponse> RevokeAccessTokenAsync(string token)
        {
            var response = new TokenRevocationResponse();
            await response.Send(_address, new Dictionary<string, string>
            {
                ["token"] = token, ["token_type_hint"] = "access_token", ["client_id"] = _clientId, ["client_secret"] = _clientSecret
            });
            return response;
        }
    }

    public class UserInfoResponse : Response
    {
        public string TryGet(string type) => Json?[type]?.ToString();

        internal Task Send(string address, string token)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, address);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token ?? "");
            return Read(Http.SendAsync(request));
        }
    }

    public class UserInfoClient
    {
        private readonly string _address;

        public UserInfoClient(string address) { _address = address; }

        public async Task<UserInfoResponse> GetAsync(string token)
        {
            var response = new UserInfoResponse();
            await response.Send(_address, token);
            return response;
        }
    }
}
