/*
 * Carries JSON text between lobby members over Steam networking messages, maps each remote Steam
 * ID to a small integer peer id, and reports arrivals, losses and payloads as queued events. The
 * constructor registers session callbacks, turns off direct routing so traffic goes through
 * Steam's relay, and on a client preloads the lobby owner as peer 1. Poll hands out one event per
 * call and fetches new messages from Steam only when the queue is empty. Send and SendVoice write
 * to two separate channels, and Drop and Dispose close sessions and forget peers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

namespace Hauntfall {
    public sealed class SteamTransport : IGameTransport {
        /// <summary>
        /// Game data and voice use separate message channels, and Poll reads the data channel
        /// first.
        /// </summary>
        const int Channel = 47, VoiceChannel = 48;
        readonly CSteamID lobby, owner;
        readonly bool host;
        /// <summary>
        /// Maps peer id to Steam user. On a client, id 1 is the lobby owner; a host numbers joiners
        /// from 2 upward and holds at most four.
        /// </summary>
        readonly Dictionary<int,CSteamID> peers = new Dictionary<int,CSteamID>();
        readonly Queue<NetTransport.Event> events = new Queue<NetTransport.Event>();
        readonly IntPtr[] buffers = new IntPtr[32];
        /// <summary>
        /// Last id the host issued. Add pre-increments it, so the first joiner gets 2 and a dropped
        /// id is never handed out again.
        /// </summary>
        int next = 1;
        bool disposed;
        readonly Callback<SteamNetworkingMessagesSessionRequest_t> request;
        readonly Callback<SteamNetworkingMessagesSessionFailed_t> failed;
        public SteamTransport(CSteamID lobbyId,bool isHost){
            lobby=lobbyId;
            owner=SteamMatchmaking.GetLobbyOwner(lobby);
            host=isHost;
            request=Callback<SteamNetworkingMessagesSessionRequest_t>.Create(OnRequest);
            // Failures for users not in peers are ignored. A known peer gets a "lost" event but
            // stays in the map until Drop is called.
            failed=Callback<SteamNetworkingMessagesSessionFailed_t>.Create(e => {
                int id=Find(e.m_info.m_identityRemote.GetSteamID());
                if(id!=0)events.Enqueue(new NetTransport.Event{Id=id,Kind="lost"});
            });
            // Writes a 32-bit zero and applies it globally to the ICE-enable setting, which leaves
            // only relayed routes. The buffer is freed whether or not the call succeeds, and a
            // refused setting aborts construction.
            IntPtr value=System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
            try{
                System.Runtime.InteropServices.Marshal.WriteInt32(value,0);
                if(!SteamNetworkingUtils.SetConfigValue(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_P2P_Transport_ICE_Enable,ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global,IntPtr.Zero,ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32,value))throw new InvalidOperationException("Steam relay configuration failed");
            } finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(value); }
            SteamNetworkingUtils.InitRelayNetworkAccess();
            // A client talks only to the owner captured above, so it reports that connection at
            // once instead of waiting for a message.
            if(!host){peers[1]=owner;events.Enqueue(new NetTransport.Event{Id=1,Kind="connected"});}
        }
        /// <summary>
        /// The local user's own ID is always refused. A client accepts only the owner; a host
        /// accepts anyone in the lobby and rescans the member list on every call.
        /// </summary>
        bool Allowed(CSteamID user){
            if(user==SteamUser.GetSteamID())return false;
            if(!host)return user==owner;
            for(int i=0;i<SteamMatchmaking.GetNumLobbyMembers(lobby);i++)if(SteamMatchmaking.GetLobbyMemberByIndex(lobby,i)==user)return true;
            return false;
        }
        int Find(CSteamID user){foreach(KeyValuePair<int,CSteamID>p in peers)if(p.Value==user)return p.Key;return 0;}
        /// <summary>
        /// Returns the existing id for a known user, 0 when four peers are already held, and
        /// otherwise a fresh id with a "connected" event.
        /// </summary>
        int Add(CSteamID user){int existing=Find(user);if(existing!=0)return existing;if(peers.Count>=4)return 0;int id=++next;peers[id]=user;events.Enqueue(new NetTransport.Event{Id=id,Kind="connected"});return id;}
        /// <summary>
        /// Only a host registers accepted users; sessions that Allowed rejects are closed.
        /// </summary>
        void OnRequest(SteamNetworkingMessagesSessionRequest_t e){
            SteamNetworkingIdentity identity=e.m_identityRemote;
            if(Allowed(identity.GetSteamID())){SteamNetworkingMessages.AcceptSessionWithUser(ref identity);if(host)Add(identity.GetSteamID());}
            else SteamNetworkingMessages.CloseSessionWithUser(ref identity);
        }
        /// <summary>
        /// Reads up to 32 messages at a time, and the voice channel is read only when the data
        /// channel returned none. The finally block releases every received buffer, including those
        /// of skipped messages.
        /// </summary>
        public bool Poll(out NetTransport.Event item){
            if(!disposed&&events.Count==0){
                int count=SteamNetworkingMessages.ReceiveMessagesOnChannel(Channel,buffers,buffers.Length);
                bool voice=false;
                if(count==0){count=SteamNetworkingMessages.ReceiveMessagesOnChannel(VoiceChannel,buffers,buffers.Length);voice=true;}
                for(int i=0;i<count;i++){
                    try{
                        SteamNetworkingMessage_t message=SteamNetworkingMessage_t.FromIntPtr(buffers[i]);
                        CSteamID user=message.m_identityPeer.GetSteamID();
                        if(!Allowed(user))continue;
                        int id=Find(user);
                        // Only a data message can introduce a new peer on a host; voice from an
                        // unknown user is discarded.
                        if(id==0&&host&&!voice)id=Add(user);
                        if(id==0)continue;
                        // A payload under 2 bytes, or over 4096 on a host (65536 on a client),
                        // drops the sender and reports it lost. Voice over 2048 bytes is only
                        // skipped.
                        if(message.m_cbSize<2||message.m_cbSize>(host?4096:65536)){Drop(id);events.Enqueue(new NetTransport.Event{Id=id,Kind="lost"});continue;}
                        if(voice&&message.m_cbSize>2048)continue;
                        byte[] data=new byte[message.m_cbSize];
                        System.Runtime.InteropServices.Marshal.Copy(message.m_pData,data,0,data.Length);
                        events.Enqueue(new NetTransport.Event{Id=id,Kind=voice?"voice":"data",Data=System.Text.Encoding.UTF8.GetString(data)});
                    }finally{SteamNetworkingMessage_t.Release(buffers[i]);}
                }
            }
            item=events.Count>0?events.Dequeue():null;
            return item!=null;
        }
        /// <summary>
        /// Sends UTF-8 reliably without Nagle batching. An unknown id or a disposed transport is
        /// ignored, a body over 65536 bytes throws, and a non-OK result queues "lost" with the
        /// result name in Data.
        /// </summary>
        public void Send(int id,string json){
            CSteamID user;
            if(disposed||!peers.TryGetValue(id,out user))return;
            byte[] bytes=System.Text.Encoding.UTF8.GetBytes(json);
            if(bytes.Length>65536)throw new InvalidOperationException("Steam message too large");
            IntPtr pointer=System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes.Length);
            try{
                System.Runtime.InteropServices.Marshal.Copy(bytes,0,pointer,bytes.Length);
                SteamNetworkingIdentity identity=new SteamNetworkingIdentity();
                identity.SetSteamID(user);
                EResult result=SteamNetworkingMessages.SendMessageToUser(ref identity,pointer,(uint)bytes.Length,Constants.k_nSteamNetworkingSend_Reliable|Constants.k_nSteamNetworkingSend_NoNagle,Channel);
                if(result!=EResult.k_EResultOK)events.Enqueue(new NetTransport.Event{Id=id,Kind="lost",Data=result.ToString()});
            } finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(pointer); }
        }
        /// <summary>
        /// Works like Send but is unreliable and goes on the voice channel. Bodies over 2048 bytes
        /// and send results are ignored.
        /// </summary>
        public void SendVoice(int id,string json){
            CSteamID user;
            if(disposed||!peers.TryGetValue(id,out user))return;
            byte[] bytes=System.Text.Encoding.UTF8.GetBytes(json);
            if(bytes.Length>2048)return;
            IntPtr pointer=System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes.Length);
            try{
                System.Runtime.InteropServices.Marshal.Copy(bytes,0,pointer,bytes.Length);
                SteamNetworkingIdentity identity=new SteamNetworkingIdentity();
                identity.SetSteamID(user);
                SteamNetworkingMessages.SendMessageToUser(ref identity,pointer,(uint)bytes.Length,Constants.k_nSteamNetworkingSend_UnreliableNoDelay,VoiceChannel);
            } finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(pointer); }
        }
        /// <summary>
        /// Closes the session and forgets the id without queuing an event; an unknown id does
        /// nothing.
        /// </summary>
        public void Drop(int id){CSteamID user;if(peers.TryGetValue(id,out user)){SteamNetworkingIdentity identity=new SteamNetworkingIdentity();identity.SetSteamID(user);SteamNetworkingMessages.CloseSessionWithUser(ref identity);peers.Remove(id);}}
        /// <summary>
        /// Keys are copied first because Drop removes entries inside the loop. Once the flag is
        /// set, Poll stops reading from Steam and the Send methods return early.
        /// </summary>
        public void Dispose(){if(disposed)return;disposed=true;foreach(int id in new List<int>(peers.Keys))Drop(id);request.Dispose();failed.Dispose();events.Clear();}
    }
}
