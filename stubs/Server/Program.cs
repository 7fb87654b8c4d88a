// Stand-in for the Firestation backend and its identity server: the routes the app's API gates call, served from memory on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Firestation.Stub.Server
{
    /// <summary>
    /// Runs with `dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080`, or in a test
    /// process through Start. Settings (command line --Name=value or environment): urls,
    /// UsersFile, AccessTokenLifetimeSeconds (3600), CodeLifetimeSeconds (900).
    /// </summary>
    public static class Program
    {
        public const string DefaultUrl = "http://127.0.0.1:5080";

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNamingPolicy = null, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private static readonly JsonNodeOptions NodeOptions = new JsonNodeOptions { PropertyNameCaseInsensitive = true };

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>Starts a server in this process (port 0 picks a free one) and returns it running;
        /// BaseAddress tells where. Stop it with StopAsync or DisposeAsync.</summary>
        public static WebApplication Start(string url = "http://127.0.0.1:0", params string[] args)
        {
            var app = Build(new[] { "--urls", url }.Concat(args ?? new string[0]).ToArray());
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        /// <summary>The address a started server listens on, ending with '/'.</summary>
        public static string BaseAddress(WebApplication app)
        {
            var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses;
            var address = addresses?.FirstOrDefault() ?? app.Urls.First();
            return address.TrimEnd('/') + "/";
        }

        /// <summary>The store behind a server, for tests that look inside.</summary>
        public static State StateOf(WebApplication app) => app.Services.GetRequiredService<State>();

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
                builder.WebHost.UseUrls(DefaultUrl);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

            var config = builder.Configuration;
            builder.Services.AddSingleton(new State(
                ReadUsers(config["UsersFile"]),
                config.GetValue("AccessTokenLifetimeSeconds", 3600L),
                config.GetValue("CodeLifetimeSeconds", 900L)));

            var app = builder.Build();
            MapIdentity(app);
            MapApi(app);
            return app;
        }

        private static string ReadUsers(string path)
        {
            path = string.IsNullOrEmpty(path) ? Path.Combine(AppContext.BaseDirectory, "users.json") : path;
            if (File.Exists(path))
                return File.ReadAllText(path);
            using (var stream = typeof(Program).Assembly.GetManifestResourceStream("Firestation.Stub.Server.users.json"))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        // ------------------------------------------------------------------ identity server

        private static void MapIdentity(WebApplication app)
        {
            // grant_type=password (username, password) or refresh_token (refresh_token); client
            // credentials as form fields or basic auth.
            app.MapPost("/connect/token", async (HttpRequest req, State state) =>
            {
                if (!req.HasFormContentType)
                    return OAuthError(400, "invalid_request");
                var form = await req.ReadFormAsync();
                if (!ClientOk(req, form, state))
                    return OAuthError(401, "invalid_client");

                TokenPair pair;
                switch ((string)form["grant_type"])
                {
                    case "password":
                        pair = state.SignIn(form["username"], form["password"]);
                        break;
                    case "refresh_token":
                        pair = state.Refresh(form["refresh_token"]);
                        break;
                    default:
                        return OAuthError(400, "unsupported_grant_type");
                }
                if (pair == null)
                    return OAuthError(400, "invalid_grant");

                return JsonBody(new Dictionary<string, object>
                {
                    ["access_token"] = pair.AccessToken,
                    ["token_type"] = "Bearer",
                    ["expires_in"] = pair.ExpiresIn,
                    ["refresh_token"] = pair.RefreshToken,
                    ["scope"] = string.IsNullOrEmpty(form["scope"]) ? "openid email profile offline_access firestation-api" : (string)form["scope"]
                });
            });

            // token=...&token_type_hint=access_token|refresh_token; 200 also for an unknown token.
            app.MapPost("/connect/revocation", async (HttpRequest req, State state) =>
            {
                if (!req.HasFormContentType)
                    return OAuthError(400, "invalid_request");
                var form = await req.ReadFormAsync();
                if (!ClientOk(req, form, state))
                    return OAuthError(401, "invalid_client");
                if (string.IsNullOrEmpty(form["token"]))
                    return OAuthError(400, "invalid_request");
                state.Revoke(form["token"]);
                return Results.Ok();
            });

            Func<HttpRequest, State, IResult> userInfo = (req, state) =>
            {
                var account = state.AccountOf(Bearer(req));
                if (account == null)
                    return Unauthorized();
                var info = new Dictionary<string, object> { ["sub"] = account.Id.ToString() };
                if (!account.IsAnonymous)
                {
                    info["email"] = account.Email;
                    info["given_name"] = account.GivenName;
                    info["family_name"] = account.FamilyName;
                }
                info["role"] = account.Role;
                return JsonBody(info);
            };
            app.MapGet("/connect/userinfo", userInfo);
            app.MapPost("/connect/userinfo", userInfo);

            // 200 for a known e-mail (a reset would be sent), 404 otherwise; the body is empty.
            app.MapPost("/account/forgotpass", (HttpRequest req, State state) =>
            {
                string email = req.Query["email"];
                if (!state.IsKnownEmail(email))
                    return Results.NotFound();
                Console.WriteLine("[stub server] password reset requested for " + email);
                return Results.Ok();
            });
        }

        private static bool ClientOk(HttpRequest req, IFormCollection form, State state)
        {
            string id = form["client_id"];
            string secret = form["client_secret"];
            if (AuthenticationHeaderValue.TryParse(req.Headers.Authorization, out var header)
                && string.Equals(header.Scheme, "Basic", StringComparison.OrdinalIgnoreCase) && header.Parameter != null)
            {
                try
                {
                    var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter));
                    var colon = pair.IndexOf(':');
                    if (colon >= 0)
                    {
                        id = Uri.UnescapeDataString(pair.Substring(0, colon).Replace('+', ' '));
                        secret = Uri.UnescapeDataString(pair.Substring(colon + 1).Replace('+', ' '));
                    }
                }
                catch (FormatException)
                {
                    return false;
                }
            }
            return state.IsValidClient(id, secret);
        }

        // ------------------------------------------------------------------ backend API

        private static void MapApi(WebApplication app)
        {
            app.MapGet("/time", (State state) => state.TimeDown ? Results.StatusCode(503)
                : JsonBody(new Dictionary<string, object> { ["TimestampMs"] = State.NowMs() + state.TimeSkewMs }));

            // Body: JSON array of EventDbModel. Each EventId is stored once, under the caller.
            app.MapPost("/event", async (HttpRequest req, State state) =>
            {
                var account = state.AccountOf(Bearer(req));
                if (account == null)
                    return Unauthorized();
                var models = await ReadJson(req) as JsonArray;
                if (models == null)
                    return Error(400, "a JSON array of events is expected");

                var (processed, errors) = state.PostEvents(account, models);
                return JsonBody(new Dictionary<string, object>
                {
                    ["Ok"] = errors.Count == 0,
                    ["Processed"] = processed,
                    ["Errors"] = errors.Select(e => new Dictionary<string, object> { ["Type"] = e.Type, ["Message"] = e.Message }).ToList()
                });
            });

            // ?lastTimeStamp=T&appversion=V: the caller's events with Timestamp > T.
            app.MapGet("/event", (HttpRequest req, State state) =>
            {
                var account = state.AccountOf(Bearer(req));
                if (account == null)
                    return Unauthorized();
                long last = 0;
                if (!string.IsNullOrEmpty(req.Query["lastTimeStamp"]) && !long.TryParse(req.Query["lastTimeStamp"], out last))
                    return Error(400, "lastTimeStamp must be a number");
                return Results.Text(state.EventsOf(account, last).ToJsonString(Json), "application/json", Encoding.UTF8);
            });

            // ?firestationId&name&role&userProfileId[&phone], station owner only -> "CODE:expiryMs".
            app.MapGet("/member/code", (HttpRequest req, State state) =>
            {
                var account = state.AccountOf(Bearer(req));
                if (account == null)
                    return Unauthorized();
                long profileId = 0;
                if (!string.IsNullOrEmpty(req.Query["userProfileId"]) && !long.TryParse(req.Query["userProfileId"], out profileId))
                    return Error(400, "userProfileId must be a number");
                var (outcome, code) = state.IssueCode(account, req.Query["firestationId"], req.Query["name"], req.Query["role"], Phone(req.Query["phone"]), profileId);
                if (outcome != Outcome.Ok)
                    return Status(outcome);
                return JsonBody(code.Code + ":" + code.ExpiresMs);
            });

            // {"code": "..."} -> "token:profileId"; a caller with a token keeps its account.
            app.MapPost("/member/code", async (HttpRequest req, State state) =>
            {
                var body = await ReadJson(req) as JsonObject;
                var code = Text(body, "code");
                if (string.IsNullOrEmpty(code))
                    return Error(400, "code is missing");
                var (outcome, error, token, profileId) = state.RedeemCode(code, Bearer(req));
                if (outcome != Outcome.Ok)
                    return Error(outcome == Outcome.NotFound ? 404 : 400, error);
                return JsonBody(token + ":" + profileId);
            });

            app.MapGet("/member/fire-stations", (HttpRequest req, State state) =>
            {
                var account = state.AccountOf(Bearer(req));
                return account == null ? Unauthorized() : JsonBody(state.PairedStations(account));
            });

            app.MapGet("/member/fire-stations/anonym", (HttpRequest req, State state) =>
            {
                var account = state.AccountOf(req.Query["t"]);
                return account == null ? Unauthorized() : JsonBody(state.PairedStations(account));
            });

            app.MapPost("/member/unpair", async (HttpRequest req, State state) =>
            {
                var account = state.AccountOf(Bearer(req));
                if (account == null)
                    return Unauthorized();
                var body = await ReadJson(req) as JsonObject;
                return state.Unpair(account, Text(body, "FirestationId")) ? Results.Ok() : Results.NotFound();
            });

            app.MapPost("/member/unpair/anonym", async (HttpRequest req, State state) =>
            {
                var body = await ReadJson(req) as JsonObject;
                var account = state.AccountOf(Text(body, "t"));
                if (account == null)
                    return Unauthorized();
                return state.Unpair(account, Text(body, "FirestationId")) ? Results.Ok() : Results.NotFound();
            });

            // ?firestationId&userProfileId -> UserProfile of that member of the station.
            app.MapGet("/member/status", (HttpRequest req, State state) =>
            {
                var account = state.AccountOf(Bearer(req));
                if (account == null)
                    return Unauthorized();
                if (!long.TryParse(req.Query["userProfileId"], out var profileId))
                    return Error(400, "userProfileId must be a number");
                var (outcome, profile) = state.MemberProfile(account, req.Query["firestationId"], profileId);
                return outcome == Outcome.Ok ? JsonBody(profile) : Status(outcome);
            });

            app.MapGet("/member/email", (HttpRequest req, State state) =>
            {
                if (state.AccountOf(Bearer(req)) == null)
                    return Unauthorized();
                return UserResponse(state.FindByEmail(req.Query["email"]));
            });

            app.MapGet("/member/phone", (HttpRequest req, State state) =>
            {
                if (state.AccountOf(Bearer(req)) == null)
                    return Unauthorized();
                return UserResponse(state.FindByPhone(Phone(req.Query["phone"])));
            });

            // ?h=alarm hash&fid=station -> each member with its latest status for that alarm.
            app.MapGet("/member/alert/status", (HttpRequest req, State state) =>
            {
                var account = state.AccountOf(Bearer(req));
                if (account == null)
                    return Unauthorized();
                string hash = req.Query["h"];
                if (string.IsNullOrEmpty(hash))
                    return Error(400, "h is missing");
                var (outcome, members) = state.MemberStatuses(account, req.Query["fid"], hash);
                return outcome == Outcome.Ok ? JsonBody(members) : Status(outcome);
            });

            app.MapGet("/firestation/{id}/survey", (string id, HttpRequest req, State state) =>
            {
                var account = state.AccountOf(Bearer(req));
                if (account == null)
                    return Unauthorized();
                var (outcome, survey) = state.Survey(account, id);
                return outcome == Outcome.Ok ? JsonBody(survey) : Status(outcome);
            });
        }

        private static IResult UserResponse(Profile profile)
        {
            if (profile == null)
                return Results.NotFound();
            return JsonBody(new Dictionary<string, object>
            {
                ["AccountId"] = profile.UserId,
                ["FirstName"] = profile.FirstName,
                ["LastName"] = profile.LastName,
                ["Email"] = profile.Email,
                ["Phone"] = profile.Phone
            });
        }

        // ------------------------------------------------------------------ helpers

        private static string Bearer(HttpRequest req)
        {
            if (AuthenticationHeaderValue.TryParse(req.Headers.Authorization, out var header)
                && string.Equals(header.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase))
                return header.Parameter;
            return null;
        }

        /// <summary>The client puts phones in the query unescaped, so a leading '+' arrives as a space.</summary>
        private static string Phone(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            return value.StartsWith(" ") ? "+" + value.TrimStart() : value.Trim();
        }

        private static async Task<JsonNode> ReadJson(HttpRequest req)
        {
            using (var reader = new StreamReader(req.Body, Encoding.UTF8))
            {
                var text = await reader.ReadToEndAsync();
                try
                {
                    return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text, NodeOptions);
                }
                catch (JsonException)
                {
                    return null;
                }
            }
        }

        private static string Text(JsonObject body, string name)
        {
            var v = body?[name] as JsonValue;
            if (v == null)
                return null;
            return v.TryGetValue<string>(out var s) ? s : v.ToJsonString();
        }

        private static IResult JsonBody(object value, int status = 200)
            => Results.Text(JsonSerializer.Serialize(value, Json), "application/json", Encoding.UTF8, status);

        private static IResult OAuthError(int status, string error)
            => JsonBody(new Dictionary<string, object> { ["error"] = error }, status);

        private static IResult Error(int status, string message)
            => JsonBody(new Dictionary<string, object> { ["error"] = message }, status);

        private static IResult Unauthorized()
            => new UnauthorizedBearer();

        private static IResult Status(Outcome outcome)
        {
            switch (outcome)
            {
                case Outcome.NotFound: return Results.NotFound();
                case Outcome.Forbidden: return Results.StatusCode(403);
                case Outcome.BadRequest: return Results.BadRequest();
                default: return Results.Ok();
            }
        }

        /// <summary>401 with the Bearer challenge.</summary>
        private class UnauthorizedBearer : IResult
        {
            public Task ExecuteAsync(HttpContext httpContext)
            {
                httpContext.Response.StatusCode = 401;
                httpContext.Response.Headers.WWWAuthenticate = "Bearer";
                return Task.CompletedTask;
            }
        }
    }
}
