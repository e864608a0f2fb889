// Stand-in for Steamworks.NET, the C# binding of the Steam API, as Hauntfall calls it: the signed-in Steam user, the Steam
// client's friends with rich presence, friends lobbies with data and invitations, and SteamNetworkingMessages relay messages.
// "Steam" here is the game processes on this machine: they meet in a shared temp folder and exchange messages over loopback
// UDP (SteamClient.cs). Callbacks and call results fire from SteamAPI.RunCallbacks. Nothing in it talks to Valve.
using System;
using System.Runtime.InteropServices;

namespace Steamworks
{
    // ---- ids -------------------------------------------------------------------------------------------------------------
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct CSteamID
    {
        public static readonly CSteamID Nil = new CSteamID();
        public ulong m_SteamID;
        public CSteamID(ulong ulSteamID) { m_SteamID = ulSteamID; }
        public bool IsValid() { return m_SteamID != 0; }
        /// <summary>Lobbies are chat-room ids: account type 8 (chat) in bits 52-55.</summary>
        public bool IsLobby() { return ((m_SteamID >> 52) & 0xF) == 8; }
        public static bool operator ==(CSteamID x, CSteamID y) { return x.m_SteamID == y.m_SteamID; }
        public static bool operator !=(CSteamID x, CSteamID y) { return x.m_SteamID != y.m_SteamID; }
        public override bool Equals(object other) { return other is CSteamID id && id.m_SteamID == m_SteamID; }
        public override int GetHashCode() { return m_SteamID.GetHashCode(); }
        public override string ToString() { return m_SteamID.ToString(); }
    }

    public struct AppId_t
    {
        public uint m_AppId;
        internal AppId_t(uint value) { m_AppId = value; }
        public static bool operator ==(AppId_t x, AppId_t y) { return x.m_AppId == y.m_AppId; }
        public static bool operator !=(AppId_t x, AppId_t y) { return x.m_AppId != y.m_AppId; }
        public override bool Equals(object other) { return other is AppId_t id && id.m_AppId == m_AppId; }
        public override int GetHashCode() { return m_AppId.GetHashCode(); }
        public override string ToString() { return m_AppId.ToString(); }
    }

    /// <summary>A 64-bit game id; for a plain Steam app it is the app id (low 24 bits).</summary>
    public struct CGameID
    {
        internal ulong m_GameID;
        internal CGameID(ulong id) { m_GameID = id; }
        internal CGameID(AppId_t app) { m_GameID = app.m_AppId & 0xFFFFFFu; }
        public AppId_t AppID() { return new AppId_t((uint)(m_GameID & 0xFFFFFF)); }
        public override string ToString() { return m_GameID.ToString(); }
    }

    /// <summary>Handle of an asynchronous Steam call; its result arrives through a CallResult.</summary>
    public struct SteamAPICall_t
    {
        internal ulong m_SteamAPICall;
        internal SteamAPICall_t(ulong handle) { m_SteamAPICall = handle; }
    }

    // ---- enums and constants (Steam's numeric values) ---------------------------------------------------------------------
    public enum ESteamAPIInitResult { k_ESteamAPIInitResult_OK = 0, k_ESteamAPIInitResult_FailedGeneric = 1 }
    public enum EResult { k_EResultOK = 1, k_EResultFail = 2, k_EResultLimitExceeded = 25 }
    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1, k_EChatRoomEnterResponseDoesntExist = 2, k_EChatRoomEnterResponseNotAllowed = 3,
        k_EChatRoomEnterResponseFull = 4, k_EChatRoomEnterResponseError = 5
    }
    [Flags] public enum EFriendFlags { k_EFriendFlagImmediate = 0x04 }
    public enum EFriendRelationship { k_EFriendRelationshipNone = 0, k_EFriendRelationshipFriend = 3 }
    public enum ELobbyType { k_ELobbyTypeFriendsOnly = 1 }
    public enum EPersonaState { k_EPersonaStateOffline = 0, k_EPersonaStateOnline = 1 }
    public enum ESteamNetworkingConfigDataType { k_ESteamNetworkingConfig_Int32 = 1 }
    public enum ESteamNetworkingConfigScope { k_ESteamNetworkingConfig_Global = 1 }
    public enum ESteamNetworkingConfigValue { k_ESteamNetworkingConfig_P2P_Transport_ICE_Enable = 104 }

    public static class Constants
    {
        public const int k_nSteamNetworkingSend_NoNagle = 1;
        public const int k_nSteamNetworkingSend_UnreliableNoDelay = 5;
        public const int k_nSteamNetworkingSend_Reliable = 8;
    }

    // ---- callback and call-result payloads -------------------------------------------------------------------------------
    public struct LobbyCreated_t { public EResult m_eResult; public ulong m_ulSteamIDLobby; }
    public struct LobbyEnter_t { public ulong m_ulSteamIDLobby; public uint m_EChatRoomEnterResponse; }
    public struct LobbyChatUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        internal ulong m_ulSteamIDUserChanged, m_ulSteamIDMakingChange;
        internal uint m_rgfChatMemberStateChange; // 1 entered, 2 left, 4 disconnected
    }
    public struct LobbyDataUpdate_t { public ulong m_ulSteamIDLobby; internal ulong m_ulSteamIDMember; public byte m_bSuccess; }
    public struct LobbyInvite_t { public ulong m_ulSteamIDUser; public ulong m_ulSteamIDLobby; public ulong m_ulGameID; }
    /// <summary>Posted when the user accepts a lobby invite or "Join game" in the Steam overlay/client UI, which this stand-in has none of.</summary>
    public struct GameLobbyJoinRequested_t { public CSteamID m_steamIDLobby; }
    /// <summary>Posted when the user joins a friend through Steam UI using the friend's "connect" rich presence (no such UI here).</summary>
    public struct GameRichPresenceJoinRequested_t { public string m_rgchConnect; }
    public struct FriendGameInfo_t { public CGameID m_gameID; public CSteamID m_steamIDLobby; }

    [StructLayout(LayoutKind.Sequential)]
    public struct SteamNetworkingIdentity
    {
        internal const int TypeSteamID = 16;
        internal int m_eType;
        internal int m_cbSize;
        internal ulong m_steamID64;
        public void SetSteamID(CSteamID steamID) { m_eType = TypeSteamID; m_cbSize = 8; m_steamID64 = steamID.m_SteamID; }
        public CSteamID GetSteamID() { return m_eType == TypeSteamID ? new CSteamID(m_steamID64) : CSteamID.Nil; }
    }
    public struct SteamNetConnectionInfo_t
    {
        public SteamNetworkingIdentity m_identityRemote;
        internal int m_eEndReason;
        internal string m_szEndDebug;
    }
    public struct SteamNetworkingMessagesSessionRequest_t { public SteamNetworkingIdentity m_identityRemote; }
    public struct SteamNetworkingMessagesSessionFailed_t { public SteamNetConnectionInfo_t m_info; }

    /// <summary>A received message, handed out as a native block (header then payload) that Release frees.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SteamNetworkingMessage_t
    {
        public IntPtr m_pData;
        public int m_cbSize;
        public SteamNetworkingIdentity m_identityPeer;
        internal long m_usecTimeReceived;
        internal long m_nMessageNumber;
        internal int m_nChannel;
        internal int m_nFlags;
        public static SteamNetworkingMessage_t FromIntPtr(IntPtr msg) { return Marshal.PtrToStructure<SteamNetworkingMessage_t>(msg); }
        public static void Release(IntPtr pMsg) { Relay.Release(pMsg); }
    }

    // ---- callbacks -------------------------------------------------------------------------------------------------------
    public sealed class Callback<T> : IDisposable, ICallbackTarget where T : struct
    {
        public delegate void DispatchDelegate(T param);
        readonly DispatchDelegate func;
        bool disposed;
        Callback(DispatchDelegate func) { this.func = func; }
        public static Callback<T> Create(DispatchDelegate func)
        {
            if (func == null) throw new ArgumentNullException(nameof(func));
            var callback = new Callback<T>(func);
            SteamClient.Register(typeof(T), callback);
            return callback;
        }
        void ICallbackTarget.Dispatch(object payload) { if (!disposed) func((T)payload); }
        public void Dispose() { if (disposed) return; disposed = true; SteamClient.Unregister(typeof(T), this); }
    }

    public sealed class CallResult<T> : IDisposable, ICallResultTarget where T : struct
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);
        APIDispatchDelegate func;
        ulong call;
        CallResult(APIDispatchDelegate func) { this.func = func; }
        public static CallResult<T> Create(APIDispatchDelegate func = null) { return new CallResult<T>(func); }
        /// <summary>Waits for the result of hAPICall (replacing any call it was waiting for).</summary>
        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null) this.func = func;
            if (call != 0) SteamClient.ClearCallResult(call, this);
            call = hAPICall.m_SteamAPICall;
            if (call != 0) SteamClient.SetCallResult(call, this);
        }
        void ICallResultTarget.Complete(object payload, bool ioFailure)
        {
            call = 0;
            if (payload is T result && func != null) func(result, ioFailure);
        }
        public void Dispose() { if (call != 0) SteamClient.ClearCallResult(call, this); call = 0; func = null; }
    }

    // ---- interfaces ------------------------------------------------------------------------------------------------------
    public static class SteamAPI
    {
        /// <summary>Signs in when the SteamAppId environment variable names the app; else returns a failure and says why.</summary>
        public static ESteamAPIInitResult InitEx(out string OutSteamErrMsg)
        {
            return SteamClient.Init(out OutSteamErrMsg) ? ESteamAPIInitResult.k_ESteamAPIInitResult_OK : ESteamAPIInitResult.k_ESteamAPIInitResult_FailedGeneric;
        }
        public static void RunCallbacks() { SteamClient.RunCallbacks(); }
        public static void Shutdown() { SteamClient.Shutdown(); }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() { return SteamClient.Ready ? new CSteamID(SteamClient.Me) : CSteamID.Nil; }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID() { return new AppId_t(SteamClient.Ready ? SteamClient.AppId : SteamClient.EnvironmentAppId()); }
        /// <summary>There is no Steam overlay in this stand-in.</summary>
        public static bool IsOverlayEnabled() { return false; }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() { return SteamClient.Ready ? SteamClient.Name : ""; }
        public static int GetFriendCount(EFriendFlags iFriendFlags) { return SteamClient.FriendCount(iFriendFlags); }
        public static CSteamID GetFriendByIndex(int iFriend, EFriendFlags iFriendFlags) { return new CSteamID(SteamClient.FriendByIndex(iFriend, iFriendFlags)); }
        public static string GetFriendPersonaName(CSteamID steamIDFriend) { return SteamClient.PersonaName(steamIDFriend.m_SteamID); }
        public static EPersonaState GetFriendPersonaState(CSteamID steamIDFriend)
        {
            return SteamClient.SignedIn(steamIDFriend.m_SteamID) ? EPersonaState.k_EPersonaStateOnline : EPersonaState.k_EPersonaStateOffline;
        }
        public static EFriendRelationship GetFriendRelationship(CSteamID steamIDFriend)
        {
            return SteamClient.IsFriend(steamIDFriend.m_SteamID) ? EFriendRelationship.k_EFriendRelationshipFriend : EFriendRelationship.k_EFriendRelationshipNone;
        }
        public static bool GetFriendGamePlayed(CSteamID steamIDFriend, out FriendGameInfo_t pFriendGameInfo)
        {
            return SteamClient.GamePlayed(steamIDFriend.m_SteamID, out pFriendGameInfo);
        }
        public static string GetFriendRichPresence(CSteamID steamIDFriend, string pchKey) { return SteamClient.RichPresence(steamIDFriend.m_SteamID, pchKey); }
        /// <summary>A null or empty value removes the key.</summary>
        public static bool SetRichPresence(string pchKey, string pchValue) { return SteamClient.SetRichPresence(pchKey, pchValue); }
        public static void ClearRichPresence() { SteamClient.ClearRichPresence(); }
        /// <summary>No overlay can open here: prints a line and does nothing.</summary>
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
        {
            Console.WriteLine("[Steam stand-in] No Steam overlay: ActivateGameOverlayInviteDialog(" + steamIDLobby + ") does nothing; invite from the game's friends list.");
        }
    }

    public static class SteamMatchmaking
    {
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers) { return new SteamAPICall_t(SteamClient.CreateLobby((int)eLobbyType, cMaxMembers)); }
        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby) { return new SteamAPICall_t(SteamClient.JoinLobby(steamIDLobby.m_SteamID)); }
        public static void LeaveLobby(CSteamID steamIDLobby) { SteamClient.LeaveLobby(steamIDLobby.m_SteamID); }
        public static bool InviteUserToLobby(CSteamID steamIDLobby, CSteamID steamIDInvitee) { return SteamClient.Invite(steamIDLobby.m_SteamID, steamIDInvitee.m_SteamID); }
        public static bool RequestLobbyData(CSteamID steamIDLobby) { return SteamClient.RequestLobbyData(steamIDLobby.m_SteamID); }
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) { return SteamClient.LobbyData(steamIDLobby.m_SteamID, pchKey); }
        /// <summary>Only the lobby owner can set data; an empty value removes the key.</summary>
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) { return SteamClient.SetLobbyData(steamIDLobby.m_SteamID, pchKey, pchValue); }
        public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable) { return SteamClient.SetLobbyJoinable(steamIDLobby.m_SteamID, bLobbyJoinable); }
        /// <summary>Owner and members are visible to members only (Nil / 0 otherwise).</summary>
        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) { return new CSteamID(SteamClient.LobbyOwner(steamIDLobby.m_SteamID)); }
        public static int GetNumLobbyMembers(CSteamID steamIDLobby) { return SteamClient.LobbyMemberCount(steamIDLobby.m_SteamID); }
        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember) { return new CSteamID(SteamClient.LobbyMember(steamIDLobby.m_SteamID, iMember)); }
    }

    public static class SteamNetworkingMessages
    {
        public static EResult SendMessageToUser(ref SteamNetworkingIdentity identityRemote, IntPtr pubData, uint cubData, int nSendFlags, int nRemoteChannel)
        {
            if (!SteamClient.Ready) return EResult.k_EResultFail;
            return Relay.Send(identityRemote.GetSteamID().m_SteamID, pubData, cubData, nSendFlags, nRemoteChannel);
        }
        /// <summary>Fills outMessages with native messages (free each with SteamNetworkingMessage_t.Release); returns how many.</summary>
        public static int ReceiveMessagesOnChannel(int nLocalChannel, IntPtr[] ppOutMessages, int nMaxMessages)
        {
            return SteamClient.Ready ? Relay.Receive(nLocalChannel, ppOutMessages, nMaxMessages) : 0;
        }
        public static bool AcceptSessionWithUser(ref SteamNetworkingIdentity identityRemote)
        {
            return SteamClient.Ready && Relay.Accept(identityRemote.GetSteamID().m_SteamID);
        }
        public static bool CloseSessionWithUser(ref SteamNetworkingIdentity identityRemote)
        {
            return SteamClient.Ready && Relay.Close(identityRemote.GetSteamID().m_SteamID);
        }
    }

    public static class SteamNetworkingUtils
    {
        /// <summary>Loopback needs no relay network: nothing to initialise.</summary>
        public static void InitRelayNetworkAccess() { }
        /// <summary>Keeps the value (read as eDataType from pArg; a null pArg resets it) and returns true.</summary>
        public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj, ESteamNetworkingConfigDataType eDataType, IntPtr pArg)
        {
            return Relay.SetConfig((int)eValue, (int)eScopeType, scopeObj, (int)eDataType, pArg);
        }
    }
}
