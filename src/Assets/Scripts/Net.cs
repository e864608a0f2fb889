/*
 * Defines the serializable player, device, snapshot and message shapes, and a TCP transport that
 * carries UTF-8 JSON in frames with a 4-byte big-endian length prefix. Each connection gets a Link
 * with its own receive thread and send thread. Received frames and connection changes are turned
 * into Events on one shared queue, which the caller drains with Poll. Listen accepts peers and
 * gives them ids counting up from 2, while Connect always uses id 1. A backlog of events or of
 * outgoing frames is not left to grow: when a limit is passed, the link is dropped.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Profiling;
using UnityEngine.UI;

namespace Hauntfall {
/// <summary>
/// Fields marked NonSerialized are kept out of the serialized form. Serialized fields start from
/// non-zero defaults where set, such as alive true, water 3 and hiding -1.
/// </summary>
[Serializable] public sealed class NetMember {
    public int id; public string name; public bool ready, crouching, alive=true, flashlight=true;
    [NonSerialized] public bool repairHeld, cooperating; [NonSerialized] public float cooperateAt;
    public Vector3 position; public float yaw;
    public float pitch; public int bodyIndex; public int tool; [NonSerialized] public bool holding;
    public int rite,water=3,hiding=-1;
    public float sprintStamina=100;
    public bool sprinting, exhausted; [NonSerialized] public bool rending;
    public int inventory; [NonSerialized] public int voiceSequence=-1; public bool breath; [NonSerialized] public float voiceAt, voiceTokens=6;
    public float interference; [NonSerialized] public float scan,ritual,echo,lastPose,lastSeen,rateTime; [NonSerialized] public int messages;
    [NonSerialized] public string reading="No signal";
    [NonSerialized] public float credit=1.5f;
}

[Serializable] public sealed class NetDevice {
    public int owner;
    public int tool;
    public Vector3 position;
}

/// <summary>
/// Index-like fields such as possessed, quarry and chaseTarget default to -1 instead of 0.
/// </summary>
[Serializable] public sealed class NetSnapshot {
    public ElectricalState electrical; public CooperativeState objectives;
    public float scareCooldown; public float[] scareRepeats; public bool huntWarning;
    public Vector3[] heat; public float heatLeft, heatCooldown;
    public Vector3 decoy; public float decoyLeft, deceptionCooldown;
    public WorldEquipment[] equipment; public float[] lightInterference; public int doors, doorReverse;
    public float possessLeft, possessCooldown;
    public int phase,possessed=-1,appearance=-1,profile=-1,haunt=-1,quarry=-1;
    public int evidence,seals,finaleRoom=-1;
    public float sealWork,chant,disrupted;
    public float rendWork,rendRecovery,markLeft,markCooldown,sightTime;
    public int chaseTarget=-1;
    public float chaseMemory,noiseLeft; public Vector3 noise,lastKnown;
    public float time, energy, power, stamina,integrity,compulsion,hunt,manifest,cooldown,rewardCooldown,signal,ward,ritual;
    public bool chaseSight,visible,dead;
    public Vector3 ghost; public float ghostYaw; public string result,reading,hint; public NetMember[] members; public NetDevice[] devices;
}

/// <summary>
/// One flat shape carries every message. Fields a sender leaves unset keep their defaults, for
/// example voiceBody 4, prop -1 and ghostKind 3.
/// </summary>
[Serializable] public sealed class NetMessage {
    public string type, name, code, text, action; public int protocol, id, ghost, tool; public bool ready, held;
    public bool crouching, flashlight, sprinting, repairHeld;
    public bool rending;
    public Vector3 position; public float yaw, pitch; public NetMember[] members; public NetSnapshot snapshot; public int voiceBody=4, prop=-1, ghostKind=3, rite; public ScareCue scare; public bool cooperating; public string voice; public int voiceSeq; public int epoch; public float voiceGain; public bool radio; public bool voiceOccluded;
}

// Length-prefixed JSON over loopback/LAN TCP, with strict connection management.
public sealed class NetTransport : IGameTransport, IDisposable {
    /// <summary>
    /// Kind is "connected", "data", "lost" or "error". Listener failures are reported with Id 0.
    /// </summary>
    public sealed class Event { public int Id; public string Kind; public string Data; }
    readonly ConcurrentDictionary<int, Link> links = new ConcurrentDictionary<int, Link>();
    readonly ConcurrentQueue<Event> events = new ConcurrentQueue<Event>();
    /// <summary>
    /// queuedEvents counts events pushed but not yet polled. stopped goes from 0 to 1 once, in
    /// Dispose.
    /// </summary>
    int nextId=1, queuedEvents, stopped;
    /// <summary>
    /// Client links read frames up to 64 KB. Listen lowers the limit to 4096 bytes before any link
    /// is attached.
    /// </summary>
    TcpListener listener; TcpClient connecting; int incomingLimit = 65536;

    void Push(int id, string kind, string data) {
        // After Dispose, new events are thrown away.
        if (Volatile.Read(ref stopped) != 0) return;
        // A stalled application must never retain an unbounded controller backlog.
        if (Interlocked.Increment(ref queuedEvents) > 512) { Interlocked.Decrement(ref queuedEvents); Drop(id); return; }
        events.Enqueue(new Event { Id=id, Kind=kind, Data=data });
    }

    void Attach(int id, TcpClient tcp) {
        if (Volatile.Read(ref stopped) != 0) { tcp.Close(); return; }
        var link = new Link(tcp, (kind, data) => Push(id, kind, data), incomingLimit);
        // "connected" is queued before the threads start, so it always comes before any "data"
        // from the same link.
        links[id]=link; Push(id,"connected",""); link.Start();
    }

    public void Listen(int port, bool loopback=false) {
        incomingLimit = 4096;
        listener=new TcpListener(loopback ? IPAddress.Loopback : IPAddress.Any, port);
        // ReuseAddress allows a quick rebind of the port, and the pending-accept backlog is 8.
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); listener.Start(8);
        // Once eight links exist, a new socket is closed at once. Ids come from
        // Interlocked.Increment and are never reused. An accept exception caused by Dispose
        // stopping the listener is not reported, because stopped is already set.
        new Thread(() => { try { while (Volatile.Read(ref stopped)==0) { var tcp=listener.AcceptTcpClient(); if (links.Count >= 8) tcp.Close(); else Attach(Interlocked.Increment(ref nextId), tcp); } }
        catch (Exception e) { if (Volatile.Read(ref stopped)==0) Push(0,"error",e.Message); } }) { IsBackground=true, Name="Hauntfall accept" }.Start();
    }

    public void Connect(string address, int port) {
        // ConnectAsync is given 5000 ms. GetResult then rethrows any connection failure. Errors
        // are pushed under id 1 using the innermost exception message.
        new Thread(() => { try { connecting=new TcpClient(); var pending=connecting.ConnectAsync(address,port); if (!pending.Wait(5000)) throw new IOException("Connection timed out. Check address, port and LAN/VPN access."); pending.GetAwaiter().GetResult(); Attach(1, connecting); }
        catch (Exception e) { try { connecting?.Close(); } catch {} Push(1,"error",e.GetBaseException().Message); } }) { IsBackground=true, Name="Hauntfall connect" }.Start();
    }

    public bool Poll(out Event item) {
        if (!events.TryDequeue(out item)) return false;
        // The decrement keeps the counter in step with the queue, so the 512 limit in Push counts
        // only events not yet polled.
        Interlocked.Decrement(ref queuedEvents); return true;
    }
    /// <summary>
    /// An unknown or dropped id is ignored. Link.Send throws IOException for payloads over 64 KB.
    /// </summary>
    public void Send(int id, string json) { if (links.TryGetValue(id, out var link)) link.Send(json); }
    public void SendVoice(int id, string json) { if (links.TryGetValue(id, out var link)) link.SendVoice(json); }
    /// <summary>
    /// TryRemove means only one caller disposes a link. Disposing sets closed, so the receive
    /// thread reports no "lost" event afterwards.
    /// </summary>
    public void Drop(int id) { if (links.TryRemove(id, out var link)) link.Dispose(); }
    public void Dispose() {
        // The exchange makes shutdown run only once, even with concurrent callers.
        if (Interlocked.Exchange(ref stopped,1)!=0) return;
        try { listener?.Stop(); connecting?.Close(); } catch {}
        foreach (var link in links.Values) link.Dispose(); links.Clear();
    }

    sealed class Link : IDisposable {
        const int MaxFrame=65536;
        const int MaxQueued=96; readonly int readLimit;
        readonly TcpClient client; readonly NetworkStream stream; readonly Action<string,string> notify;
        readonly ConcurrentQueue<byte[]> outgoing=new ConcurrentQueue<byte[]>(); readonly AutoResetEvent wake=new AutoResetEvent(false);
        int queued, closed;
        /// <summary>
        /// NoDelay sends small frames without waiting. SendTimeout makes a stalled write throw
        /// after 5 s, which ends the send thread.
        /// </summary>
        public Link(TcpClient tcp, Action<string,string> callback, int incomingLimit) { readLimit=incomingLimit; client=tcp; client.NoDelay=true; client.SendTimeout=5000; stream=client.GetStream(); notify=callback; }
        public void Start() {
            new Thread(Read) { IsBackground=true, Name="Hauntfall receive" }.Start();
            new Thread(Write) { IsBackground=true, Name="Hauntfall send" }.Start();
        }
        public void Send(string json) {
            var payload=Encoding.UTF8.GetBytes(json);
            if (payload.Length>MaxFrame) throw new IOException("Message is too large");
            // queued counts frames enqueued but not yet written. Going past 96 reports "lost" once
            // and closes the link instead of waiting.
            if (Interlocked.Increment(ref queued)>MaxQueued) { Interlocked.Decrement(ref queued); if (Volatile.Read(ref closed)==0) notify("lost","Connection too slow"); Dispose(); return; }
            outgoing.Enqueue(payload); wake.Set();
        }
        /// <summary>
        /// Read may return fewer bytes than asked for, so the loop keeps reading until the buffer
        /// is full. A return of 0 means the peer closed the connection.
        /// </summary>
        void ReadExact(byte[] data) { int sofar=0; while (sofar<data.Length) { int count=stream.Read(data,sofar,data.Length-sofar); if (count==0) throw new IOException("Connection closed"); sofar+=count; } }
        void Read() {
            try {
                while (Volatile.Read(ref closed)==0) {
                    var lengthBytes=new byte[4]; ReadExact(lengthBytes);
                    // Converts from big-endian. For example, bytes 00 00 01 00 give 256.
                    int length=IPAddress.NetworkToHostOrder(BitConverter.ToInt32(lengthBytes,0));
                    // This also rejects negative lengths. Two bytes is the smallest size accepted,
                    // which fits a JSON text such as {}.
                    if (length<2 || length>readLimit) throw new IOException("Invalid message length");
                    var json=new byte[length]; ReadExact(json); notify("data", Encoding.UTF8.GetString(json));
                }
            } catch (Exception e) { if (Volatile.Read(ref closed)==0) notify("lost", e is IOException ? "Connection closed" : e.Message); }
            finally { Dispose(); }
        }
        void Write() {
            try {
                while (Volatile.Read(ref closed)==0) {
                    // The 250 ms wait lets the loop recheck closed even when no wake signal
                    // arrives.
                    if (!outgoing.TryDequeue(out var payload)) { wake.WaitOne(250); continue; }
                    Interlocked.Decrement(ref queued);
                    // The prefix is written in network byte order to match what Read expects.
                    var length=BitConverter.GetBytes(IPAddress.HostToNetworkOrder(payload.Length));
                    stream.Write(length,0,4); stream.Write(payload,0,payload.Length);
                }
            } catch (Exception e) { if (Volatile.Read(ref closed)==0) notify("lost", e.Message); Dispose(); }
        }
        /// <summary>
        /// Voice frames are dropped, not queued, once 12 frames are pending. So voice alone cannot
        /// push the queue to the 96 limit that disconnects the link.
        /// </summary>
        public void SendVoice(string json) { if (Volatile.Read(ref queued)<12) Send(json); }
        /// <summary>
        /// Closing the client unblocks a pending stream Read, and wake.Set releases the send thread
        /// so both threads exit.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref closed,1)!=0) return; try { client.Close(); } catch {} wake.Set(); }
    }
}
}
