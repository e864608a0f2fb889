/*
 * Runs a host-authoritative multiplayer session over a TCP or Steam transport. The host is always
 * id 1: it admits peers through a hello handshake, owns the member list, simulates the match and
 * streams a snapshot to each player, while clients send only poses, action requests, pings and
 * voice, and apply what comes back. Update drains transport events every frame, passes decoded
 * JSON to HandleServer or HandleClient, enforces timeouts and drives the send timers. All voice
 * goes through the host, which rate-limits and validates it, then routes it per listener with
 * VoiceRoute and ChooseBox. Host, Join or BeginSteam must run first, and Leave resets all shared
 * state.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using UnityEngine;

namespace Hauntfall
{
    /// <summary>
    /// An execution order of 100 makes this Update run after scripts with the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class MultiplayerSession : MonoBehaviour
    {
        /// <summary>
        /// MaxPlayers is checked only when a hello arrives. Protocol must equal the value a client
        /// sends in its hello, or the host rejects it.
        /// </summary>
        public const int Protocol = 15; public const int MaxPlayers = 5; public bool MenuVisible;
        /// <summary>
        /// sendAt paces snapshots (host) or poses (client) at 0.05 s. heartbeatAt paces the 1 s
        /// lobby or ping heartbeat. connectAt and lastServerAt drive the client's 8 s and 12 s
        /// timeouts.
        /// </summary>
        IGameTransport transport; HauntGame game; float sendAt, heartbeatAt, connectAt, lastServerAt;
        public bool Active {get;private set;} public bool IsHost {get;private set;} public bool InMatch {get;private set;}
        public string NameInput = "INVESTIGATOR", AddressInput = "127.0.0.1", PortInput = "7777", CodeInput = "", SessionCode = "";
        public string Status = "Host a session or join a friend's LAN/VPN address."; public string HostAddresses = "";
        public int LocalId {get;private set;} public int GhostId {get;private set;} public int RoundToken { get; private set; }
        /// <summary>
        /// pending maps a connection id to the time it connected, until its hello is accepted or it
        /// times out after 6 s. closing maps a rejected id to the time Update should drop it.
        /// </summary>
        readonly Dictionary<int,float> pending=new Dictionary<int,float>(), closing=new Dictionary<int,float>();
        public void SubmitVoice(string encoded, int sequence)
        {
            // Clients are no longer trusted to have checked this; the host repeats the checks in
            // HandleVoice.
            if (!InMatch || game.Phase == Phase.Finished) return;
            var m = new NetMessage { type="voice", voice=encoded, voiceSeq=sequence, epoch=RoundToken };
            // The host runs its own voice through the same validation and routing as remote voice,
            // so its audio is limited and positioned the same way.
            if (IsHost) HandleVoice(LocalMember, m); else SendVoice(1, m);
        }
        /// <summary>
        /// Delivery to the local player skips the network. A client always addresses the host (id
        /// 1), whatever id is passed.
        /// </summary>
        void SendVoice(int id,NetMessage message){if(id==LocalId){game.Voice.Receive(message);return;}transport?.SendVoice(IsHost?id:1,JsonUtility.ToJson(message));}
        public int BodyVoiceProfile(NetMember speaker)
        {
            // The ghost speaks with the victim's body profile while possessing. If the victim is
            // missing, profile 0 is used. When not possessing, the ghost gets profile 4, which
            // other speakers never get because their index is clamped to 0..3.
            if (speaker.id == GhostId) return game.Possession.Active ? Mathf.Clamp(Members.Find(m=>m.id==game.Possession.Victim)?.bodyIndex ?? 0,0,3) : 4;
            return Mathf.Clamp(speaker.bodyIndex,0,3);
        }
        public bool HandleVoice(NetMember speaker,NetMessage message)
        {
            // Only the host relays voice. The packet must carry the current RoundToken and a
            // sequence above the speaker's last accepted one, so replays and packets from an
            // earlier round fail. The encoded payload must also be exactly 432 characters.
            if (!IsHost || !InMatch || game.Phase == Phase.Finished || speaker == null || !speaker.alive || message.epoch != RoundToken || message.voiceSeq <= speaker.voiceSequence || message.voiceSeq <= 0 || message.voice == null || message.voice.Length != 432) return false;
            // Token bucket: tokens refill at 6/0.24 = 25 per second, with at most 1 s of elapsed
            // time counted, and are capped at 6. Example: 0.1 s after the last packet, 2.5 tokens
            // are added. A speaker can burst 6 packets and sustain about 25 a second.
            float now=Time.realtimeSinceStartup; speaker.voiceTokens=Mathf.Min(6,speaker.voiceTokens+Mathf.Clamp(now-speaker.voiceAt,0,1)*(6/0.24f)); speaker.voiceAt=now;
            // A token is spent before decoding, so packets that later fail decoding still use up
            // the budget.
            if (speaker.voiceTokens < 1) return false; speaker.voiceTokens--; byte[] opus; try { opus=Convert.FromBase64String(message.voice); }catch{return false;}
            // The sequence advances only after a successful decode. It advances before the silence
            // check, so quiet packets with RMS under 0.008 still move it forward but are not
            // relayed.
            if (!VoiceCodec.Decode(opus, out float[] pcm)) return false; speaker.voiceSequence=message.voiceSeq; if(VoiceCodec.Rms(pcm)<.008f)return false;
            // A possessed victim is silenced; the ghost speaks for that body instead.
            if(game.Possession.Active&&speaker.id==game.Possession.Victim)return false;
            // bodyVoice is the ghost talking without a body, which only reaches listeners through
            // spirit boxes and is blocked while Ghost.Safe is set. hidden tests the voiced body,
            // meaning the victim during possession, for being in a hiding place.
            bool bodyVoice=speaker.id==GhostId&&!game.Possession.Active; if(bodyVoice&&game.Ghost.Safe)return false; bool hidden=(speaker.id==GhostId&&game.Possession.Active?Members.Find(m=>m.id==game.Possession.Victim)??speaker:speaker).hiding>=0;
            // Each living listener that VoiceRoute can reach gets its own copy with its own
            // position, gain and occlusion. The ghost overhears an investigator's voice while
            // HuntLeft is above zero; that does not apply to the ghost's own radio voice.
            foreach(var listener in Members) if(listener.id!=speaker.id&&listener.alive&&VoiceRoute(speaker,listener,out var point,out var gain)){ if(!bodyVoice&&listener.id==GhostId&&game.Ghost.HuntLeft>0)game.HearVoice(speaker,point); SendVoice(listener.id,new NetMessage{type="voice",id=speaker.id,voice=message.voice,voiceSeq=message.voiceSeq,epoch=RoundToken,voiceBody=BodyVoiceProfile(speaker),radio=bodyVoice,voiceOccluded=hidden||Physics.Linecast(point,listener.position+Vector3.up*1.4f,-5,QueryTriggerInteraction.Ignore),position=point,voiceGain=gain});}
            // After relaying a radio voice, RadioVoiceLeft is set to 0.2 on the game.
            if(bodyVoice)game.RadioVoiceLeft=.2f; return true;
        }
        public bool VoiceRoute(NetMember speaker,NetMember listener,out Vector3 point,out float gain)
        {
            // Outputs are zeroed first, so every false return leaves point at the origin and gain
            // at 0.
            point=Vector3.zero;gain=0;if(speaker.id==listener.id||!speaker.alive||!listener.alive)return false;
            // A ghost without a body is heard only through spirit boxes: placed devices (0.2 m
            // above them) and boxes held by visible living investigators who own one (1 m up).
            // ChooseBox keeps the loudest box, and the route fails if the best gain is under
            // 0.015.
            if(speaker.id==GhostId&&!game.Possession.Active){if(game.Ghost.Safe||listener.id==GhostId)return false;foreach(var device in Devices)if(device.tool==(int)Tool.SpiritBox)ChooseBox(speaker,listener,device.position+Vector3.up*.2f,ref point,ref gain);foreach(var m in Members)if(m.id!=GhostId&&m.alive&&m.hiding<0&&m.tool==(int)Tool.SpiritBox&&game.OwnsTool(m.id,Tool.SpiritBox))ChooseBox(speaker,listener,m.position+Vector3.up,ref point,ref gain);return gain>=.015f;}
            // During possession, position, hiding and height come from the victim's body rather
            // than the ghost's member.
            var original=speaker.id==GhostId&&game.Possession.Active?Members.Find(m=>m.id==game.Possession.Victim)??speaker:speaker;
            // A hidden speaker's voice comes from the hiding place entry, not from the speaker's
            // own position.
            point=original.hiding>=0?game.House.HidingPlaces[original.hiding].Entry:original.position;
            // The voice is muffled if the speaker is hiding or anything on layer mask -5 blocks
            // the line between the two players' voice heights.
            bool muffled=original.hiding>=0||Physics.Linecast(original.position+Vector3.up*VoiceRules.Height(original),listener.position+Vector3.up*VoiceRules.Height(listener),-5,QueryTriggerInteraction.Ignore);
            // Gain is taken from the true positions even when point was moved to a hiding entry.
            // point is then raised to the speaker's voice height.
            gain=VoiceRules.Gain(original.position,listener.position,muffled);point+=Vector3.up*VoiceRules.Height(original);return gain>=.015f;
        }
        void ChooseBox(NetMember speaker,NetMember listener,Vector3 box,ref Vector3 point,ref float gain)
        {
            // A box is skipped if it is more than 1.6 m above or below the ghost, more than 6 m
            // from the ghost, or more than 8 m from the listener.
            if(Mathf.Abs(speaker.position.y-box.y)>1.6f||Vector3.Distance(speaker.position,box)>6||Vector3.Distance(listener.position,box)>8)return;
            // Occlusion is tested from 0.2 m above the box position passed in, to the listener's
            // 1.4 m head height.
            bool muffled=Physics.Linecast(box+Vector3.up*.2f,listener.position+Vector3.up*1.4f,-5,QueryTriggerInteraction.Ignore);float value=VoiceRules.Gain(box,listener.position,muffled);
            // Only a louder box replaces the current choice. On a tie the first one found is kept,
            // and placed devices are checked before held boxes.
            if(value>gain){gain=value;point=box;}
        }
        /// <summary>
        /// On the host these lists are authoritative. On a client Members is replaced wholesale by
        /// every welcome, lobby and start message.
        /// </summary>
        public readonly List<NetMember> Members=new List<NetMember>();public readonly List<NetDevice> Devices=new List<NetDevice>();
        /// <summary>
        /// The ghost must be one of the current members, so a GhostId left by someone who has gone
        /// blocks the start until it is reassigned.
        /// </summary>
        public NetMember LocalMember => Members.Find(m=>m.id==LocalId);public bool CanStart=>IsHost&&!InMatch&&Members.Count>=2&&Members.TrueForAll(m=>m.ready)&&Members.Exists(m=>m.id==GhostId);
        public NetSnapshot LastSnapshot {get;private set;}public SteamLobby Steam {get;private set;}public bool IsSteam {get;private set;}
        void Awake(){game=GetComponent<HauntGame>();Steam=gameObject.AddComponent<SteamLobby>();}
        public void BeginSteam(Steamworks.CSteamID lobby,bool host)
        {
            // Steam sessions take the same ids as TCP: the host is 1, and a client is 0 until
            // welcome. Both timeout clocks start now, so a Steam client is also bound by the 8 s
            // wait for welcome.
            if(Active)return;IsSteam=true;Active=true;IsHost=host;LocalId=host?1:0;GhostId=1;MenuVisible=true;SessionCode=lobby.ToString();CodeInput=SessionCode;connectAt=lastServerAt=Time.realtimeSinceStartup;
            // If the transport cannot be built, the whole session is reset through Leave.
            try{transport=new SteamTransport(lobby,host);}catch(Exception exception){Leave("Steam transport failed: "+exception.Message);return;}
            // Only the host adds itself; a client's list arrives with welcome.
            if(host)Members.Add(new NetMember{id=1,name=CleanName(NameInput),ready=true,lastSeen=connectAt});
            Status=host?"Steam lobby ready. Invite friends, choose roles, then ready up.":"Connecting through Steam…";game.SetCursor();
        }
        /// <summary>
        /// The menu cannot be opened while the game reports Playing.
        /// </summary>
        public void OpenMenu(){if(game.Playing)return;MenuVisible=true;game.SetCursor();}
        /// <summary>
        /// With no session active, only the Steam lobby is left.
        /// </summary>
        public void CloseMenu(){if(Active)Leave("Left the session.");else Steam?.Leave();MenuVisible=false;game.SetCursor();}
        /// <summary>
        /// Strips control characters and angle brackets and keeps the first 20 accepted characters.
        /// Example: "  &lt;b&gt;Ann&lt;/b&gt;" becomes "  bAnn/b", with the leading spaces kept.
        /// Blank or null input becomes "INVESTIGATOR".
        /// </summary>
        static string CleanName(string value){if(string.IsNullOrWhiteSpace(value))return"INVESTIGATOR";var clean=new List<char>();foreach(var c in value)if(!char.IsControl(c)&&c!='<'&&c!='>'&&clean.Count<20)clean.Add(c);return new string(clean.ToArray());}
        public void Host(bool loopback=false,string codeOverride=null)
        {
            // Ports below 1024 are refused.
            if(Active)return; if(!int.TryParse(PortInput,out int port)||port<1024||port>65535){Status="Choose a port between 1024 and 65535.";return;}
            // On failure the half-built transport is disposed, and the session stays inactive.
            try{transport=new NetTransport();((NetTransport)transport).Listen(port,loopback);}catch(Exception exception){transport?.Dispose();transport=null;Status="Could not host: "+exception.Message;return;}
            // Range's upper bound is exclusive, so the generated code is always six digits, 100000
            // to 999999. The host starts as ghost and ready.
            Active=IsHost=true;LocalId=1;GhostId=1;MenuVisible=true;SessionCode=codeOverride??UnityEngine.Random.Range(100000,1000000).ToString();Members.Add(new NetMember{id=1,name=CleanName(NameInput),ready=true,lastSeen=Time.realtimeSinceStartup});HostAddresses=LocalAddresses();Status=$"Hosting TCP {port}. Share your address, port and access code.";game.SetCursor();
        }
        public void Join()
        {
            if(Active)return; if(!int.TryParse(PortInput,out int port)||port<1024||port>65535){Status="Enter a valid port.";return;}
            // 253 characters is the longest allowed address, and the access code may be up to 32.
            if(string.IsNullOrWhiteSpace(AddressInput)||AddressInput.Length>253||CodeInput.Length>32){Status="Enter a host address and access code.";return;}
            // LocalId stays 0 until welcome arrives; Update uses that zero to detect a handshake
            // that never completed.
            transport=new NetTransport();Active=true;IsHost=false;LocalId=0;MenuVisible=true;Status="Connecting…";connectAt=Time.realtimeSinceStartup;lastServerAt=connectAt;((NetTransport)transport).Connect(AddressInput.Trim(),port);game.SetCursor();
        }
        public void Leave(string reason="Left the session.")
        {
            // Clears every collection and flag, so any later Host, Join or BeginSteam starts
            // fresh. The Steam lobby is left as well.
            game.Voice?.Clear();game.Voice?.Muted.Clear();transport?.Dispose();transport=null;Steam?.Leave();IsSteam=false;Active=InMatch=IsHost=false;LocalId=0;GhostId=0;Members.Clear();Devices.Clear();pending.Clear();closing.Clear();game.Menu();MenuVisible=true;Status=reason;game.SetCursor();
        }
        /// <summary>
        /// A client can only talk to the host, so the target is forced to 1.
        /// </summary>
        void Send(int id,NetMessage message)=>transport?.Send(IsHost?id:1,JsonUtility.ToJson(message));
        /// <summary>
        /// Skips the local member, so the caller must apply the effect locally itself, as Announce
        /// does.
        /// </summary>
        void Broadcast(NetMessage message){foreach(var m in Members)if(m.id!=LocalId)Send(m.id,message);}
        public void Notice(int id,string text){if(id==LocalId)game.Log(text);else Send(id,new NetMessage{type="notice",text=text});}
        public void Announce(string text){game.Log(text);Broadcast(new NetMessage{type="notice",text=text});}
        public void SendAction(string action,int prop=-1)
        {
            if(!InMatch)return;var request=new NetMessage{type="action",action=action,prop=prop,tool=(int)game.Tool,rite=game.SelectedRite};
            // The host copies its own pose into its member first, so direction-based actions such
            // as pickup use its current aim.
            if(IsHost){game.CopyLocalNetworkPose(LocalMember);HandleAction(LocalMember,request);}else Send(1,request);
        }
        /// <summary>
        /// A client only asks to flip its ready flag; the flag changes when the next lobby message
        /// arrives.
        /// </summary>
        public void SetReady(){if(LocalMember==null)return;if(IsHost){LocalMember.ready=!LocalMember.ready;SendLobby();}else Send(1,new NetMessage{type="ready",ready=!LocalMember.ready});}
        public void AssignGhost(int id)
        {
            // A client's request carries no id, so the host can only make the requester the ghost.
            if(!Active||InMatch)return;if(IsHost&&Members.Exists(m=>m.id==id)){GhostId=id;SendLobby();}else if(!IsHost)Send(1,new NetMessage{type="role"});
        }
        /// <summary>
        /// Cycles through featured ghost kinds 0..3.
        /// </summary>
        public void CycleGhost(){if(IsHost&&!InMatch){game.FeaturedGhost=(game.FeaturedGhost+1)%4;SendLobby();}}
        void SendLobby()=>Broadcast(new NetMessage{type="lobby",ghostKind=game.FeaturedGhost,ghost=GhostId,members=Members.ToArray()});
        public void StartRound()
        {
            if(!CanStart){Status="Need 2–5 connected players, everyone ready, and one ghost.";return;}
            // The token is never zero. Clients take it from the start message, and voice carrying
            // any other epoch is dropped from then on. The Steam lobby stops taking joins during
            // the match.
            RoundToken=UnityEngine.Random.Range(1,int.MaxValue);InMatch=true;game.Voice?.Clear();Steam.SetJoinable(false);MenuVisible=false;Devices.Clear();game.BeginNetworkMatch(null);
            // Each client gets a snapshot captured from its own point of view, along with its id.
            foreach(var m in Members)if(m.id!=LocalId)Send(m.id,new NetMessage{type="start",epoch=RoundToken,id=m.id,ghost=GhostId,snapshot=game.CaptureNetworkSnapshot(m)});
            Status="Contract in progress.";game.SetCursor();
        }
        public void ReturnToLobby(string reason="Ready for another contract.")
        {
            if(!IsHost)return;
            // Every member comes back alive and not ready, except the host. If the ghost has left,
            // the role falls back to the host.
            game.Voice?.Clear();InMatch=false;Steam.SetJoinable(true);Devices.Clear();foreach(var m in Members){m.ready=m.id==LocalId;m.alive=true;}if(!Members.Exists(m=>m.id==GhostId))GhostId=LocalId;
            game.Menu();MenuVisible=true;Status=reason;Broadcast(new NetMessage{type="back",text=reason});SendLobby();game.SetCursor();
        }
        void Update()
        {
            if(!Active)return;
            // At most 256 events are handled per frame; the rest wait in the transport for the
            // next frame.
            for(int i=0;i<256&&transport!=null&&transport.Poll(out var ev);i++)
            {
                // A transport error ends a client's session, but on the host it only updates
                // Status.
                if(ev.Kind=="error") { if(!IsHost){Leave("Connection failed: "+ev.Data);return;}Status=ev.Data; }
                else if(ev.Kind=="connected") { if(IsHost)pending[ev.Id]=Time.realtimeSinceStartup; else Send(1,new NetMessage{type="hello",protocol=Protocol,name=CleanName(NameInput),code=CodeInput.Trim()}); }
                else if(ev.Kind=="lost") Lost(ev.Id);
                else
                {
                    // A message that fails to parse or is handled with an exception gets its
                    // sender rejected on the host and ends the session on a client.
                    try
                    {
                        var message=JsonUtility.FromJson<NetMessage>(ev.Data);if(message==null||string.IsNullOrEmpty(message.type))throw new Exception("Invalid packet");
                        // The voice channel may carry only voice messages.
                        if(ev.Kind=="voice"&&message.type!="voice")throw new Exception("Transport mismatch");
                        if(IsHost)HandleServer(ev.Id,message);else HandleClient(message);
                    }
                    catch(Exception exception){if(IsHost)Reject(ev.Id,"Malformed network message.");else Leave("Invalid server message: "+exception.Message);}
                }
            }
            // Handlers above may have called Leave, so the session is checked again before any
            // timers run.
            if(!Active)return;
            float now=Time.realtimeSinceStartup;
            if(IsHost)
            {
                // The dictionaries are copied because Reject and Lost change them while they are
                // walked.
                foreach(var item in new List<KeyValuePair<int,float>>(pending))if(now-item.Value>6)Reject(item.Key,"Handshake timed out.");
                foreach(var item in new List<KeyValuePair<int,float>>(closing))if(now>item.Value){transport.Drop(item.Key);closing.Remove(item.Key);}
                // Any non-host member silent for more than 12 s is treated as lost.
                foreach(var m in Members.ToArray())if(m.id!=LocalId&&now-m.lastSeen>12)Lost(m.id);
            }
            else if(LocalId==0&&now-connectAt>8){Leave("No response from host. Check the address, port and access code.");return;}
            // Voice never updates lastServerAt, so only non-voice host traffic, such as the lobby
            // heartbeat or state snapshots, keeps a client connected.
            if(!IsHost&&LocalId!=0&&now-lastServerAt>12){Leave("Host timed out. Check your connection and rejoin between rounds.");return;}

            if(InMatch)
            {
                if(IsHost)
                {
                    game.CopyLocalNetworkPose(LocalMember);
                    // The step is capped at 0.1 s, so a long frame cannot advance the simulation
                    // in one large jump.
                    game.NetworkServerTick(Mathf.Min(Time.unscaledDeltaTime,.1f));
                    // Snapshots go out every 0.05 s, about 20 per second, each captured for its
                    // recipient.
                    if(now>=sendAt){sendAt=now+.05f;foreach(var m in Members)if(m.id!=LocalId)Send(m.id,new NetMessage{type="state",snapshot=game.CaptureNetworkSnapshot(m)});}
                }
                else if(now>=sendAt){sendAt=now+.05f;var p=game.LocalPoseMessage();p.type="pose";Send(1,p);}
                game.NetworkVisualTick(Time.unscaledDeltaTime);
            }
            if(now>=heartbeatAt)
            {
                heartbeatAt=now+1;
                // In a match the host's state snapshots serve as the heartbeat, so lobby messages
                // are sent only between rounds.
                if(IsHost&&!InMatch)SendLobby();else if(!IsHost)Send(1,new NetMessage{type="ping"});
            }
        }
        void HandleServer(int id,NetMessage msg)
        {
            var member=Members.Find(m=>m.id==id);
            if(msg.type=="hello")
            {
                // A hello counts only from a connection still in pending, and only once; repeats
                // are ignored.
                if(member!=null)return;if(!pending.ContainsKey(id))return;
                if(msg.protocol!=Protocol){Reject(id,"Game versions do not match. Everyone needs the same v0.18 build.");return;}
                if(msg.code!=SessionCode){Reject(id,"Incorrect access code.");return;}
                // The lobby is full once there are five members, the host included.
                if(InMatch||Members.Count>=MaxPlayers){Reject(id,InMatch?"A contract is already in progress. Join from the lobby between rounds.":"This lobby is full.");return;}
                pending.Remove(id);member=new NetMember{id=id,name=CleanName(msg.name),lastSeen=Time.realtimeSinceStartup};Members.Add(member);
                // The newcomer gets its id and the member list directly, and everyone gets a fresh
                // lobby.
                Send(id,new NetMessage{type="welcome",ghostKind=game.FeaturedGhost,id=id,ghost=GhostId,members=Members.ToArray()});SendLobby();Status=member.name+" joined.";return;
            }
            if(member == null) return;
            // Voice returns before lastSeen and the message counter are touched, so it neither
            // keeps a member alive nor counts toward the cap; HandleVoice rate-limits it on its
            // own.
            if(msg.type=="voice"){HandleVoice(member,msg);return;}
            member.lastSeen=Time.realtimeSinceStartup;if(member.lastSeen-member.rateTime>=1){member.rateTime=member.lastSeen;member.messages=0;}
            // The counter resets when at least 1 s has passed since the window began. The 91st
            // message in one window disconnects the sender.
            if(++member.messages>90){Reject(id,"Message rate exceeded.");return;}
            if(msg.type=="ping")return;
            if(!InMatch)
            {
                // Before a match, only ready and role requests do anything.
                if(msg.type=="ready"){member.ready=msg.ready;SendLobby();}else if(msg.type=="role"){GhostId=id;SendLobby();}
                return;
            }
            if(msg.type=="pose"){game.AcceptNetworkPose(member,msg);return;}
            if(msg.type=="action")HandleAction(member,msg);
        }
        void HandleAction(NetMember sender,NetMessage message)
        {
            // A possessed victim's actions are all ignored, as are any actions once the round is
            // finished.
            if(sender==null||!InMatch||game.Phase==Phase.Finished||game.Possession.Active&&sender.id==game.Possession.Victim)return;
            if(message.action=="houseUse"){game.ExecuteHouseUse(sender,message.prop);return;}
            if(message.action=="door"||message.action=="doorSlam"){game.ExecuteNetworkDoor(sender,message.prop,message.action=="doorSlam");return;}
            if(sender.id==GhostId)
            {
                // Scare is the only ghost action that keeps the prop index; the rest are passed
                // -1.
                if(message.action=="scare"){game.ExecuteNetworkGhost("scare",sender.id,message.prop);return;}
                if(message.action is "blowFuse" or "heat" or "deceive" or "whisper" or "possess" or "manifest" or "disturb" or "device" or "hunt" or "mark" or "searchOrDevice"){game.ExecuteNetworkGhost(message.action,sender.id,-1);return;}
                Notice(sender.id, "Only investigators can use that equipment.");return;
            }
            if(message.action=="pickup")
            {
                // The facing direction comes from the pitch and yaw of the sender's last accepted
                // pose, not from the message.
                var subject=game.Team.Find(a=>a.PeerId==sender.id);if(subject!=null)game.PickupEquipment(subject,message.prop,Quaternion.Euler(sender.pitch,sender.yaw,0)*Vector3.forward);return;
            }
            if(message.action=="drop")
            {
                var subject=game.Team.Find(a=>a.PeerId==sender.id);if(subject!=null)game.PlaceEquipment(subject,(Tool)sender.tool,Quaternion.Euler(sender.pitch,sender.yaw,0)*Vector3.forward,false);return;
            }
            if(message.action=="useEquipment")
            {
                // The client's tool choice is clamped to 0..5 before it is stored.
                var subject=game.Team.Find(a=>a.PeerId==sender.id);if(subject==null||!subject.Alive)return;sender.tool=Mathf.Clamp(message.tool,0,5);
                // Hiding takes priority: if ToggleHiding returns true, nothing is used or
                // deployed. Holy water needs ownership; any other tool is deployed.
                if(game.ToggleHiding(subject))return;if(sender.tool==(int)Tool.HolyWater&&game.OwnsTool(sender.id,Tool.HolyWater))game.UseHolyWater(subject,Quaternion.Euler(0,sender.yaw,0)*Vector3.forward);else game.DeployNetworkDevice(sender);return;
            }
            if(message.action=="water")
            {
                var subject=game.Team.Find(a=>a.PeerId==sender.id);if(subject!=null&&message.tool==(int)Tool.HolyWater&&game.OwnsTool(sender.id,Tool.HolyWater))game.UseHolyWater(subject,Quaternion.Euler(0,sender.yaw,0)*Vector3.forward);return;
            }
            if(message.action=="hideOrDeploy")
            {
                var subject=game.Team.Find(a=>a.PeerId==sender.id);if(subject!=null&&!game.ToggleHiding(subject)){sender.tool=Mathf.Clamp(message.tool,0,5);game.DeployNetworkDevice(sender);}return;
            }
            if(message.action=="deploy"){sender.tool=Mathf.Clamp(message.tool,0,5);game.DeployNetworkDevice(sender);return;}
            // Echo works only for a dead sender.
            if(message.action=="echo"&&!sender.alive){game.NetworkEcho(sender);return;}
        }
        void HandleClient(NetMessage msg)
        {
            // Voice arrives before the reset of lastServerAt and is played only if it belongs to
            // the current round.
            if(msg.type=="voice"){if(msg.epoch==RoundToken)game.Voice.Receive(msg);return;}
            lastServerAt=Time.realtimeSinceStartup;
            if(msg.type=="reject"){Leave(msg.text);return;}
            if(msg.type=="welcome"||msg.type=="lobby")
            {
                // Only welcome sets LocalId. Lobby messages replace the ghost, the featured ghost
                // kind (clamped to 0..3) and the whole member list.
                if(msg.type=="welcome")LocalId=msg.id;GhostId=msg.ghost;game.FeaturedGhost=Mathf.Clamp(msg.ghostKind,0,3);Members.Clear();if(msg.members!=null)Members.AddRange(msg.members);Status="Choose the ghost, then mark yourself ready.";return;
            }
            if(msg.type=="start")
            {
                RoundToken=msg.epoch;
                game.Voice?.Clear();
                // The members in the start snapshot replace the lobby list. LastSnapshot is kept
                // for later reads.
                LastSnapshot=msg.snapshot;GhostId=msg.ghost;LocalId=msg.id;Members.Clear();Members.AddRange(msg.snapshot.members);InMatch=true;MenuVisible=false;game.BeginNetworkMatch(msg.snapshot);return;
            }
            // State snapshots that arrive outside a match are ignored.
            if(msg.type=="state"&&InMatch){LastSnapshot=msg.snapshot;game.ApplyNetworkSnapshot(msg.snapshot);return;}
            if(msg.type=="notice"){game.Log(msg.text);return;}
            if(msg.type=="event"&&InMatch){game.PlayNetworkEvent(msg.action,msg.position,msg.prop);return;}
            if(msg.type=="scare"&&InMatch){game.PlayScare(msg.scare);return;}
            if(msg.type=="equipped"&&InMatch){game.Tool=(Tool)Mathf.Clamp(msg.tool,0,5);return;}
            if(msg.type=="correct"&&InMatch){game.SetLocalNetworkPosition(msg.position);return;}
            if(msg.type=="back"){game.Voice?.Clear();InMatch=false;Devices.Clear();game.Menu();MenuVisible=true;Status=msg.text;game.SetCursor();}
        }
        /// <summary>
        /// Plays locally, then sends to all other members, so the caller sees the event without a
        /// network round trip.
        /// </summary>
        public void Emit(string action,Vector3 position,int prop=-1){game.PlayNetworkEvent(action,position,prop);Broadcast(new NetMessage{type="event",action=action,position=position,prop=prop});}
        public void EmitScare(ScareCue cue)
        {
            // A negative target goes to everyone. Otherwise only the target and the ghost player
            // receive the scare.
            if(!IsHost)return;game.PlayScare(cue);foreach(var member in Members)if(member.id!=LocalId&&(cue.target<0||member.id==cue.target||member.id==GhostId))Send(member.id,new NetMessage{type="scare",scare=cue});
        }
        public void EmitPrivateAt(int id,string action,Vector3 position){if(!IsHost)return;if(id==LocalId)game.PlayNetworkEvent(action,position,-1);else Send(id,new NetMessage{type="event",action=action,position=position});}
        /// <summary>
        /// The ear value travels in the prop field, and no position is sent.
        /// </summary>
        public void EmitPrivate(int id,string action,int ear){if(!IsHost)return;if(id==LocalId)game.PlayNetworkEvent(action,Vector3.zero,ear);else Send(id,new NetMessage{type="event",action=action,prop=ear});}
        /// <summary>
        /// The host's member record is updated too, so later snapshots and HandleAction see the new
        /// tool.
        /// </summary>
        public void Equip(int id,Tool tool){var member=Members.Find(n=>n.id==id);if(member!=null)member.tool=(int)tool;if(id==LocalId)game.Tool=tool;else Send(id,new NetMessage{type="equipped",tool=(int)tool});}
        public void Correct(int id,Vector3 position){if(id==LocalId)game.SetLocalNetworkPosition(position);else Send(id,new NetMessage{type="correct",position=position});}
        /// <summary>
        /// The connection is dropped by Update 0.3 s later rather than at once, leaving the reject
        /// message time to go out first. A rejected member is also removed through Lost.
        /// </summary>
        void Reject(int id,string text){Send(id,new NetMessage{type="reject",text=text});pending.Remove(id);closing[id]=Time.realtimeSinceStartup+.3f;if(Members.Exists(m=>m.id==id))Lost(id);}
        void Lost(int id) {
            if (!Active) return;
            if (!IsHost) {
                Leave("Disconnected from the host. Host migration is not supported.");
                return;
            }
            var member = Members.Find(m => m.id == id);
            // Connections already scheduled in closing are left for Update to drop.
            if(!closing.ContainsKey(id))transport.Drop(id);pending.Remove(id);
            if (member == null) return;
            Members.Remove(member);
            if (InMatch) {
                // Losing anyone during a match cancels it for everyone and returns all players to
                // the lobby.
                ReturnToLobby(member.name+" disconnected. Contract cancelled; remaining players can restart.");
                return;
            }
            // If the ghost left, the host takes the role.
            if(GhostId==id)GhostId=LocalId;SendLobby();
            Status=member.name+" left.";
        }
        /// <summary>
        /// Lists the IPv4 addresses, other than loopback, on interfaces that are up, separated by "
        /// / ". If the lookup throws, a hint is returned instead.
        /// </summary>
        static string LocalAddresses() { try{var values=new List<string>();foreach(var nic in NetworkInterface.GetAllNetworkInterfaces())if(nic.OperationalStatus==OperationalStatus.Up)foreach(var ip in nic.GetIPProperties().UnicastAddresses)if(ip.Address.AddressFamily==AddressFamily.InterNetwork&&!IPAddress.IsLoopback(ip.Address))values.Add(ip.Address.ToString());return string.Join(" / ",values);}catch{return"Use your LAN or VPN IPv4 address";}}
        /// <summary>
        /// The transport is disposed both when this component is destroyed and when the application
        /// quits.
        /// </summary>
        void OnDestroy(){transport?.Dispose();}void OnApplicationQuit(){transport?.Dispose();}
        public void ForgedVoiceForDevelopment(int sequence)
        {
            // Builds a synthetic voice packet from a generated tone for the current round, then
            // sends it through the normal voice path. On the host, HandleVoice still applies its
            // sequence, length, decode and loudness checks.
            var message=new NetMessage{type="voice",epoch=RoundToken,voice=VoiceChecks.Tone(),voiceSeq=sequence,voiceBody=4,id=9999,radio=true,position=Vector3.one*999};
            if(IsHost)HandleVoice(LocalMember,message);else SendVoice(1,message);
        }
    }
}
