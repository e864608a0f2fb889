/*
 * Holds part of HauntGame's round state, command-line check runners, and the chase and finale
 * rules. The static tables are index-aligned: four objective positions with four names, and six
 * scare names with six costs and six repeat slots. CheckVoiceNetwork drives the live game through
 * a scripted series of voice-routing cases and reports each one to a callback. DoorChecks and
 * EncounterChecks run similar series at startup and exit with a status code. ChaseState tracks
 * what the ghost sees, remembers and hears, and FinaleState tracks three ordered seals, a chant
 * and the ways they are undone.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hauntfall
{
    public sealed partial class HauntGame : MonoBehaviour
    {
        public ElectricalState Electrical = new ElectricalState();
        public static readonly Vector3 FusePanelPosition = new Vector3(-2.32f, 1.35f, 1.8f);
        public static readonly Vector3[] ObjectivePositions =
        {
            new Vector3(-.2f,.05f,-18f),
            new Vector3(-4.1f,4.05f,-2.8f),
            new Vector3(-4.1f,.05f,2.8f),
            new Vector3(-4.1f,4.05f,2.8f)
        };
        public static readonly string[] ObjectiveNames =
        {
            "CAMP RELAY", "LIBRARY RESONANCE ARRAY",
            "KITCHEN FAMILY KEEPSAKE", "NURSERY MUSIC BOX"
        };
        public static readonly string[] ScareNames =
        {
            "Doorway watcher", "Crossing apparition", "Behind you",
            "Answering knocks", "Room blackout", "Levitating object"
        };
        public static readonly float[] ScareCosts = { 8f, 8f, 10f, 6f, 10f, 8f };
        public int FeaturedGhost = 3;
        public int Quarry = -1;
        public ChaseState Chase = new ChaseState();
        public FinaleState Finale = new FinaleState();
        readonly Dictionary<Investigator, Vector3> stepPositions = new Dictionary<Investigator, Vector3>();
        readonly Dictionary<Investigator, float> stepTimes =
            new Dictionary<Investigator, float>();
        public readonly List<WorldEquipment> Equipment = new List<WorldEquipment>();
        readonly Dictionary<int, EquipmentView> equipmentViews =
            new Dictionary<int, EquipmentView>();
        readonly Dictionary<int, float> equipmentActionAt =
            new Dictionary<int, float>();
        readonly Dictionary<int, GameObject> netMarkers =
            new Dictionary<int, GameObject>();
        public CooperativeState Objectives = new CooperativeState();
        public PossessionState Possession = new PossessionState();
        public readonly float[] ScareRepeats = new float[6];
        public Vector3[] NetworkHeatContacts = new Vector3[0];
        public InvestigationState Investigation = new InvestigationState();
        public readonly HashSet<Evidence> Found = new HashSet<Evidence>();
        public readonly List<Investigator> Team = new List<Investigator>();
        public readonly List<string> Events = new List<string>();
        public string Reading = "No signal";
        public readonly Dictionary<Tool, Vector3> Devices =
            new Dictionary<Tool, Vector3>();
        public string Hint = "";
        public GhostKind Appearance = GhostKind.Banshee;

        #region Realtime voice proximity

        /// <summary>
        /// Runs on live state, not a copy: it overwrites member positions, the phase, ghost timers,
        /// the chase, noise and devices, and ends in the investigation phase with no devices.
        /// Net.Members must contain the ghost and at least two other members, since each Find
        /// result is used directly. Each case builds on the state left by the one before, so
        /// reordering steps changes what is tested.
        /// </summary>
        public void CheckVoiceNetwork(System.Action<bool,string> need)
        {
            var speaker = Net.Members.Find(m => m.id != Net.GhostId);
            var other = Net.Members.Find(m => m.id != Net.GhostId && m.id != speaker.id);
            var g = Net.Members.Find(m => m.id == Net.GhostId);
            speaker.alive = other.alive = g.alive = true;
            speaker.hiding = other.hiding = -1;
            speaker.position = new Vector3(-8f,.05f,-5f);
            other.position = new Vector3(-8f,.05f,-3f);
            g.position = new Vector3(-8f,.05f,-6f);
            GhostPosition = g.position;
            need(Net.VoiceRoute(speaker, other, out var direct, out var level) &&
                level>0f,"Nearby investigators receive voice");
            other.position = new Vector3(8f,.05f,8f);
            need(!Net.VoiceRoute(speaker, other, out direct, out level),
                "Far investigators do not receive speech");
            // Brings the listener back to 1 unit away and starts a hunt with no pending noise, so
            // any NoiseLeft afterwards can only come from the packet below.
            other.position = speaker.position + Vector3.forward;
            Ghost.Age=61f;
            Ghost.HuntLeft=15f;
            Phase=Phase.Hunt;
            Chase.Reset();
            NoiseLeft=0f;
            speaker.voiceAt=Time.realtimeSinceStartup;
            speaker.voiceTokens=6f;
            speaker.voiceSequence=-1;
            // The packet claims the ghost's id and a far position; the check expects the noise
            // point to come from the speaker argument instead.
            var p=new NetMessage {type="voice",epoch=Net.RoundToken,voice=VoiceChecks.Tone(),voiceSeq=100,id=g.id,radio=true,position=Vector3.one * 999f};
            need(Net.HandleVoice(speaker, p) && NoiseLeft>0f &&
                Vector3.Distance(NoisePoint,speaker.position)<.01f,
                "Host uses authenticated speaker and position for hunt tracking");
            // Same voiceSeq as the accepted packet, so it must be refused.
            need(!Net.HandleVoice(speaker, p),"Duplicate voice packet rejected");
            // Later packets bump voiceSeq first, so a rejection can only come from the condition
            // under test and not from replay.
            p.voiceSeq++;
            p.epoch++;
            need(!Net.HandleVoice(speaker, p),"Prior or future round audio rejected");
            p.epoch=Net.RoundToken;
            // 640 zero samples encode silence; NoiseLeft is cleared so that a value left by the
            // earlier packet cannot pass the check.
            p.voice=System.Convert.ToBase64String(VoiceCodec.Encode(new float[640]));
            NoiseLeft=0f;
            need(!Net.HandleVoice(speaker, p) && NoiseLeft==0f,
                "Silent microphone cannot reveal location");
            p.voice=VoiceChecks.Tone();
            p.voiceSeq++;
            speaker.hiding=0;
            speaker.position=House.HidingPlaces[0].Inside;
            g.position=House.HidingPlaces[0].Entry+Vector3.forward;
            GhostPosition=g.position;
            need(Net.HandleVoice(speaker, p) &&
                Vector3.Distance(NoisePoint,House.HidingPlaces[0].Entry)<.01f,
                "Speech reveals wardrobe entrance without exposing interior position");
            speaker.hiding=-1;
            p.voiceSeq++;
            speaker.alive=false;
            need(!Net.HandleVoice(speaker, p),"Dead investigator cannot transmit to living players");
            speaker.alive=true;
            p.voiceSeq++;
            // With the token count emptied and voiceAt reset to the current time, the packet must
            // be refused.
            speaker.voiceTokens=0f;
            speaker.voiceAt=Time.realtimeSinceStartup;
            need(!Net.HandleVoice(speaker, p),
                "Voice budget drops flooding without dropping game connection");

            Ghost.HuntLeft=0f;Phase=Phase.Investigation;
            // Switches to the investigation phase with no devices and empty hands, so the ghost
            // has no relay.
            Net.Devices.Clear();speaker.tool=other.tool=0;
            g.position=new Vector3(-8f,.05f,-5f);
            speaker.position=new Vector3(-8f,.05f,-3f);
            need(!Net.VoiceRoute(g,speaker,out direct,out level),
                "Ghost has no direct proximity voice without spirit box");
            var box=g.position+Vector3.right;
            Net.Devices.Add(new NetDevice{owner=speaker.id,tool=(int)Tool.SpiritBox,
                position=box});
            need(Net.VoiceRoute(g,speaker,out var origin,out level) &&
                Vector3.Distance(origin,box+Vector3.up*.2f)<.01f,
                "Ghost voice originates at deployed spirit box");
            // Age 30 is expected to block the radio and 61 to allow it, the same value used for
            // the hunt above.
            Ghost.Age=30f;
            need(!Net.VoiceRoute(g,speaker,out direct,out level),
                "Safe period blocks ghost radio");
            Ghost.Age=61f;
            g.position=new Vector3(8f,.05f,5f);
            need(!Net.VoiceRoute(g,speaker,out direct,out level),
                "Ghost must be near box to speak through it");
            g.position=box;
            Net.Devices.Clear();
            // The box moves from the floor to the speaker's hands: the world device list is
            // emptied, and the tool is granted and selected. A held box is expected to emit 1 unit
            // above its holder, a deployed one 0.2 above where it sits.
            SupplyToolForDevelopment(speaker.id,Tool.SpiritBox);speaker.tool=(int)Tool.SpiritBox;
            need(Net.VoiceRoute(g,speaker,out origin,out level) &&
                Vector3.Distance(origin,speaker.position+Vector3.up)<.01f,
                "Held spirit box relays ghost voice");
            speaker.hiding=0;
            need(!Net.VoiceRoute(g,speaker,out direct,out level),
                "Hidden investigator cannot operate held radio");
            speaker.hiding=-1;speaker.tool=0;
        }
        #endregion
    }
    /// <summary>
    /// Runs the door foley checks in a player started with -hauntfall-door-test, and quits with
    /// exit code 0 when all pass or 1 on the first failure.
    /// </summary>
    public sealed class DoorChecks : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            if(System.Array.IndexOf(System.Environment.GetCommandLineArgs(),
                "-hauntfall-door-test")>=0)
            {
                new GameObject("Door foley checks").AddComponent<DoorChecks>();
            }
        }

        IEnumerator Start()
        {
            // Mutes all audio and waits two frames before reaching HauntGame.Instance.
            AudioListener.volume=0f;
            yield return null;
            yield return null;
            int checks=0;
            HauntGame.Instance.CheckDoorFoley(delegate(bool ok,string label){
                checks++;
                if(ok)return;
                Debug.LogError("DOOR_CHECK_FAILED / "+label);
                // Quit does not stop execution at once, so the throw ends the remaining checks and
                // skips the success log below.
                Application.Quit(1);
                throw new System.Exception(label);
            });
            Debug.Log("HAUNTFALL_DOOR_OK / "+checks+" checks passed");
            Application.Quit(0);
        }
    }
    /// <summary>
    /// Same runner pattern as DoorChecks, triggered by -hauntfall-encounter-test and driving
    /// CheckEncounter.
    /// </summary>
    public sealed class EncounterChecks : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            if(System.Array.IndexOf(System.Environment.GetCommandLineArgs(),"-hauntfall-encounter-test")>=0)
            {
                new GameObject("Encounter checks").AddComponent<EncounterChecks>();
            }
        }

        IEnumerator Start()
        {
            AudioListener.volume=0f;
            yield return null;
            yield return null;
            int checks=0;
            HauntGame.Instance.CheckEncounter(delegate(bool ok,string label){
                checks++;
                if(ok)return;
                Debug.LogError("ENCOUNTER_FAILED / "+label);
                Application.Quit(1);
                throw new System.Exception(label);
            });
            Debug.Log("HAUNTFALL_ENCOUNTER_OK / "+checks+" checks passed");
            Application.Quit(0);
        }
    }

    #region Chase and Finale

    /// <summary>
    /// Sight locks a target and remembers its point for a few seconds;
    /// noise only moves the last known point while nothing is in sight.
    /// </summary>
    public sealed class ChaseState
    {
        public bool HasSight;
        public float SightTime;
        public float Memory;
        public int Target=-1;
        public Vector3 LastKnown;
        public const float WarningSeconds=4f;
        public const float MemorySeconds=5f;
        public const float SearchSpeed=1.45f;
        public const float ChaseSpeed=4.6f;
        public const float BansheeChaseSpeed=4.85f;
        /// <summary>
        /// Returns 3.6 outside a hunt. In a hunt it returns 1.5 during the warning and 1.45 when
        /// searching without sight. Otherwise it returns chase speed, ramping over 3.5 seconds of
        /// sight, and only a banshee speeds up: after 1.75 s it moves at 4.6 + 0.5 × 0.25 = 4.725.
        /// </summary>
        public float Speed(bool hunt,bool warning,bool banshee)
        {
            return hunt?warning?1.5f:HasSight?
                Mathf.Lerp(ChaseSpeed,banshee?BansheeChaseSpeed:ChaseSpeed,
                    Mathf.Clamp01(SightTime/3.5f)):SearchSpeed:3.6f;
        }

        public void Tick(float dt,int visibleTarget,Vector3 point)
        {
            HasSight=visibleTarget>=0;
            if(visibleTarget>=0)
            {
                // Switching to a different visible target restarts the ramp.
                if(Target!=visibleTarget)SightTime=0f;
                Target=visibleTarget;
                LastKnown=point;
                Memory=MemorySeconds;
                SightTime=Mathf.Min(3.5f,SightTime+dt);
            }
            else
            {
                // Out of sight, the last point is kept for MemorySeconds, after which the target
                // drops to -1.
                Memory=Mathf.Max(0f,Memory-dt);
                SightTime=0f;
                if(Memory<=0f)Target=-1;
            }
        }

        public void Hear(Vector3 point)
        {
            // SightTime is zeroed whenever sight is lost, so noise only moves the point while
            // nothing is seen; it refreshes memory but leaves Target unchanged.
            if(SightTime<=0f)
            {
                LastKnown=point;
                Memory=MemorySeconds;
            }
        }

        public void Reset()
        {
            HasSight=false;Target=-1;SightTime=Memory=0f;LastKnown=Vector3.zero;
        }
    }

    /// <summary>
    /// Three seals must be set in order before the chant can complete;
    /// a rend removes the latest seal and a rejection clears them all.
    /// </summary>
    public sealed class FinaleState
    {
        public const float SealSeconds=3f;
        public const float ChantSeconds=18f;
        public const float RendSeconds=2f;
        public int Seals;
        public float SealWork;
        public float Chant;
        public float Disrupted;
        public float Recovery;
        public float RendWork;

        public int NextSeal
        {
            get
            {
                // Seals is a bitmask with seal i at bit i. The next seal is the lowest clear bit,
                // so Seals 3 gives 2, and it is -1 once all three are set (7).
                if((Seals&1)==0)return 0;
                if((Seals&2)==0)return 1;
                return (Seals&4)==0?2:-1;
            }
        }

        public bool Prepared{get{return Seals==7;}}
        public bool Complete{get{return Prepared&&Chant>=ChantSeconds;}}

        public void Tick(float dt,int workingSeal,bool chanting,bool hunt)
        {
            Disrupted=Mathf.Max(0f,Disrupted-dt);
            Recovery=Mathf.Max(0f,Recovery-dt);
            // Progress only counts on the exact next seal, outside a hunt and after disruption
            // ends. Anything else drains it at twice real time, so 3 s of work is lost in 1.5 s.
            if(workingSeal==NextSeal&&workingSeal>=0&&!hunt&&Disrupted<=0f)
            {
                SealWork+=dt;
                if(SealWork>=SealSeconds)
                {
                    Seals|=1<<workingSeal;
                    SealWork=0f;
                }
            }
            else SealWork=Mathf.Max(0f,SealWork-dt*2f);
            // When not advancing, the chant decays at twice real time, or at half rate during a
            // hunt.
            if(Prepared&&chanting&&!hunt&&Disrupted<=0f)
                Chant=Mathf.Min(ChantSeconds,Chant+dt);
            else Chant=Mathf.Max(0f,Chant-dt*(hunt?.5f:2f));
        }

        public bool Rend(float dt,bool eligible)
        {
            // Needs 2 seconds of uninterrupted eligible calls, and any break resets progress. It
            // is also refused with no seals, or during the 20-second recovery after a successful
            // rend.
            if(!eligible||Recovery>0f||Seals==0)
            {
                RendWork=0f;
                return false;
            }
            RendWork+=dt;
            if(RendWork<RendSeconds)return false;
            // Removes the highest set seal: Seals 3 becomes 1, and NextSeal goes back to 1.
            for(int i=2;i>=0;i--)
            {
                if((Seals&(1<<i))!=0)
                {
                    Seals&=~(1<<i);
                    break;
                }
            }
            RendWork=SealWork=Chant=0f;
            Disrupted=3f;
            Recovery=20f;
            return true;
        }

        public void Frighten()
        {
            // Only acts when a chant or seal is in progress, costing 4 seconds of chant and all
            // current seal work.
            if(Chant>0||SealWork>0)
            {
                Chant=Mathf.Max(0f,Chant-4f);
                SealWork=0f;
                Disrupted=4f;
            }
        }

        /// <summary>
        /// Clears every seal, where Rend removes one, and leaves Recovery unchanged.
        /// </summary>
        public void Reject()
        {
            Seals=0;
            SealWork=Chant=RendWork=0f;
            Disrupted=10f;
        }
    }
    #endregion
}
