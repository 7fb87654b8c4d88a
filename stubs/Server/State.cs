// Stand-in for the Firestation backend's and identity server's storage: accounts, tokens, stations, member codes, pairings and events, in memory for one run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Firestation.Stub.Server
{
    public enum Outcome { Ok, BadRequest, Forbidden, NotFound }

    /// <summary>An account: a user of the users file (signs in with e-mail and password) or an
    /// anonymous one created when a phone redeems a member code.</summary>
    public class Account
    {
        public long Id { get; set; }
        public bool IsAnonymous { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
        public string Role { get; set; }
        /// <summary>The person this account acts as (the member's user profile).</summary>
        public long ProfileId { get; set; }
    }

    /// <summary>A person, in the shape of the client's UserProfile. Id and UserId are the same number.</summary>
    public class Profile
    {
        public long Id { get; set; }
        public long UserId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
    }

    public class Station
    {
        public string EntityId { get; set; }
        public string Name { get; set; }
        public long OwnerAccountId { get; set; }
    }

    public class MemberCode
    {
        public string Code { get; set; }
        public string StationId { get; set; }
        public string Name { get; set; }
        public string Role { get; set; }
        public string Phone { get; set; }
        public long UserProfileId { get; set; }
        public long ExpiresMs { get; set; }
        public bool Used { get; set; }
    }

    /// <summary>A member paired with a station: which account (phone) and which profile.</summary>
    public class Pairing
    {
        public string StationId { get; set; }
        public long AccountId { get; set; }
        public long ProfileId { get; set; }
        public string Name { get; set; }
        public string Role { get; set; }
        public string Phone { get; set; }
    }

    public class StoredEvent
    {
        public long Seq { get; set; }
        public long AccountId { get; set; }
        public string EventId { get; set; }
        public string EventType { get; set; }
        public long Timestamp { get; set; }
        /// <summary>The EventDbModel as posted; Data stays as it came.</summary>
        public JsonObject Model { get; set; }
    }

    public class TokenPair
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public long ExpiresIn { get; set; }
    }

    /// <summary>Everything the server knows during one run. Every public method takes the one lock.</summary>
    public class State
    {
        private static readonly JsonNodeOptions NodeOptions = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
        private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        private readonly object _lock = new object();
        private readonly Dictionary<long, Account> _accounts = new Dictionary<long, Account>();
        private readonly Dictionary<long, Profile> _profiles = new Dictionary<long, Profile>();
        private readonly Dictionary<string, string> _clients = new Dictionary<string, string>();
        private readonly Dictionary<string, (long AccountId, long ExpiresMs)> _accessTokens = new Dictionary<string, (long, long)>();
        private readonly Dictionary<string, long> _refreshTokens = new Dictionary<string, long>();
        private readonly Dictionary<string, Station> _stations = new Dictionary<string, Station>();
        private readonly Dictionary<string, MemberCode> _codes = new Dictionary<string, MemberCode>();
        private readonly List<Pairing> _pairings = new List<Pairing>();
        private readonly List<StoredEvent> _events = new List<StoredEvent>();
        private readonly Dictionary<string, StoredEvent> _eventsById = new Dictionary<string, StoredEvent>();
        private long _nextId = 1000;
        private long _nextSeq = 1;

        public long AccessTokenLifetimeSeconds { get; }
        public long CodeLifetimeSeconds { get; }

        /// <summary>For tests of the client's clock handling: how far GET time runs ahead of this
        /// machine's clock (ms), and whether GET time fails (503).</summary>
        public long TimeSkewMs { get; set; }
        public bool TimeDown { get; set; }

        public State(string usersJson, long accessTokenLifetimeSeconds, long codeLifetimeSeconds)
        {
            AccessTokenLifetimeSeconds = accessTokenLifetimeSeconds;
            CodeLifetimeSeconds = codeLifetimeSeconds;

            var doc = JsonNode.Parse(usersJson, NodeOptions, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            foreach (var c in (doc["clients"] as JsonArray) ?? new JsonArray())
            {
                _clients[Str(c, "client_id")] = Str(c, "client_secret") ?? string.Empty;
            }
            foreach (var u in (doc["users"] as JsonArray) ?? new JsonArray())
            {
                var id = Long(u, "id");
                _accounts[id] = new Account
                {
                    Id = id,
                    Email = Str(u, "email"),
                    Password = Str(u, "password"),
                    GivenName = Str(u, "given_name"),
                    FamilyName = Str(u, "family_name"),
                    Role = Str(u, "role"),
                    ProfileId = id
                };
                _profiles[id] = new Profile { Id = id, UserId = id, FirstName = Str(u, "given_name"), LastName = Str(u, "family_name"), Email = Str(u, "email"), Phone = Str(u, "phone") };
                _nextId = Math.Max(_nextId, id + 1);
            }
        }

        public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // ---------------------------------------------------------------- identity

        public bool IsValidClient(string clientId, string clientSecret)
        {
            lock (_lock)
            {
                return clientId != null && _clients.TryGetValue(clientId, out var secret) && secret == (clientSecret ?? string.Empty);
            }
        }

        /// <summary>Resource owner password grant; null for an unknown e-mail or a wrong password.</summary>
        public TokenPair SignIn(string email, string password)
        {
            lock (_lock)
            {
                var account = _accounts.Values.FirstOrDefault(a => !a.IsAnonymous && SameEmail(a.Email, email));
                if (account == null || account.Password != password)
                    return null;
                return IssueTokens(account.Id);
            }
        }

        /// <summary>Refresh grant: the refresh token is used up and a new pair issued; null for an unknown one.</summary>
        public TokenPair Refresh(string refreshToken)
        {
            lock (_lock)
            {
                if (refreshToken == null || !_refreshTokens.TryGetValue(refreshToken, out var accountId))
                    return null;
                _refreshTokens.Remove(refreshToken);
                return IssueTokens(accountId);
            }
        }

        /// <summary>Forgets the token, access or refresh; unknown tokens are no error (RFC 7009).</summary>
        public void Revoke(string token)
        {
            lock (_lock)
            {
                if (token == null)
                    return;
                _accessTokens.Remove(token);
                _refreshTokens.Remove(token);
            }
        }

        /// <summary>The account of a live access token, or null.</summary>
        public Account AccountOf(string accessToken)
        {
            lock (_lock)
            {
                if (string.IsNullOrEmpty(accessToken) || !_accessTokens.TryGetValue(accessToken, out var t))
                    return null;
                if (t.ExpiresMs < NowMs())
                {
                    _accessTokens.Remove(accessToken);
                    return null;
                }
                return _accounts.TryGetValue(t.AccountId, out var a) ? a : null;
            }
        }

        public bool IsKnownEmail(string email)
        {
            lock (_lock)
            {
                return _accounts.Values.Any(a => !a.IsAnonymous && SameEmail(a.Email, email));
            }
        }

        private TokenPair IssueTokens(long accountId)
        {
            var pair = new TokenPair { AccessToken = NewToken(), RefreshToken = NewToken(), ExpiresIn = AccessTokenLifetimeSeconds };
            _accessTokens[pair.AccessToken] = (accountId, NowMs() + AccessTokenLifetimeSeconds * 1000);
            _refreshTokens[pair.RefreshToken] = accountId;
            return pair;
        }

        // ---------------------------------------------------------------- events

        /// <summary>Stores each event once per EventId under the account; station and member events
        /// of a signed-in user take effect. Returns how many were taken and the errors.</summary>
        public (int Processed, List<(string Type, string Message)> Errors) PostEvents(Account account, JsonArray models)
        {
            var errors = new List<(string, string)>();
            var processed = 0;
            lock (_lock)
            {
                foreach (var node in models)
                {
                    if (!(node is JsonObject model))
                    {
                        errors.Add(("BadEvent", "not a JSON object"));
                        continue;
                    }
                    var eventId = Str(model, "EventId");
                    if (string.IsNullOrEmpty(eventId))
                    {
                        errors.Add(("BadEvent", "EventId is missing"));
                        continue;
                    }
                    if (_eventsById.TryGetValue(eventId, out var known))
                    {
                        if (known.AccountId == account.Id)
                            processed++;
                        else
                            errors.Add(("Conflict", "event " + eventId + " belongs to another account"));
                        continue;
                    }

                    var stored = new StoredEvent
                    {
                        Seq = _nextSeq++,
                        AccountId = account.Id,
                        EventId = eventId,
                        EventType = Str(model, "EventType"),
                        Timestamp = Long(model, "Timestamp"),
                        Model = (JsonObject)JsonNode.Parse(model.ToJsonString(), NodeOptions)
                    };
                    _events.Add(stored);
                    _eventsById[eventId] = stored;
                    Apply(account, stored);
                    processed++;
                }
            }
            return (processed, errors);
        }

        /// <summary>The account's events newer than the time, oldest first, as EventDbModel JSON.</summary>
        public JsonArray EventsOf(Account account, long lastTimeStamp)
        {
            lock (_lock)
            {
                var result = new JsonArray();
                foreach (var e in _events.Where(x => x.AccountId == account.Id && x.Timestamp > lastTimeStamp).OrderBy(x => x.Timestamp).ThenBy(x => x.Seq))
                {
                    var model = (JsonObject)JsonNode.Parse(e.Model.ToJsonString(), NodeOptions);
                    Put(model, "Id", e.Seq);
                    if (Long(model, "AccountId") == 0)
                        Put(model, "AccountId", account.Id);
                    // On the server it is synced; on the device that pulls it, not yet applied.
                    Put(model, "IsSyncOnServer", true);
                    Put(model, "IsSyncLocaly", false);
                    result.Add(model);
                }
                return result;
            }
        }

        private void Apply(Account account, StoredEvent e)
        {
            var data = DataOf(e.Model);
            var entityId = Str(e.Model, "EntityId");
            switch (e.EventType)
            {
                case "FirestationCreated":
                case "FirestationUpdated":
                    if (account.IsAnonymous || string.IsNullOrEmpty(entityId))
                        return;
                    if (_stations.TryGetValue(entityId, out var station))
                    {
                        if (station.OwnerAccountId == account.Id)
                            station.Name = Str(data, "Name") ?? station.Name;
                    }
                    else
                    {
                        _stations[entityId] = new Station { EntityId = entityId, Name = Str(data, "Name") ?? string.Empty, OwnerAccountId = account.Id };
                    }
                    return;
                case "MemberAdded":
                case "MemberUpdated":
                case "MemberDeleted":
                {
                    // The event names its station by the owner's local row id, which the server does not
                    // know; the member is found by profile among the pairings of the owner's stations.
                    var profileId = Long(data, "UserProfileId");
                    if (account.IsAnonymous || profileId <= 0)
                        return;
                    var owned = OwnedPairings(account.Id).Where(p => p.ProfileId == profileId).ToList();
                    if (e.EventType == "MemberDeleted")
                    {
                        foreach (var p in owned)
                            _pairings.Remove(p);
                        return;
                    }
                    foreach (var p in owned)
                    {
                        p.Name = NonEmpty(Str(data, "Name"), p.Name);
                        p.Role = NonEmpty(Str(data, "Role"), p.Role);
                        p.Phone = NonEmpty(Str(data, "Phone"), p.Phone);
                    }
                    return;
                }
                case "UserProfileUpdated":
                    if (_profiles.TryGetValue(account.ProfileId, out var profile))
                    {
                        profile.FirstName = NonEmpty(Str(data, "FirstName"), profile.FirstName);
                        profile.LastName = NonEmpty(Str(data, "LastName"), profile.LastName);
                        profile.Email = NonEmpty(Str(data, "Email"), profile.Email);
                        profile.Phone = NonEmpty(Str(data, "Phone"), profile.Phone);
                    }
                    return;
            }
        }

        private IEnumerable<Pairing> OwnedPairings(long ownerId)
        {
            return _pairings.Where(p => _stations.TryGetValue(p.StationId, out var s) && s.OwnerAccountId == ownerId);
        }

        // ---------------------------------------------------------------- member codes and pairings

        /// <summary>A one-time code for joining the station, issued to its owner only.</summary>
        public (Outcome Outcome, MemberCode Code) IssueCode(Account account, string stationId, string name, string role, string phone, long userProfileId)
        {
            lock (_lock)
            {
                if (string.IsNullOrEmpty(stationId) || !_stations.TryGetValue(stationId, out var station))
                    return (Outcome.NotFound, null);
                if (station.OwnerAccountId != account.Id)
                    return (Outcome.Forbidden, null);

                string code;
                do
                {
                    var chars = new char[6];
                    for (var i = 0; i < chars.Length; i++)
                        chars[i] = CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)];
                    code = new string(chars);
                } while (_codes.ContainsKey(code));

                var issued = new MemberCode
                {
                    Code = code,
                    StationId = stationId,
                    Name = name,
                    Role = role,
                    Phone = phone,
                    UserProfileId = userProfileId,
                    ExpiresMs = NowMs() + CodeLifetimeSeconds * 1000
                };
                _codes[code] = issued;
                return (Outcome.Ok, issued);
            }
        }

        /// <summary>Redeems an unused, unexpired code: the caller's account (or a new anonymous one)
        /// is paired with the code's station. Returns the account's token and profile id.</summary>
        public (Outcome Outcome, string Error, string Token, long ProfileId) RedeemCode(string code, string callerToken)
        {
            lock (_lock)
            {
                var key = (code ?? string.Empty).Trim().ToUpperInvariant();
                if (!_codes.TryGetValue(key, out var memberCode) || memberCode.Used)
                    return (Outcome.NotFound, "invalid_code", null, 0);
                if (memberCode.ExpiresMs < NowMs())
                    return (Outcome.BadRequest, "expired_code", null, 0);
                if (!_stations.ContainsKey(memberCode.StationId))
                    return (Outcome.NotFound, "unknown_station", null, 0);
                memberCode.Used = true;

                var caller = LiveAccount(callerToken);
                string token;
                if (caller != null)
                {
                    token = callerToken;
                }
                else
                {
                    var id = _nextId++;
                    long profileId;
                    if (memberCode.UserProfileId > 0 && _profiles.ContainsKey(memberCode.UserProfileId))
                    {
                        profileId = memberCode.UserProfileId;
                    }
                    else
                    {
                        profileId = id;
                        _profiles[id] = new Profile { Id = id, UserId = id, FirstName = memberCode.Name, Phone = memberCode.Phone };
                    }
                    caller = new Account { Id = id, IsAnonymous = true, Role = "firestation:member", ProfileId = profileId };
                    _accounts[id] = caller;
                    token = NewToken();
                    // A paired phone has no refresh token, so its token does not expire.
                    _accessTokens[token] = (id, long.MaxValue);
                }

                var pairing = _pairings.FirstOrDefault(p => p.StationId == memberCode.StationId && p.AccountId == caller.Id);
                if (pairing == null)
                {
                    pairing = new Pairing { StationId = memberCode.StationId, AccountId = caller.Id };
                    _pairings.Add(pairing);
                }
                pairing.ProfileId = caller.ProfileId;
                pairing.Name = NonEmpty(memberCode.Name, pairing.Name);
                pairing.Role = NonEmpty(memberCode.Role, pairing.Role);
                pairing.Phone = NonEmpty(memberCode.Phone, pairing.Phone);
                return (Outcome.Ok, null, token, caller.ProfileId);
            }
        }

        /// <summary>Stations the account is paired with: station id to name.</summary>
        public Dictionary<string, string> PairedStations(Account account)
        {
            lock (_lock)
            {
                var result = new Dictionary<string, string>();
                foreach (var p in _pairings.Where(p => p.AccountId == account.Id))
                {
                    if (_stations.TryGetValue(p.StationId, out var s))
                        result[s.EntityId] = s.Name;
                }
                return result;
            }
        }

        public bool Unpair(Account account, string stationId)
        {
            lock (_lock)
            {
                return _pairings.RemoveAll(p => p.AccountId == account.Id && p.StationId == stationId) > 0;
            }
        }

        /// <summary>The profile of a member of the station; the caller must own or be paired with it.</summary>
        public (Outcome Outcome, Profile Profile) MemberProfile(Account account, string stationId, long profileId)
        {
            lock (_lock)
            {
                var access = Access(account, stationId);
                if (access != Outcome.Ok)
                    return (access, null);
                if (!_pairings.Any(p => p.StationId == stationId && p.ProfileId == profileId) || !_profiles.TryGetValue(profileId, out var profile))
                    return (Outcome.NotFound, null);
                return (Outcome.Ok, Copy(profile));
            }
        }

        public Profile FindByEmail(string email)
        {
            lock (_lock)
            {
                var p = _profiles.Values.FirstOrDefault(x => SameEmail(x.Email, email));
                return p == null ? null : Copy(p);
            }
        }

        public Profile FindByPhone(string phone)
        {
            lock (_lock)
            {
                var digits = Digits(phone);
                if (digits.Length == 0)
                    return null;
                var p = _profiles.Values.FirstOrDefault(x => Digits(x.Phone) == digits);
                return p == null ? null : Copy(p);
            }
        }

        /// <summary>Each member of the station with its latest MemberStatusChanged for the alarm hash
        /// (or, with no hash, its latest one at all).</summary>
        public (Outcome Outcome, List<Dictionary<string, object>> Members) MemberStatuses(Account account, string stationId, string hash)
        {
            lock (_lock)
            {
                var access = Access(account, stationId);
                if (access != Outcome.Ok)
                    return (access, null);

                var list = new List<Dictionary<string, object>>();
                foreach (var p in _pairings.Where(x => x.StationId == stationId).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                {
                    var last = _events
                        .Where(e => e.EventType == "MemberStatusChanged"
                                    && _accounts.TryGetValue(e.AccountId, out var a) && a.ProfileId == p.ProfileId
                                    && (hash == null || Str(DataOf(e.Model), "Hash") == hash))
                        .OrderBy(e => e.Timestamp).ThenBy(e => e.Seq)
                        .LastOrDefault();
                    var data = last == null ? null : DataOf(last.Model);
                    list.Add(new Dictionary<string, object>
                    {
                        ["UserProfileId"] = p.ProfileId,
                        ["Name"] = p.Name,
                        ["Role"] = p.Role,
                        ["Phone"] = p.Phone,
                        ["Status"] = data?["Status"]?.DeepClone() ?? JsonValue.Create(0),
                        ["GpsLat"] = data?["GpsLat"]?.DeepClone() ?? JsonValue.Create(0.0),
                        ["GpsLng"] = data?["GpsLng"]?.DeepClone() ?? JsonValue.Create(0.0),
                        ["Hash"] = data == null ? null : Str(data, "Hash"),
                        ["Timestamp"] = last?.Timestamp ?? 0
                    });
                }
                return (Outcome.Ok, list);
            }
        }

        public (Outcome Outcome, Dictionary<string, object> Survey) Survey(Account account, string stationId)
        {
            var (outcome, members) = MemberStatuses(account, stationId, null);
            if (outcome != Outcome.Ok)
                return (outcome, null);
            lock (_lock)
            {
                var station = _stations[stationId];
                return (Outcome.Ok, new Dictionary<string, object>
                {
                    ["FirestationId"] = station.EntityId,
                    ["Name"] = station.Name,
                    ["Members"] = members
                });
            }
        }

        /// <summary>Read access to a station: its owner and its paired members.</summary>
        private Outcome Access(Account account, string stationId)
        {
            if (string.IsNullOrEmpty(stationId) || !_stations.TryGetValue(stationId, out var station))
                return Outcome.NotFound;
            if (station.OwnerAccountId == account.Id || _pairings.Any(p => p.StationId == stationId && p.AccountId == account.Id))
                return Outcome.Ok;
            return Outcome.Forbidden;
        }

        private Account LiveAccount(string token)
        {
            if (string.IsNullOrEmpty(token) || !_accessTokens.TryGetValue(token, out var t) || t.ExpiresMs < NowMs())
                return null;
            return _accounts.TryGetValue(t.AccountId, out var a) ? a : null;
        }

        // ---------------------------------------------------------------- helpers

        private static string NewToken() => Guid.NewGuid().ToString("N");

        private static Profile Copy(Profile p) => new Profile { Id = p.Id, UserId = p.UserId, FirstName = p.FirstName, LastName = p.LastName, Email = p.Email, Phone = p.Phone };

        private static string NonEmpty(string value, string fallback) => string.IsNullOrEmpty(value) ? fallback : value;

        private static string Digits(string phone) => new string((phone ?? string.Empty).Where(char.IsDigit).ToArray());

        /// <summary>Compares e-mails ignoring case.</summary>
        public static bool SameEmail(string a, string b)
        {
            if (a == null || b == null)
                return false;
            return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The event's Data as an object; a JSON string holding an object is read too.</summary>
        private static JsonObject DataOf(JsonObject model)
        {
            var data = model["Data"];
            if (data is JsonObject o)
                return o;
            if (data is JsonValue v && v.TryGetValue<string>(out var text))
            {
                try
                {
                    return JsonNode.Parse(text, NodeOptions) as JsonObject ?? new JsonObject(NodeOptions);
                }
                catch (JsonException)
                {
                }
            }
            return new JsonObject(NodeOptions);
        }

        private static void Put(JsonObject o, string name, JsonNode value)
        {
            var existing = o.Select(kv => kv.Key).FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
            o[existing ?? name] = value;
        }

        private static string Str(JsonNode node, string name)
        {
            var v = (node as JsonObject)?[name] as JsonValue;
            if (v == null)
                return null;
            if (v.TryGetValue<string>(out var s))
                return s;
            return v.ToJsonString();
        }

        private static long Long(JsonNode node, string name)
        {
            var v = (node as JsonObject)?[name] as JsonValue;
            if (v == null)
                return 0;
            if (v.TryGetValue<long>(out var l))
                return l;
            if (v.TryGetValue<double>(out var d))
                return (long)d;
            if (v.TryGetValue<string>(out var s) && long.TryParse(s, out l))
                return l;
            return 0;
        }
    }
}
