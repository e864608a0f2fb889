// Stand-in for the Steam client process behind the Steam API: who is signed in, friends, rich presence, lobbies and
// invitations (small JSON files in one shared folder, <temp>/hauntfall-standin-steam/, that every game process on this machine
// reads and writes), the callback queue that SteamAPI.RunCallbacks drains, and the relay that carries
// SteamNetworkingMessages between processes over loopback UDP. Nothing in it talks to Valve.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Steamworks
{
    internal interface ICallbackTarget { void Dispatch(object payload); }
    internal interface ICallResultTarget { void Complete(object payload, bool ioFailure); }

    // users/<steamid>.json: one per signed-in game process
    internal sealed class UserRecord
    {
        public ulong Id; public string Name; public int Pid; public long Started; public int Port; public uint AppId;
        public Dictionary<string, string> Rich = new Dictionary<string, string>();
    }
    // lobbies/<lobbyid>.json
    internal sealed class LobbyRecord
    {
        public ulong Id; public ulong Owner; public int Type; public int Max; public bool Joinable = true;
        public List<ulong> Members = new List<ulong>();
        public Dictionary<string, string> Data = new Dictionary<string, string>();
        internal LobbyRecord Clone()
        {
            return new LobbyRecord { Id = Id, Owner = Owner, Type = Type, Max = Max, Joinable = Joinable, Members = new List<ulong>(Members), Data = new Dictionary<string, string>(Data) };
        }
    }
    // invites/<to>-<from>-<ticks>.json, deleted by the invitee when picked up
    internal sealed class InviteRecord { public ulong From; public ulong To; public ulong Lobby; public uint AppId; public long Sent; }

    internal static class SteamClient
    {
        internal const ulong IndividualBase = 0x0110000100000000UL, LobbyBase = 0x0186000000000000UL;
        const uint Entered = 1, Left = 2, Disconnected = 4;
        const long PollMs = 100, LivenessMs = 1000;

        internal static bool Ready;
        internal static ulong Me;
        internal static string Name = "";
        internal static uint AppId;

        static string usersDir, lobbiesDir, invitesDir, lockPath;
        static UserRecord self;
        static long selfStarted;
        static bool exitHooked;
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static long lastPoll = -PollMs;
        static bool pollSoon;
        static readonly JsonSerializerOptions json = new JsonSerializerOptions { IncludeFields = true };

        static readonly Dictionary<ulong, UserRecord> users = new Dictionary<ulong, UserRecord>();   // other signed-in users = friends
        static readonly List<ulong> friendOrder = new List<ulong>();
        static readonly Dictionary<ulong, string> knownNames = new Dictionary<ulong, string>();
        static readonly Dictionary<ulong, LobbyRecord> lobbies = new Dictionary<ulong, LobbyRecord>(); // every lobby in the folder
        static readonly Dictionary<ulong, LobbyRecord> joined = new Dictionary<ulong, LobbyRecord>();  // my lobbies, as last reported
        static readonly Dictionary<string, KeyValuePair<bool, long>> liveness = new Dictionary<string, KeyValuePair<bool, long>>();

        struct Pending { public Type Type; public object Payload; public ulong Call; public bool IoFailure; }
        static readonly Queue<Pending> queue = new Queue<Pending>();
        static readonly Dictionary<Type, List<ICallbackTarget>> callbacks = new Dictionary<Type, List<ICallbackTarget>>();
        static readonly Dictionary<ulong, ICallResultTarget> callResults = new Dictionary<ulong, ICallResultTarget>();
        static ulong nextCall;

        // ---- sign-in -------------------------------------------------------------------------------------------------------
        internal static uint EnvironmentAppId()
        {
            string text = Environment.GetEnvironmentVariable("SteamAppId");
            return text != null && uint.TryParse(text.Trim(), out uint id) ? id : 0;
        }

        static string PersonaFromEnvironment()
        {
            string name = Environment.GetEnvironmentVariable("HAUNTFALL_STANDIN_STEAM_USER");
            if (string.IsNullOrWhiteSpace(name)) name = Environment.UserName;
            if (string.IsNullOrWhiteSpace(name)) name = "player";
            return name.Trim();
        }

        /// <summary>Individual-account SteamID64 from a stable 32-bit FNV-1a hash of the persona name.</summary>
        internal static ulong DeriveSteamId(string name)
        {
            // Two different persona names can hash to the same id, and the id changes whenever the
            // name changes, unlike Steam, where Steam assigns the account id and it stays fixed
            // when the persona name changes.
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(name)) { hash ^= b; hash *= 16777619; }
            if (hash == 0) hash = 1;
            return IndividualBase | hash;
        }

        internal static bool Init(out string error)
        {
            error = "";
            if (Ready) return true;
            uint app = EnvironmentAppId();
            if (app == 0)
            {
                error = "No Steam App ID: the SteamAppId environment variable is not set (steam_appid.txt or the development app ID supplies it).";
                return false;
            }
            string name = PersonaFromEnvironment();
            ulong id = DeriveSteamId(name);
            string root = Path.Combine(Path.GetTempPath(), "hauntfall-standin-steam");
            usersDir = Path.Combine(root, "users"); lobbiesDir = Path.Combine(root, "lobbies"); invitesDir = Path.Combine(root, "invites");
            lockPath = Path.Combine(root, "lock");
            try
            {
                Directory.CreateDirectory(usersDir); Directory.CreateDirectory(lobbiesDir); Directory.CreateDirectory(invitesDir);
                using (var current = Process.GetCurrentProcess()) selfStarted = current.StartTime.ToUniversalTime().Ticks;
                Me = id; Name = name; AppId = app;
                Relay.Start();
                using (Lock())
                {
                    var existing = Read<UserRecord>(UserPath(id));
                    if (existing != null && existing.Pid != Environment.ProcessId && Alive(existing.Pid, existing.Started))
                    {
                        Relay.Stop();
                        error = "The Steam user \"" + name + "\" is already signed in by process " + existing.Pid
                            + "; give each game process its own HAUNTFALL_STANDIN_STEAM_USER.";
                        return false;
                    }
                    self = new UserRecord { Id = id, Name = name, Pid = Environment.ProcessId, Started = selfStarted, Port = Relay.Port, AppId = app };
                    Write(UserPath(id), self);
                }
                foreach (string file in MyInviteFiles()) TryDelete(file); // invitations from an earlier session are stale
            }
            catch (Exception e)
            {
                Relay.Stop();
                error = "The Steam stand-in could not sign in: " + e.Message;
                return false;
            }
            Ready = true;
            knownNames[Me] = Name;
            if (!exitHooked) { exitHooked = true; AppDomain.CurrentDomain.ProcessExit += (s, e) => Shutdown(); }
            Poll();
            return true;
        }

        internal static void Shutdown()
        {
            if (!Ready) return;
            Ready = false;
            try
            {
                var mine = new List<ulong>(joined.Keys);
                foreach (var l in lobbies.Values) if (l.Members.Contains(Me) && !mine.Contains(l.Id)) mine.Add(l.Id);
                foreach (ulong lobby in mine) LeaveCore(lobby);
            }
            catch (Exception e) { Warn("leaving lobbies at shutdown: " + e.Message); }
            Relay.Stop();
            try
            {
                using (Lock())
                {
                    var existing = Read<UserRecord>(UserPath(Me));
                    if (existing != null && existing.Pid == Environment.ProcessId) TryDelete(UserPath(Me));
                }
                foreach (string file in MyInviteFiles()) TryDelete(file);
            }
            catch (Exception e) { Warn("signing out: " + e.Message); }
            users.Clear(); friendOrder.Clear(); lobbies.Clear(); joined.Clear(); queue.Clear(); callResults.Clear();
        }

        // ---- callbacks ------------------------------------------------------------------------------------------------------
        internal static void Register(Type type, ICallbackTarget target)
        {
            if (!callbacks.TryGetValue(type, out var list)) callbacks[type] = list = new List<ICallbackTarget>();
            list.Add(target);
        }
        internal static void Unregister(Type type, ICallbackTarget target) { if (callbacks.TryGetValue(type, out var list)) list.Remove(target); }
        internal static void SetCallResult(ulong call, ICallResultTarget target) { callResults[call] = target; }
        internal static void ClearCallResult(ulong call, ICallResultTarget target)
        {
            if (callResults.TryGetValue(call, out var current) && current == target) callResults.Remove(call);
        }
        static ulong NewCall() { return ++nextCall; }
        internal static void Post<T>(T payload, ulong call = 0, bool ioFailure = false) where T : struct
        {
            queue.Enqueue(new Pending { Type = typeof(T), Payload = payload, Call = call, IoFailure = ioFailure });
        }
        /// <summary>Re-read the shared folder before the next dispatch (a new peer's session request needs fresh lobby members).</summary>
        internal static void PollBeforeDispatch() { pollSoon = true; }

        internal static void RunCallbacks()
        {
            if (!Ready) return;
            Relay.Pump();
            if (pollSoon || clock.ElapsedMilliseconds - lastPoll >= PollMs) Poll();
            for (int n = queue.Count; n > 0 && Ready && queue.Count > 0; n--) // what is posted while dispatching waits for the next call
            {
                var item = queue.Dequeue();
                if (item.Call != 0 && callResults.TryGetValue(item.Call, out var result))
                {
                    callResults.Remove(item.Call);
                    Invoke(item.Type, () => result.Complete(item.Payload, item.IoFailure));
                }
                if (callbacks.TryGetValue(item.Type, out var list))
                    foreach (var target in list.ToArray()) Invoke(item.Type, () => target.Dispatch(item.Payload));
            }
        }
        static void Invoke(Type type, Action action)
        {
            try { action(); }
            catch (Exception e) { Console.Error.WriteLine("[Steam stand-in] " + type.Name + " handler threw: " + e); }
        }

        // ---- polling the shared folder --------------------------------------------------------------------------------------
        static void Poll()
        {
            lastPoll = clock.ElapsedMilliseconds; pollSoon = false;
            try
            {
                PollUsers();
                PollLobbies();
                PollInvites();
                Relay.CheckPeers();
            }
            catch (Exception e) { Warn("reading the shared folder: " + e.Message); }
        }

        static void PollUsers()
        {
            if (!File.Exists(UserPath(Me))) Write(UserPath(Me), self); // someone removed it: sign back in
            var seen = new HashSet<ulong>();
            foreach (string file in Directory.GetFiles(usersDir, "*.json"))
            {
                var u = Read<UserRecord>(file);
                if (u == null)
                {   // unreadable just now: keep what we knew
                    if (ulong.TryParse(Path.GetFileNameWithoutExtension(file), out ulong known) && users.ContainsKey(known)) seen.Add(known);
                    continue;
                }
                if (u.Id == Me) continue;
                if (!Alive(u.Pid, u.Started)) { PruneUser(file, u); continue; }
                users[u.Id] = u; knownNames[u.Id] = u.Name; seen.Add(u.Id);
            }
            foreach (ulong id in new List<ulong>(users.Keys)) if (!seen.Contains(id)) users.Remove(id);
            friendOrder.Clear(); friendOrder.AddRange(users.Keys); friendOrder.Sort();
        }

        static void PruneUser(string file, UserRecord dead)
        {
            using (Lock())
            {
                var again = Read<UserRecord>(file);
                if (again != null && again.Pid == dead.Pid && again.Started == dead.Started) TryDelete(file);
            }
        }

        /// <summary>A user file written after the last poll (a member who just joined, a peer who just signed in).</summary>
        static UserRecord LookUp(ulong id)
        {
            if (users.TryGetValue(id, out var u)) return u;
            u = Read<UserRecord>(UserPath(id));
            if (u == null || u.Id != id || u.Id == Me || !Alive(u.Pid, u.Started)) return null;
            users[id] = u; knownNames[id] = u.Name;
            if (!friendOrder.Contains(id)) { friendOrder.Add(id); friendOrder.Sort(); }
            return u;
        }
        static bool MemberAlive(ulong id) { return id == Me ? Ready : LookUp(id) != null; }

        static void PollLobbies()
        {
            var found = new Dictionary<ulong, LobbyRecord>();
            foreach (string file in Directory.GetFiles(lobbiesDir, "*.json"))
            {
                var l = Read<LobbyRecord>(file);
                if (l == null)
                {
                    if (ulong.TryParse(Path.GetFileNameWithoutExtension(file), out ulong known) && lobbies.TryGetValue(known, out var old)) found[known] = old;
                    continue;
                }
                if (l.Members.Count == 0 || !l.Members.TrueForAll(MemberAlive))
                    using (Lock()) l = LoadPruned(l.Id);
                if (l != null) found[l.Id] = l;
            }
            lobbies.Clear();
            foreach (var pair in found) lobbies[pair.Key] = pair.Value;

            foreach (ulong id in new List<ulong>(joined.Keys))
            {
                var before = joined[id];
                if (!lobbies.TryGetValue(id, out var now) || !now.Members.Contains(Me)) { joined.Remove(id); continue; }
                foreach (ulong m in now.Members)
                    if (!before.Members.Contains(m)) Post(new LobbyChatUpdate_t { m_ulSteamIDLobby = id, m_ulSteamIDUserChanged = m, m_ulSteamIDMakingChange = m, m_rgfChatMemberStateChange = Entered });
                foreach (ulong m in before.Members)
                    if (!now.Members.Contains(m))
                        Post(new LobbyChatUpdate_t { m_ulSteamIDLobby = id, m_ulSteamIDUserChanged = m, m_ulSteamIDMakingChange = m, m_rgfChatMemberStateChange = LookUp(m) == null ? Disconnected : Left });
                if (now.Owner != before.Owner || now.Joinable != before.Joinable || now.Max != before.Max || !SameData(now.Data, before.Data))
                    Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = id, m_ulSteamIDMember = id, m_bSuccess = 1 });
                joined[id] = now.Clone();
            }
        }

        static bool SameData(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            if (a.Count != b.Count) return false;
            foreach (var pair in a) if (!b.TryGetValue(pair.Key, out string v) || v != pair.Value) return false;
            return true;
        }

        /// <summary>Under the lock: the lobby file with members whose process is gone removed (owner passes on; empty lobbies vanish).</summary>
        static LobbyRecord LoadPruned(ulong id)
        {
            string path = LobbyPath(id);
            var l = Read<LobbyRecord>(path);
            if (l == null) return null;
            int removed = l.Members.RemoveAll(m => !MemberAlive(m));
            if (l.Members.Count == 0) { TryDelete(path); return null; }
            if (!l.Members.Contains(l.Owner)) { l.Owner = l.Members[0]; removed++; }
            if (removed > 0) Write(path, l);
            return l;
        }

        static void PollInvites()
        {
            foreach (string file in Directory.GetFiles(invitesDir, "*.json"))
            {
                string name = Path.GetFileName(file);
                if (name.StartsWith(Me + "-", StringComparison.Ordinal))
                {
                    var invite = Read<InviteRecord>(file);
                    TryDelete(file);
                    if (invite != null && invite.To == Me)
                    {
                        if (invite.From != 0 && LookUp(invite.From) == null && !knownNames.ContainsKey(invite.From)) continue;
                        Post(new LobbyInvite_t { m_ulSteamIDUser = invite.From, m_ulSteamIDLobby = invite.Lobby, m_ulGameID = new CGameID(new AppId_t(invite.AppId)).m_GameID });
                    }
                }
                else if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddMinutes(-5)) TryDelete(file); // never picked up
            }
        }

        static IEnumerable<string> MyInviteFiles()
        {
            return Directory.Exists(invitesDir) ? Directory.GetFiles(invitesDir, Me + "-*.json") : new string[0];
        }

        /// <summary>The recorded process is still the one running (pid reuse caught by start time); cached a second.</summary>
        static bool Alive(int pid, long started)
        {
            if (pid == Environment.ProcessId) return Math.Abs(started - selfStarted) < TimeSpan.TicksPerSecond * 2;
            string key = pid + ":" + started;
            long now = clock.ElapsedMilliseconds;
            if (liveness.TryGetValue(key, out var cached) && now - cached.Value < LivenessMs) return cached.Key;
            bool alive;
            try
            {
                using (var p = Process.GetProcessById(pid))
                    alive = !p.HasExited && Math.Abs(p.StartTime.ToUniversalTime().Ticks - started) < TimeSpan.TicksPerSecond * 2;
            }
            catch (Exception) { alive = false; }
            if (liveness.Count > 256) liveness.Clear();
            liveness[key] = new KeyValuePair<bool, long>(alive, now);
            return alive;
        }

        static void PollIfStale() { if (Ready && clock.ElapsedMilliseconds - lastPoll >= PollMs) Poll(); }

        // ---- friends and rich presence --------------------------------------------------------------------------------------
        internal static bool SignedIn(ulong id) { return Ready && (id == Me || LookUp(id) != null); }
        internal static bool IsFriend(ulong id) { return Ready && id != Me && LookUp(id) != null; }
        internal static int Port(ulong id)
        {
            if (id == Me) return Relay.Port;
            var u = LookUp(id);
            return u != null ? u.Port : 0;
        }

        internal static int FriendCount(EFriendFlags flags)
        {
            if (!Ready || (flags & EFriendFlags.k_EFriendFlagImmediate) == 0) return 0;
            PollIfStale();
            return friendOrder.Count;
        }
        internal static ulong FriendByIndex(int index, EFriendFlags flags)
        {
            if (!Ready || (flags & EFriendFlags.k_EFriendFlagImmediate) == 0 || index < 0 || index >= friendOrder.Count) return 0;
            return friendOrder[index];
        }
        internal static string PersonaName(ulong id)
        {
            if (!Ready) return "";
            if (id == Me) return Name;
            var u = LookUp(id);
            if (u != null) return u.Name;
            return knownNames.TryGetValue(id, out string name) ? name : "";
        }

        internal static bool GamePlayed(ulong id, out FriendGameInfo_t info)
        {
            info = new FriendGameInfo_t();
            if (!Ready) return false;
            var u = id == Me ? self : LookUp(id);
            if (u == null || u.AppId == 0) return false;
            info.m_gameID = new CGameID(new AppId_t(u.AppId));
            info.m_steamIDLobby = CSteamID.Nil;
            LobbyRecord best = null; // the lobby they are in: one they own first, then the lowest id
            foreach (var l in lobbies.Values)
            {
                if (!l.Members.Contains(id)) continue;
                if (best == null || ((l.Owner == id) != (best.Owner == id) ? l.Owner == id : l.Id < best.Id)) best = l;
            }
            if (best != null) info.m_steamIDLobby = new CSteamID(best.Id);
            return true;
        }

        internal static string RichPresence(ulong id, string key)
        {
            if (!Ready || key == null) return "";
            var u = id == Me ? self : LookUp(id);
            return u != null && u.Rich.TryGetValue(key, out string value) ? value : "";
        }

        internal static bool SetRichPresence(string key, string value)
        {
            if (!Ready || string.IsNullOrEmpty(key) || key.Length > 64 || value != null && value.Length > 256) return false;
            if (string.IsNullOrEmpty(value))
            {
                if (self.Rich.Remove(key)) WriteSelf();
                return true;
            }
            if (self.Rich.TryGetValue(key, out string old) && old == value) return true;
            if (!self.Rich.ContainsKey(key) && self.Rich.Count >= 30) return false;
            self.Rich[key] = value;
            WriteSelf();
            return true;
        }
        internal static void ClearRichPresence()
        {
            if (!Ready || self.Rich.Count == 0) return;
            self.Rich.Clear();
            WriteSelf();
        }
        static void WriteSelf()
        {
            try { Write(UserPath(Me), self); } catch (Exception e) { Warn("writing rich presence: " + e.Message); }
        }

        // ---- lobbies --------------------------------------------------------------------------------------------------------
        internal static ulong CreateLobby(int type, int max)
        {
            if (!Ready) return 0;
            ulong call = NewCall();
            try
            {
                LobbyRecord l;
                using (Lock())
                {
                    ulong id;
                    do id = LobbyBase | (ulong)Random.Shared.NextInt64(1, 0x100000000L); while (File.Exists(LobbyPath(id)));
                    l = new LobbyRecord { Id = id, Owner = Me, Type = type, Max = Math.Clamp(max, 1, 250), Joinable = true };
                    l.Members.Add(Me);
                    Write(LobbyPath(id), l);
                }
                lobbies[l.Id] = l; joined[l.Id] = l.Clone();
                Post(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = l.Id }, call);
                Post(new LobbyEnter_t { m_ulSteamIDLobby = l.Id, m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess });
            }
            catch (Exception e)
            {
                Warn("creating a lobby: " + e.Message);
                Post(new LobbyCreated_t { m_eResult = EResult.k_EResultFail }, call);
            }
            return call;
        }

        internal static ulong JoinLobby(ulong id)
        {
            if (!Ready) return 0;
            ulong call = NewCall();
            var response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
            if (new CSteamID(id).IsLobby())
            {
                try
                {
                    using (Lock())
                    {
                        var l = LoadPruned(id);
                        if (l == null) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
                        else if (l.Members.Contains(Me)) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
                        else if (!l.Joinable) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseNotAllowed;
                        else if (l.Members.Count >= l.Max) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
                        else
                        {   // friends-only: every other signed-in user is a friend, and the members are signed in
                            // The lobby's Type is never checked, so anyone who knows the id can
                            // join a private lobby here, unlike Steam, where a private lobby can
                            // only be entered through an invitation.
                            l.Members.Add(Me);
                            Write(LobbyPath(id), l);
                            response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
                        }
                        if (l != null) lobbies[id] = l; else lobbies.Remove(id);
                        if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess) joined[id] = l.Clone();
                    }
                }
                catch (Exception e) { Warn("joining a lobby: " + e.Message); response = EChatRoomEnterResponse.k_EChatRoomEnterResponseError; }
            }
            Post(new LobbyEnter_t { m_ulSteamIDLobby = id, m_EChatRoomEnterResponse = (uint)response }, call);
            return call;
        }

        internal static void LeaveLobby(ulong id) { if (Ready) LeaveCore(id); }
        static void LeaveCore(ulong id)
        {
            joined.Remove(id);
            try
            {
                using (Lock())
                {
                    string path = LobbyPath(id);
                    var l = Read<LobbyRecord>(path);
                    if (l == null || !l.Members.Remove(Me)) return;
                    if (l.Members.Count == 0) { TryDelete(path); lobbies.Remove(id); return; }
                    if (l.Owner == Me) l.Owner = l.Members[0];
                    Write(path, l);
                    lobbies[id] = l;
                }
            }
            catch (Exception e) { Warn("leaving a lobby: " + e.Message); }
        }

        static bool Member(ulong id, out LobbyRecord l) { return lobbies.TryGetValue(id, out l) && l.Members.Contains(Me); }
        internal static ulong LobbyOwner(ulong id) { return Ready && Member(id, out var l) ? l.Owner : 0; }
        internal static int LobbyMemberCount(ulong id) { return Ready && Member(id, out var l) ? l.Members.Count : 0; }
        internal static ulong LobbyMember(ulong id, int index)
        {
            return Ready && Member(id, out var l) && index >= 0 && index < l.Members.Count ? l.Members[index] : 0;
        }
        internal static string LobbyData(ulong id, string key)
        {
            // Any lobby read from the shared folder gives its data, whether or not this user is a
            // member or asked for it, unlike Steam, where data is available only for lobbies the
            // user is in, found by a lobby search or fetched with RequestLobbyData.
            return Ready && key != null && lobbies.TryGetValue(id, out var l) && l.Data.TryGetValue(key, out string value) ? value : "";
        }

        /// <summary>Read-modify-write of a lobby I own.</summary>
        static bool ChangeOwnLobby(ulong id, Func<LobbyRecord, bool> change)
        {
            if (!Ready || !Member(id, out var cached) || cached.Owner != Me) return false;
            try
            {
                using (Lock())
                {
                    var l = Read<LobbyRecord>(LobbyPath(id));
                    if (l == null || !l.Members.Contains(Me) || l.Owner != Me) return false;
                    if (change(l)) Write(LobbyPath(id), l);
                    lobbies[id] = l;
                    return true;
                }
            }
            catch (Exception e) { Warn("updating a lobby: " + e.Message); return false; }
        }
        internal static bool SetLobbyData(ulong id, string key, string value)
        {
            if (string.IsNullOrEmpty(key) || key.Length > 255 || value != null && value.Length > 8192) return false;
            return ChangeOwnLobby(id, l =>
            {
                if (string.IsNullOrEmpty(value)) return l.Data.Remove(key);
                if (l.Data.TryGetValue(key, out string old) && old == value) return false;
                l.Data[key] = value;
                return true;
            });
        }
        internal static bool SetLobbyJoinable(ulong id, bool joinable)
        {
            return ChangeOwnLobby(id, l => { if (l.Joinable == joinable) return false; l.Joinable = joinable; return true; });
        }

        /// <summary>Fetches the lobby's data now; LobbyDataUpdate_t reports it (m_bSuccess 0 when the lobby is gone).</summary>
        internal static bool RequestLobbyData(ulong id)
        {
            if (!Ready || !new CSteamID(id).IsLobby()) return false;
            var l = Read<LobbyRecord>(LobbyPath(id));
            if (l != null && (l.Members.Count == 0 || !l.Members.TrueForAll(MemberAlive)))
                try { using (Lock()) l = LoadPruned(id); } catch (IOException) { }
            if (l != null) lobbies[id] = l; else lobbies.Remove(id);
            Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = id, m_ulSteamIDMember = id, m_bSuccess = (byte)(lobbies.ContainsKey(id) ? 1 : 0) });
            return true;
        }

        internal static bool Invite(ulong lobby, ulong invitee)
        {
            if (!Ready || !Member(lobby, out _) || !IsFriend(invitee)) return false;
            try
            {
                long now = DateTime.UtcNow.Ticks;
                Write(Path.Combine(invitesDir, invitee + "-" + Me + "-" + now + ".json"),
                    new InviteRecord { From = Me, To = invitee, Lobby = lobby, AppId = AppId, Sent = now });
                return true;
            }
            catch (Exception e) { Warn("sending an invitation: " + e.Message); return false; }
        }

        // ---- files ----------------------------------------------------------------------------------------------------------
        static string UserPath(ulong id) { return Path.Combine(usersDir, id + ".json"); }
        static string LobbyPath(ulong id) { return Path.Combine(lobbiesDir, id + ".json"); }

        /// <summary>Exclusive lock shared by every process on the folder (FileShare.None is honoured between .NET processes).</summary>
        static FileStream Lock()
        {
            for (int attempt = 0; ; attempt++)
            {
                try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (attempt < 3000) { Thread.Sleep(1); }
            }
        }
        static T Read<T>(string path) where T : class
        {
            try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), json); }
            catch (Exception) { return null; }
        }
        /// <summary>Atomic replace: readers see the old or the new file, never half of one.</summary>
        static void Write(string path, object value)
        {
            string temp = path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(value, value.GetType(), json));
            File.Move(temp, path, true);
        }
        static void TryDelete(string path) { try { File.Delete(path); } catch (Exception) { } }
        internal static void Warn(string text) { Console.Error.WriteLine("[Steam stand-in] " + text); }
    }

    /// <summary>SteamNetworkingMessages between game processes: loopback UDP, one socket per process, port in its user file.</summary>
    internal static class Relay
    {
        enum State { Pending, Active, Failed }
        sealed class Session { public State State; public long Number; public readonly List<Message> Held = new List<Message>(); }
        sealed class Message { public ulong Peer; public int Channel, Flags; public byte[] Data; public long Number, Received; }
        sealed class Partial { public byte[][] Parts; public int Got, Channel, Flags; public long Started; }

        // packet: magic u32, kind u8, from u64, to u64, message id u32, channel i32, fragment u16, fragments u16, flags i32, payload
        const uint Magic = 0x4D534648;
        const int HeaderSize = 37, FragmentSize = 60000, HeldLimit = 4096, UnreliableQueueLimit = 1024;
        internal const int MaxMessage = 512 * 1024;
        const byte KindData = 0, KindClose = 1;
        const int EndClosedByPeer = 1000, EndPeerGone = 4000;
        const int SendReliable = 8;

        static Socket socket;
        internal static int Port;
        static uint nextId;
        static readonly ConcurrentQueue<byte[]> inbox = new ConcurrentQueue<byte[]>();
        static readonly Dictionary<ulong, Session> sessions = new Dictionary<ulong, Session>();
        static readonly Dictionary<int, Queue<Message>> channels = new Dictionary<int, Queue<Message>>();
        static readonly Dictionary<KeyValuePair<ulong, uint>, Partial> partials = new Dictionary<KeyValuePair<ulong, uint>, Partial>();
        static readonly HashSet<IntPtr> handedOut = new HashSet<IntPtr>();
        static readonly Dictionary<int, long> config = new Dictionary<int, long>();
        static readonly Stopwatch clock = Stopwatch.StartNew();

        internal static void Start()
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try { s.ReceiveBufferSize = 8 << 20; s.SendBufferSize = 1 << 20; } catch (SocketException) { }
            s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            socket = s;
            Port = ((IPEndPoint)s.LocalEndPoint).Port;
            new Thread(() => ReadLoop(s)) { IsBackground = true, Name = "Steam stand-in relay" }.Start();
        }

        static void ReadLoop(Socket s)
        {
            var buffer = new byte[65536];
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            while (socket == s)
            {
                int n;
                try { n = s.ReceiveFrom(buffer, ref from); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { if (socket != s) return; Thread.Sleep(1); continue; } // e.g. ICMP port unreachable on Windows
                if (n >= HeaderSize) inbox.Enqueue(buffer.AsSpan(0, n).ToArray());
            }
        }

        internal static void Stop()
        {
            var s = socket;
            if (s == null) return;
            foreach (var pair in sessions)
                if (pair.Value.State == State.Active && pair.Key != SteamClient.Me) SendClose(pair.Key);
            socket = null;
            try { s.Close(); } catch (Exception) { }
            while (inbox.TryDequeue(out _)) { }
            sessions.Clear(); channels.Clear(); partials.Clear(); Port = 0;
        }

        static SteamNetworkingIdentity Identity(ulong id) { var identity = new SteamNetworkingIdentity(); identity.SetSteamID(new CSteamID(id)); return identity; }

        static void Fail(ulong peer, Session session, int reason, string why)
        {
            session.State = State.Failed;
            session.Held.Clear();
            SteamClient.Post(new SteamNetworkingMessagesSessionFailed_t
            {
                m_info = new SteamNetConnectionInfo_t { m_identityRemote = Identity(peer), m_eEndReason = reason, m_szEndDebug = why }
            });
        }

        internal static EResult Send(ulong to, IntPtr data, uint size, int flags, int channel)
        {
            if (socket == null || to == 0 || size > 0 && data == IntPtr.Zero) return EResult.k_EResultFail;
            if (size > MaxMessage) return EResult.k_EResultLimitExceeded;
            var payload = new byte[size];
            if (size > 0) Marshal.Copy(data, payload, 0, (int)size);
            if (!sessions.TryGetValue(to, out var session)) sessions[to] = session = new Session { State = State.Active };
            else if (session.State == State.Pending) Accept(to);            // answering a request accepts it
            else if (session.State == State.Failed) return EResult.k_EResultOK; // already reported through SessionFailed
            int port = SteamClient.Port(to);
            if (port == 0) { Fail(to, session, EndPeerGone, "The user is not signed in to Steam."); return EResult.k_EResultOK; }
            // Each fragment goes out as one loopback UDP datagram with no acknowledgement or
            // resend, so the reliable send flag only decides how the receiving queue treats the
            // message. A lost fragment drops the whole message once Pump discards the partial
            // after ten seconds. Steam, by contrast, resends reliable messages and delivers them
            // in order.
            try { Transmit(port, KindData, to, channel, flags, payload); }
            catch (SocketException e) { SteamClient.Warn("relay send: " + e.Message); return EResult.k_EResultFail; }
            return EResult.k_EResultOK;
        }

        static void Transmit(int port, byte kind, ulong to, int channel, int flags, byte[] payload)
        {
            uint id = ++nextId;
            int count = Math.Max(1, (payload.Length + FragmentSize - 1) / FragmentSize);
            var packet = new byte[HeaderSize + Math.Min(FragmentSize, payload.Length)];
            var target = new IPEndPoint(IPAddress.Loopback, port);
            for (int i = 0; i < count; i++)
            {
                int offset = i * FragmentSize, length = Math.Min(FragmentSize, payload.Length - offset);
                var h = packet.AsSpan();
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(h, Magic);
                h[4] = kind;
                System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(h.Slice(5), SteamClient.Me);
                System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(h.Slice(13), to);
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(h.Slice(21), id);
                System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(h.Slice(25), channel);
                System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(h.Slice(29), (ushort)i);
                System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(h.Slice(31), (ushort)count);
                System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(h.Slice(33), flags);
                if (length > 0) Buffer.BlockCopy(payload, offset, packet, HeaderSize, length);
                socket.SendTo(packet, 0, HeaderSize + Math.Max(0, length), SocketFlags.None, target);
            }
        }

        static void SendClose(ulong peer)
        {
            int port = SteamClient.Port(peer);
            if (port == 0 || socket == null) return;
            try { Transmit(port, KindClose, peer, 0, 0, new byte[0]); } catch (SocketException) { }
        }

        /// <summary>Moves what the reader thread received into sessions and channel queues (main thread).</summary>
        internal static void Pump()
        {
            if (socket == null) return;
            while (inbox.TryDequeue(out var packet)) Handle(packet);
            if (partials.Count > 0)
            {
                long now = clock.ElapsedMilliseconds;
                var stale = new List<KeyValuePair<ulong, uint>>();
                foreach (var pair in partials) if (now - pair.Value.Started > 10000) stale.Add(pair.Key);
                foreach (var key in stale) partials.Remove(key);
            }
        }

        static void Handle(byte[] p)
        {
            var h = new ReadOnlySpan<byte>(p);
            if (System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(h) != Magic) return;
            byte kind = h[4];
            ulong from = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(h.Slice(5));
            ulong to = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(h.Slice(13));
            uint id = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(h.Slice(21));
            int channel = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(h.Slice(25));
            int index = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(h.Slice(29));
            int count = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(h.Slice(31));
            int flags = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(h.Slice(33));
            if (to != SteamClient.Me || from == 0 || count == 0 || index >= count) return;
            if (kind == KindClose)
            {
                if (!sessions.TryGetValue(from, out var session)) return;
                if (session.State == State.Active) Fail(from, session, EndClosedByPeer, "The remote user closed the session.");
                else if (session.State == State.Pending) sessions.Remove(from);
                return;
            }
            if (kind != KindData) return;
            byte[] fragment = h.Slice(HeaderSize).ToArray();
            if (count == 1) { Deliver(from, channel, flags, fragment); return; }
            var key = new KeyValuePair<ulong, uint>(from, id);
            if (!partials.TryGetValue(key, out var partial))
                partials[key] = partial = new Partial { Parts = new byte[count][], Channel = channel, Flags = flags, Started = clock.ElapsedMilliseconds };
            if (partial.Parts.Length != count || partial.Parts[index] != null) return;
            partial.Parts[index] = fragment;
            if (++partial.Got < count) return;
            partials.Remove(key);
            int total = 0;
            foreach (var part in partial.Parts) total += part.Length;
            var whole = new byte[total];
            int at = 0;
            foreach (var part in partial.Parts) { Buffer.BlockCopy(part, 0, whole, at, part.Length); at += part.Length; }
            Deliver(from, partial.Channel, partial.Flags, whole);
        }

        static void Deliver(ulong from, int channel, int flags, byte[] data)
        {
            if (!sessions.TryGetValue(from, out var session) || session.State == State.Failed)
            {   // first message from a new peer: a session request the game accepts or closes
                sessions[from] = session = new Session { State = State.Pending };
                SteamClient.PollBeforeDispatch();
                SteamClient.Post(new SteamNetworkingMessagesSessionRequest_t { m_identityRemote = Identity(from) });
            }
            var message = new Message { Peer = from, Channel = channel, Flags = flags, Data = data, Number = ++session.Number, Received = clock.ElapsedTicks * 1000000 / Stopwatch.Frequency };
            if (session.State == State.Pending) { if (session.Held.Count < HeldLimit) session.Held.Add(message); }
            else Enqueue(message);
        }

        static void Enqueue(Message message)
        {
            if (!channels.TryGetValue(message.Channel, out var q)) channels[message.Channel] = q = new Queue<Message>();
            if ((message.Flags & SendReliable) == 0 && q.Count >= UnreliableQueueLimit) return; // unreliable: dropped when nobody reads
            q.Enqueue(message);
        }

        internal static int Receive(int channel, IntPtr[] outMessages, int max)
        {
            Pump();
            if (outMessages == null || !channels.TryGetValue(channel, out var q)) return 0;
            max = Math.Min(max, outMessages.Length);
            int n = 0;
            while (n < max && q.Count > 0) outMessages[n++] = ToNative(q.Dequeue());
            return n;
        }

        static IntPtr ToNative(Message m)
        {
            int head = Marshal.SizeOf<SteamNetworkingMessage_t>();
            IntPtr block = Marshal.AllocHGlobal(head + Math.Max(1, m.Data.Length));
            if (m.Data.Length > 0) Marshal.Copy(m.Data, 0, block + head, m.Data.Length);
            var native = new SteamNetworkingMessage_t
            {
                m_pData = block + head, m_cbSize = m.Data.Length, m_identityPeer = Identity(m.Peer),
                m_usecTimeReceived = m.Received, m_nMessageNumber = m.Number, m_nChannel = m.Channel, m_nFlags = m.Flags
            };
            Marshal.StructureToPtr(native, block, false);
            lock (handedOut) handedOut.Add(block);
            return block;
        }

        internal static void Release(IntPtr block)
        {
            lock (handedOut) if (!handedOut.Remove(block)) return; // not ours or already released
            Marshal.FreeHGlobal(block);
        }

        internal static bool Accept(ulong peer)
        {
            if (!sessions.TryGetValue(peer, out var session)) return false;
            if (session.State == State.Active) return true;
            if (session.State != State.Pending) return false;
            session.State = State.Active;
            foreach (var m in session.Held) Enqueue(m);
            session.Held.Clear();
            return true;
        }

        /// <summary>Ends the session: unread messages from the peer are dropped and the peer's side reports the session failed.</summary>
        internal static bool Close(ulong peer)
        {
            if (!sessions.TryGetValue(peer, out var session)) return false;
            if (session.State == State.Active && peer != SteamClient.Me) SendClose(peer);
            sessions.Remove(peer);
            foreach (var q in channels.Values)
                if (q.Count > 0)
                {
                    var keep = new List<Message>(q);
                    keep.RemoveAll(m => m.Peer == peer);
                    if (keep.Count != q.Count) { q.Clear(); foreach (var m in keep) q.Enqueue(m); }
                }
            return true;
        }

        /// <summary>Sessions with users whose game process has gone fail.</summary>
        internal static void CheckPeers()
        {
            foreach (var pair in new List<KeyValuePair<ulong, Session>>(sessions))
            {
                if (pair.Value.State == State.Failed || SteamClient.SignedIn(pair.Key)) continue;
                if (pair.Value.State == State.Active) Fail(pair.Key, pair.Value, EndPeerGone, "The remote user's game is no longer running.");
                else sessions.Remove(pair.Key);
            }
        }

        /// <summary>
        /// Every setting is stored in config but nothing in the relay reads it, and scope and
        /// scopeObject are ignored, so configuration changes no behaviour and the call always
        /// returns true, unlike Steam, which applies each value to the chosen scope.
        /// </summary>
        internal static bool SetConfig(int value, int scope, IntPtr scopeObject, int dataType, IntPtr arg)
        {
            if (arg == IntPtr.Zero) { config.Remove(value); return true; }
            config[value] = dataType == (int)ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32 ? Marshal.ReadInt32(arg) : Marshal.ReadInt64(arg);
            return true;
        }
    }
}
