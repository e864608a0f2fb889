/*
 * Connects a MultiplayerSession to friends-only Steam lobbies, friend invitations and rich
 * presence. Awake initialises SteamAPI, registers the Steam callbacks and honours a
 * "+connect_lobby" launch argument. Update pumps those callbacks every frame and times out pending
 * requests. Host and Join set Busy and wait for OnCreated or OnEntered, which write or check the
 * lobby data keys "game", "protocol" and "phase" before handing the lobby to net.BeginSteam.
 * Friends, FriendStatus and the Incoming properties are state for the UI, and PublishPresence
 * rewrites rich presence on a two-second tick. SteamSetupChecks is a self-test started by a launch
 * flag that hosts a lobby, checks the presence rules and quits with an exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Steamworks;
using UnityEngine;

namespace Hauntfall
{
    /// <summary>Steamworks friends lobby, invitations and rich presence.</summary>
    [DefaultExecutionOrder(90)]
    public sealed class SteamLobby : MonoBehaviour
    {
        /// <summary>
        /// One row of the friend picker. Lobby stays Nil unless a lobby was found for a friend
        /// running this app, and Here means that lobby is the one we are in.
        /// </summary>
        public sealed class Friend
        {
            public CSteamID Id, Lobby;
            public string Name, State;
            public bool Joinable, Here;
        }
        /// <summary>
        /// Cleared and rebuilt on every RefreshFriends call, then sorted with joinable rows first
        /// and names second.
        /// </summary>
        public readonly List<Friend> Friends = new List<Friend>();
        public bool FriendsVisible;
        public string FriendStatus = "", LobbyCodeInput = "";
        /// <summary>
        /// Time of the last successful invite per friend, keyed by the 64-bit Steam ID and used by
        /// InviteFriend for its five-second throttle.
        /// </summary>
        readonly Dictionary<ulong, float> sentAt = new Dictionary<ulong, float>();
        /// <summary>
        /// The friend-related callbacks are held in fields so that DisposeFriends can dispose them
        /// on shutdown.
        /// </summary>
        Callback<GameRichPresenceJoinRequested_t> richJoin;
        Callback<LobbyInvite_t> receivedInvite;
        Callback<LobbyDataUpdate_t> lobbyData;
        public CSteamID IncomingLobby { get; private set; }
        public string IncomingName { get; private set; }
        /// <summary>
        /// Available is checked first, so SteamUtils is never queried when initialisation failed.
        /// </summary>
        public bool OverlayAvailable { get { return Available && SteamUtils.IsOverlayEnabled(); } }
        /// <summary>
        /// A lobby ID of 109775241000000000 gives "+connect_lobby 109775241000000000". This is the
        /// same shape TryConnectString parses and Awake looks for in launch arguments, and it is
        /// empty when there is no lobby.
        /// </summary>
        public string ConnectString { get { return Lobby.IsValid() ? "+connect_lobby " + Lobby.m_SteamID : ""; } }
        float refreshAt, presenceAt;
        public bool Available { get; private set; }
        public bool Busy { get; private set; }
        public CSteamID Lobby { get; private set; }
        public string Status { get; private set; } = "Steam unavailable. Start Steam and configure steam_appid.txt beside the executable.";
        /// <summary>
        /// Written into lobby data by OnCreated and compared as exact strings by OnEntered and
        /// RefreshFriends, so both sides need the same values.
        /// </summary>
        const string GameKey = "hauntfall-ashwood";
        const int ProtocolVersion = 15;
        MultiplayerSession net;
        Callback<GameLobbyJoinRequested_t> invite;
        Callback<LobbyEnter_t> entered;
        Callback<LobbyChatUpdate_t> changed;
        CallResult<LobbyCreated_t> created;
        /// <summary>
        /// The lobby owner recorded at create or enter time; the LobbyChatUpdate handler compares
        /// the current owner against it.
        /// </summary>
        CSteamID Owner;
        /// <summary>
        /// The moment Busy was last set; Update clears Busy once 20 seconds have passed from here.
        /// </summary>
        float pendingAt;

        void Awake()
        {
            // The session must sit on the same GameObject, because every handler below
            // dereferences net directly.
            net = GetComponent<MultiplayerSession>();
            try
            {
                // Always true in release builds. In debug builds it becomes false only with the
                // fallback-test flag, and then the steam_appid.txt search is skipped so only the
                // packaged asset is used.
                bool requireAttach = !Debug.isDebugBuild ||
                    Array.IndexOf(Environment.GetCommandLineArgs(), "-hauntfall-steam-fallback-test") < 0;
                uint id = DevelopmentAppId(Application.dataPath, requireAttach);
                // Both variables are set only for a nonzero ID and before InitEx, so
                // initialisation runs with that app ID.
                if (id != 0) { Environment.SetEnvironmentVariable("SteamAppId", id.ToString()); Environment.SetEnvironmentVariable("SteamGameId", id.ToString()); }
                string error;
                // Any result other than OK leaves Available false and returns before callbacks are
                // made, so every public method's Available guard turns it into a no-op.
                Available = SteamAPI.InitEx(out error) == ESteamAPIInitResult.k_ESteamAPIInitResult_OK;
                if (!Available) { Status = "Steam unavailable: " + error + " Restart the game after signing into Steam."; Debug.LogWarning(Status); return; }
                Status = "Steam connected as " + SteamFriends.GetPersonaName();
                Debug.Log("HAUNTFALL_STEAM_READY / App ID " + SteamUtils.GetAppID().m_AppId);
                invite = Callback<GameLobbyJoinRequested_t>.Create(e => Join(e.m_steamIDLobby));
                entered = Callback<LobbyEnter_t>.Create(OnEntered);
                // Fires on lobby membership changes. If the tracked lobby's owner no longer
                // matches Owner while a session runs, the session is ended, since ownership moving
                // to another member is not handled.
                changed = Callback<LobbyChatUpdate_t>.Create(e =>
                {
                    if (Lobby.m_SteamID == e.m_ulSteamIDLobby && net.Active
                        && SteamMatchmaking.GetLobbyOwner(Lobby) != Owner)
                        net.Leave("Steam lobby host left. Host migration is not supported.");
                });
                // Bound to a real request later, when Host passes the CreateLobby call handle to
                // Set.
                created = CallResult<LobbyCreated_t>.Create(OnCreated);
                SetupFriends();
                string[] args = Environment.GetCommandLineArgs();
                // The bound i + 1 < Length keeps args[i + 1] in range. For {"game.exe",
                // "+connect_lobby", "123"}, Join receives ID 123, and Join ignores it unless it is
                // a valid lobby ID.
                for (int i = 0; i + 1 < args.Length; i++)
                    if (args[i] == "+connect_lobby" && ulong.TryParse(args[i + 1], out ulong l))
                        Join(new CSteamID(l));
            }
            catch (Exception e) { Available = false; Status = "Steam unavailable: " + e.Message; }
        }
        /// <summary>Development-only fallback for an executable launched without its adjacent app ID file.</summary>
        public static uint DevelopmentAppId(string dataPath, bool searchExternal = true)
        {
            // Checks dataPath and at most three of its parents. For ".../Game_Data" that is
            // Game_Data, the folder holding the executable and two levels above. The first file
            // whose trimmed text parses as a nonzero uint wins.
            if (searchExternal)
            {
                var directory = new DirectoryInfo(dataPath);
                for (int i = 0; i < 4 && directory != null; i++, directory = directory.Parent)
                {
                    var file = Path.Combine(directory.FullName, "steam_appid.txt");
                    if (File.Exists(file) && uint.TryParse(File.ReadAllText(file).Trim(), out uint external) && external != 0)
                        return external;
                }
            }
            // Release builds stop here with 0, so Awake sets no environment variables and relies
            // on Steam's own setup.
            if (!Debug.isDebugBuild) return 0;
            // Development-only packaged fallback; release/distributed builds keep strict attachment requirements.
            var asset = Resources.Load<TextAsset>("SteamDevelopmentAppId");
            // Returns 0 if the Resources asset is missing, fails to parse or holds zero.
            return asset != null && uint.TryParse(asset.text.Trim(), out uint packaged) && packaged != 0 ? packaged : 0;
        }
        void Update()
        {
            if (Available)
            {
                // The Steam callbacks registered in Awake and SetupFriends run only inside this
                // call, so their handlers run here on Unity's main thread.
                SteamAPI.RunCallbacks();
                TickFriends();
            }
            // Frees Host and Join for another try. A result that arrives later finds Busy false,
            // and OnCreated or OnEntered then leaves that lobby.
            if (Busy && Time.realtimeSinceStartup - pendingAt > 20f) { Busy = false; net.Status = "Steam lobby request timed out. Try again."; }
        }
        public void Host()
        {
            if (!Available || Busy || net.Active) return;
            Busy = true; pendingAt = Time.realtimeSinceStartup; net.Status = "Creating Steam friends lobby…";
            // The call handle from CreateLobby goes to created, so OnCreated receives this lobby's
            // result, with room for up to MaxPlayers members.
            created.Set(SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, MultiplayerSession.MaxPlayers));
        }
        void OnCreated(LobbyCreated_t e, bool failure)
        {
            // The request timed out or a session began in the meantime. A lobby that was still
            // created is left rather than kept open.
            if (!Busy || net.Active) { if (e.m_eResult == EResult.k_EResultOK) SteamMatchmaking.LeaveLobby(new CSteamID(e.m_ulSteamIDLobby)); return; }
            Busy = false;
            if (failure || e.m_eResult != EResult.k_EResultOK) { net.Status = "Steam lobby creation failed: " + e.m_eResult; return; }
            // The creator owns a new lobby, so Owner is the local user.
            Lobby = new CSteamID(e.m_ulSteamIDLobby); Owner = SteamUser.GetSteamID();
            // These four keys are what joiners check in OnEntered and what friends' pickers read
            // in RefreshFriends.
            SteamMatchmaking.SetLobbyData(Lobby, "game", GameKey);
            SteamMatchmaking.SetLobbyData(Lobby, "protocol", ProtocolVersion.ToString());
            SteamMatchmaking.SetLobbyData(Lobby, "name", "Hauntfall / " + SteamFriends.GetPersonaName());
            SteamMatchmaking.SetLobbyData(Lobby, "phase", "lobby");
            net.BeginSteam(Lobby, true);
            PublishPresence();
        }
        public void Join(CSteamID id)
        {
            if (!Available || Busy || !id.IsValid() || !id.IsLobby()) return;
            // An active session that is not in a match is left so the invite can be taken; during
            // a match the invite is refused.
            if (net.InMatch) { net.Status = "Finish or leave the current contract before accepting a lobby invite."; return; }
            if (net.Active) net.Leave("Joining Steam invite…");
            Busy = true; pendingAt = Time.realtimeSinceStartup; net.MenuVisible = true; net.Status = "Joining Steam lobby…";
            SteamMatchmaking.JoinLobby(id);
        }
        void OnEntered(LobbyEnter_t e)
        {
            // Steam also reports entering the lobby we just created. These first checks drop that
            // case, since the session is already running or we own the lobby.
            if (net.Active && net.IsSteam) return;
            var l = new CSteamID(e.m_ulSteamIDLobby);
            if (SteamMatchmaking.GetLobbyOwner(l) == SteamUser.GetSteamID()) return;
            // An entry nobody asked for, or one arriving after the timeout, is left straight away.
            if (!Busy || net.Active) { SteamMatchmaking.LeaveLobby(l); return; }
            Busy = false;
            if (e.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
            { net.Status = "Steam could not join this lobby (full, closed or unavailable)."; return; }
            if (SteamMatchmaking.GetLobbyOwner(l) == SteamUser.GetSteamID()) return;
            // Both keys must match exactly, or the lobby is left. A lobby without them also fails,
            // because GetLobbyData then returns a different string.
            if (SteamMatchmaking.GetLobbyData(l, "game") != GameKey || SteamMatchmaking.GetLobbyData(l, "protocol") != ProtocolVersion.ToString())
            { SteamMatchmaking.LeaveLobby(l); net.Status = "This invite is for a different game version."; return; }
            // The owner is recorded so the LobbyChatUpdate handler can notice when the host
            // leaves.
            Lobby = l; Owner = SteamMatchmaking.GetLobbyOwner(l);
            net.BeginSteam(l, false);
            PublishPresence();
        }
        public void Invite()
        {
            if (!Available) return;
            FriendsVisible = true;
            RefreshFriends(true);
            // The hint depends on whether we already have a lobby to invite into.
            FriendStatus = Lobby.IsValid()
                ? "Choose a friend to invite. They should already be running this build."
                : "Join an available friend lobby, or host your own to invite people.";
        }
        /// <summary>Friends and lobby browsers are derived from Steamworks' current friend list.</summary>
        public void RefreshFriends(bool requestData = true)
        {
            if (!Available) return;
            Friends.Clear();
            int count = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);
            for (int i = 0; i < count; i++)
            {
                var id = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate);
                var state = SteamFriends.GetFriendPersonaState(id);
                FriendGameInfo_t info;
                // Only friends running this exact app ID count as withApp. Others are listed with
                // no lobby.
                bool withApp = SteamFriends.GetFriendGamePlayed(id, out info) && info.m_gameID.AppID() == SteamUtils.GetAppID();
                var lobby = withApp ? info.m_steamIDLobby : CSteamID.Nil;
                CSteamID parsed;
                // If the game info carries no lobby, the friend's "connect" rich presence is
                // parsed instead; PublishPresence writes that key.
                if (withApp && !lobby.IsValid() && TryConnectString(SteamFriends.GetFriendRichPresence(id, "connect"), out parsed)) lobby = parsed;
                // Offline friends are skipped unless Steam still reports them in this app.
                if (state == EPersonaState.k_EPersonaStateOffline && !withApp) continue;
                bool here = Lobby.IsValid() && lobby == Lobby;
                // GetLobbyData reads Steam's cached values. RequestLobbyData asks for fresh ones,
                // and when they arrive the LobbyDataUpdate handler calls RefreshFriends(false), so
                // an update cannot trigger another request.
                bool sameGame = lobby.IsValid() && SteamMatchmaking.GetLobbyData(lobby, "game") == GameKey;
                if (lobby.IsValid() && requestData) SteamMatchmaking.RequestLobbyData(lobby);
                Friends.Add(new Friend
                {
                    Id = id,
                    Lobby = lobby,
                    Name = SteamFriends.GetFriendPersonaName(id),
                    Here = here,
                    Joinable = !here && sameGame && SteamMatchmaking.GetLobbyData(lobby, "protocol") == ProtocolVersion.ToString() && SteamMatchmaking.GetLobbyData(lobby, "phase") == "lobby",
                    State = here ? "In your lobby"
                        : !sameGame ? (!withApp ? state.ToString().Replace("k_EPersonaState", "") : "Playing App " + SteamUtils.GetAppID().m_AppId.ToString())
                        : SteamMatchmaking.GetLobbyData(lobby, "protocol") != ProtocolVersion.ToString() ? "Hauntfall / different build: everyone needs 0.18"
                        : SteamMatchmaking.GetLobbyData(lobby, "phase") == "match" ? "Hauntfall / contract in progress" : "Hauntfall / open lobby"
                });
            }
            // Joinable friends sort ahead of the rest, then names compare without regard to case.
            Friends.Sort((a, b) => a.Joinable != b.Joinable ? (a.Joinable ? -1 : 1) : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        }
        public bool InviteFriend(CSteamID id)
        {
            // Every precondition shares one message: a lobby exists, no match is running, there is
            // a free place, and the target is a Steam friend.
            if (!Available || !Lobby.IsValid() || net.InMatch || SteamMatchmaking.GetNumLobbyMembers(Lobby) >= MultiplayerSession.MaxPlayers || SteamFriends.GetFriendRelationship(id) != EFriendRelationship.k_EFriendRelationshipFriend)
            {
                FriendStatus = "Host an open Steam lobby with a free place before inviting.";
                return false;
            }
            float last;
            // If a send to this friend succeeded at 10.0s, a retry at 13.5s is refused and one at
            // 15.1s goes through. Only successful sends are recorded, so retries after a failed
            // send are never throttled.
            if (sentAt.TryGetValue(id.m_SteamID, out last) && Time.realtimeSinceStartup - last < 5f)
            {
                FriendStatus = "Invitation already requested. Wait a few seconds before retrying.";
                return false;
            }
            bool sent = SteamMatchmaking.InviteUserToLobby(Lobby, id);
            if (sent) sentAt[id.m_SteamID] = Time.realtimeSinceStartup;
            FriendStatus = sent ? "Steam accepted the invitation request for " + SteamFriends.GetFriendPersonaName(id) + ". They can also join using the lobby code." : "Steam could not send that invitation. Try the lobby code below.";
            return sent;
        }
        public void OpenOverlay()
        {
            if (OverlayAvailable && Lobby.IsValid()) SteamFriends.ActivateGameOverlayInviteDialog(Lobby);
            else FriendStatus = "Steam overlay is not attached. Use the in-game Invite buttons or lobby code.";
        }
        public void JoinCode()
        {
            ulong value;
            // The code must parse as a ulong and carry the lobby account type, or the player is
            // asked to paste it again.
            if (!ulong.TryParse(LobbyCodeInput.Trim(), out value) || !new CSteamID(value).IsLobby()) { FriendStatus = "Paste the numeric lobby code shown by your host."; return; }
            FriendsVisible = false;
            Join(new CSteamID(value));
        }
        public void AcceptIncoming()
        {
            // IncomingLobby is cleared before Join, so HasIncoming turns false even if Join
            // refuses the lobby.
            var lobby = IncomingLobby;
            IncomingLobby = CSteamID.Nil;
            FriendsVisible = false;
            Join(lobby);
        }
        /// <summary>
        /// Turns true only once the invited lobby's data has arrived with our game key, which
        /// follows the RequestLobbyData call in receivedInvite.
        /// </summary>
        public bool HasIncoming { get { return Available && IncomingLobby.IsValid() && SteamMatchmaking.GetLobbyData(IncomingLobby, "game") == GameKey; } }
        void SetupFriends()
        {
            richJoin = Callback<GameRichPresenceJoinRequested_t>.Create(e =>
            {
                CSteamID lobby;
                // The connect text comes from the friend's rich presence; malformed text is
                // ignored.
                if (TryConnectString(e.m_rgchConnect, out lobby)) Join(lobby);
            });
            receivedInvite = Callback<LobbyInvite_t>.Create(e =>
            {
                // Invites for other apps or from non-friends are dropped. Accepted ones are only
                // stored, and AcceptIncoming joins them.
                if (e.m_ulGameID != SteamUtils.GetAppID().m_AppId) return;
                var friend = new CSteamID(e.m_ulSteamIDUser);
                if (SteamFriends.GetFriendRelationship(friend) != EFriendRelationship.k_EFriendRelationshipFriend) return;
                IncomingLobby = new CSteamID(e.m_ulSteamIDLobby);
                IncomingName = SteamFriends.GetFriendPersonaName(friend);
                SteamMatchmaking.RequestLobbyData(IncomingLobby);
            });
            lobbyData = Callback<LobbyDataUpdate_t>.Create(e =>
            {
                // Only a successful data update for the stored invite that carries our game key
                // shows the prompt, and the menu opens only outside a match.
                if (e.m_ulSteamIDLobby == IncomingLobby.m_SteamID && e.m_bSuccess != 0 && SteamMatchmaking.GetLobbyData(IncomingLobby, "game") == GameKey)
                {
                    net.MenuVisible = !net.InMatch;
                    net.Status = IncomingName + " invited you to Hauntfall. Open Steam friends to accept.";
                    HauntGame.Instance.SetCursor();
                }
                // Any lobby data update redraws an open picker from cached data without requesting
                // more.
                if (FriendsVisible) RefreshFriends(false);
            });
        }
        public static bool TryConnectString(string value, out CSteamID lobby)
        {
            lobby = CSteamID.Nil;
            // Empty input and input longer than 80 characters are rejected before splitting.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 80) return false;
            // Empty entries are dropped, so runs of spaces still give exactly two tokens: the
            // marker and the number.
            var parts = value.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            ulong raw;
            if (parts.Length != 2 || parts[0] != "+connect_lobby" || !ulong.TryParse(parts[1], out raw)) return false;
            var parsed = new CSteamID(raw);
            // IDs that are invalid or not lobbies are rejected, and lobby stays Nil.
            if (!parsed.IsValid() || !parsed.IsLobby()) return false;
            lobby = parsed;
            return true;
        }
        public void PublishPresence()
        {
            if (!Available) return;
            if (!Lobby.IsValid()) { SteamFriends.ClearRichPresence(); return; }
            // The lobby counts as open only outside a match, with phase other than "match" and a
            // free place. When it is closed, "connect" is set to null, which removes the key, so
            // friends get no join option.
            bool open = !net.InMatch && SteamMatchmaking.GetLobbyData(Lobby, "phase") != "match" && SteamMatchmaking.GetNumLobbyMembers(Lobby) < MultiplayerSession.MaxPlayers;
            SteamFriends.SetRichPresence("connect", open ? ConnectString : null);
            SteamFriends.SetRichPresence("status", net.InMatch ? "Hauntfall / investigating Ashwood" : "Hauntfall / lobby open");
            SteamFriends.SetRichPresence("steam_player_group", Lobby.ToString());
            SteamFriends.SetRichPresence("steam_player_group_size", SteamMatchmaking.GetNumLobbyMembers(Lobby).ToString());
        }
        void TickFriends()
        {
            // Presence is republished every two seconds, and while the picker is open friends are
            // refreshed every three.
            if (Time.realtimeSinceStartup >= presenceAt) { presenceAt = Time.realtimeSinceStartup + 2f; PublishPresence(); }
            if (FriendsVisible && Time.realtimeSinceStartup >= refreshAt) { refreshAt = Time.realtimeSinceStartup + 3f; RefreshFriends(true); }
        }
        public void SetJoinable(bool value)
        {
            // Only the host changes joinability and phase, but presence is republished either way
            // so the "connect" key follows the new state.
            if (Available && Lobby.IsValid() && net.IsHost)
            {
                SteamMatchmaking.SetLobbyJoinable(Lobby, value);
                SteamMatchmaking.SetLobbyData(Lobby, "phase", value ? "lobby" : "match");
            }
            PublishPresence();
        }
        public void Leave()
        {
            if (Available && Lobby.IsValid()) SteamMatchmaking.LeaveLobby(Lobby);
            if (Available) SteamFriends.ClearRichPresence();
            // Resets local lobby state whether or not Steam is available; the network session is
            // not touched here.
            Lobby = CSteamID.Nil; Busy = false; FriendsVisible = false;
        }
        void OnApplicationQuit() { if (net && net.IsSteam) net.Leave("Game closed."); }
        void OnDestroy()
        {
            if (Available) {
                if (net && net.IsSteam) net.Leave("Steam closed.");
                // The session and lobby are left and the callbacks disposed before
                // SteamAPI.Shutdown, since all of them call into Steam.
                Leave(); invite?.Dispose(); entered?.Dispose(); changed?.Dispose(); created?.Dispose(); DisposeFriends(); SteamAPI.Shutdown(); Available = false;
            }
        }
        void DisposeFriends() { richJoin?.Dispose(); receivedInvite?.Dispose(); lobbyData?.Dispose(); }
    }
    public sealed class SteamSetupChecks : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-hauntfall-steam-fallback-test") < 0) return;
            new GameObject("Steam packaged ID check").AddComponent<SteamSetupChecks>();
        }
        System.Collections.IEnumerator Start()
        {
            // The SteamAPI integration under test emits diagnostics through Unity. Silence playback, but do not
            // disable Debug.isDebugBuild, because the validated development Steam App ID fallback itself requires it.
            AudioListener.volume = 0f;
            // Waiting two frames lets the scene's components finish their start-up before the test
            // reads them.
            yield return null; yield return null;
            var game = HauntGame.Instance;
            var steam = game.Net.Steam;
            // The path does not exist and the external search is off, so only the packaged
            // development asset can give the expected ID. Failures exit with code 1.
            if (SteamLobby.DevelopmentAppId("/missing-translocated-app/Contents", false) != 480u || !steam.Available)
            { Debug.LogError("STEAM_CHECK_FAILED / " + steam.Status); Application.Quit(1); yield break; }
            steam.Host();
            // The wait stops when the session starts, when Busy clears or after 15 seconds, which
            // is shorter than the 20-second Busy timeout.
            float end = Time.realtimeSinceStartup + 15f;
            while (!game.Net.Active && steam.Busy && Time.realtimeSinceStartup < end) yield return null;
            if (!game.Net.Active || !game.Net.IsSteam || !game.Net.IsHost || !steam.Lobby.IsValid())
            { Debug.LogError("STEAM_CHECK_FAILED / " + game.Net.Status); Application.Quit(1); yield break; }
            steam.PublishPresence(); steam.Invite(); steam.RefreshFriends(true);
            // The connect string must parse back to the hosted lobby and match what Steam reports
            // as our own "connect" presence.
            if (!steam.FriendsVisible || !SteamLobby.TryConnectString(steam.ConnectString, out CSteamID parsed) || parsed != steam.Lobby
                || SteamFriends.GetFriendRichPresence(SteamUser.GetSteamID(), "connect") != steam.ConnectString)
            { Debug.LogError("STEAM_CHECK_FAILED / Friend picker or rich-presence join information missing"); Application.Quit(1); yield break; }
            // Closing the lobby sets the phase to "match", so PublishPresence must remove the
            // "connect" key.
            steam.SetJoinable(false);
            if (!string.IsNullOrEmpty(SteamFriends.GetFriendRichPresence(SteamUser.GetSteamID(), "connect")))
            { Debug.LogError("STEAM_CHECK_FAILED / Closed lobby must clear Join Game presence"); Application.Quit(1); yield break; }
            // The lobby is reopened, then after the session is left the "connect" key must read
            // back empty.
            steam.SetJoinable(true);
            game.Net.Leave("Left the session.");
            if (!string.IsNullOrEmpty(SteamFriends.GetFriendRichPresence(SteamUser.GetSteamID(), "connect")))
            { Debug.LogError("STEAM_CHECK_FAILED / Leaving must clear connection presence"); Application.Quit(1); yield break; }
            Debug.Log("HAUNTFALL_STEAM_FALLBACK_OK / Packaged App ID initialized Steam and created a friends lobby; lobby left cleanly.");
            Application.Quit(0);
        }
    }
}
