/*
 * Builds tinted surface materials and a procedural flashlight cookie, and hosts two launch-flag
 * tools that drive the live game directly. SurfacePreview walks a fixed camera tour and saves
 * screenshots, and TensionChecks runs assertions on scares, cooperative objectives and hunt audio,
 * then exits with code 0 or 1. Each tool is created after the scene loads, only when its
 * command-line switch is present. Each waits two frames, then reads HauntGame.Instance and
 * disables its update, so state changes only through the tool's own calls and explicit ticks.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Hauntfall
{
    public static class SurfaceMaterials
    {
        public static Material Make(string name,Color color,SurfacePattern pattern,float gloss=0.1f)
        {
            // Glossiness is written straight to "_Glossiness"; the base shader comes from
            // EnvironmentArt.Surface for the chosen pattern.
            Material material=new Material(EnvironmentArt.Surface(pattern));material.name=name;material.SetFloat("_Glossiness",gloss);
            // Dividing by the brightest channel keeps the hue but drops the brightness, and
            // near-black input falls back to white. For example, (0.5, 0.25, 0) becomes tint (1,
            // 0.5, 0); blended 70% for cloth, that gives roughly (1, 0.65, 0.3).
            float brightest=Mathf.Max(color.r,Mathf.Max(color.g,color.b));
            Color tint=brightest>.001f?color/brightest:Color.white;
            material.color=Color.Lerp(Color.white,tint,pattern==SurfacePattern.Cloth?.7f:.35f);
            return material;
        }
        public static Texture2D FlashlightCookie()
        {
            Texture2D texture=new Texture2D(128,128,TextureFormat.RGBA32,false);Color[] pixels=new Color[128*128];
            for(int y=0;y<128;y++)for(int x=0;x<128;x++)
            {
                // Distance is normalised so it is 0 at the centre, 1 at the middle of each edge
                // and above 1 toward the corners. The first factor stays 1 up to d = 2/3 and falls
                // to 0 at d = 1; the second factor is 1.0 at the centre and about 0.80 at d = 0.5.
                float distance=Vector2.Distance(new Vector2(x,y),new Vector2(63.5f,63.5f))/63.5f;
                // Tight central intensity with a faint outer spill keeps the room readable.
                float alpha=Mathf.SmoothStep(0f,1f,Mathf.Clamp01((1f-distance)*3f))*(.78f+.22f*Mathf.Exp(-distance*distance*10f));
                pixels[y*128+x]=new Color(1f,1f,1f,alpha);
            }
            // The pixels must be applied before use, and clamp wrapping stops the transparent
            // border from tiling into the beam.
            texture.SetPixels(pixels);texture.Apply();texture.wrapMode=TextureWrapMode.Clamp;return texture;
        }
    }

    // Development-only architectural screenshots; normal play remains unchanged unless this launch switch exists.
    public sealed class SurfacePreview : MonoBehaviour {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            string[] args=Environment.GetCommandLineArgs();
            if(Array.IndexOf(args,"-hauntfall-surface-preview")<0)return;
            new GameObject("Architectural material review").AddComponent<SurfacePreview>();
        }
        /// <summary>
        /// Mutes audio and waits two frames before reading the game instance and HUD.
        /// </summary>
        IEnumerator Start(){
            AudioListener.volume=0f;
            yield return null;
            yield return null;
            HauntGame g=HauntGame.Instance;HauntHUD hud=FindAnyObjectByType<HauntHUD>();
            // The output folder is resolved relative to the data path and created if absent.
            string directory=System.IO.Path.GetFullPath(Application.dataPath+"/../../../../Builds/Screenshots");
            System.IO.Directory.CreateDirectory(directory);
            // feet and aim are paired by index, and the loop counts over feet, so both arrays must
            // stay the same length.
            Vector3[] feet={new Vector3(-3.8f,.08f,-7.6f),new Vector3(-6.2f,.08f,-3f),new Vector3(-3.8f,4.08f,3.1f),new Vector3(-4.4f,.08f,-4.8f),new Vector3(-4.5f,.08f,6.6f)};
            Vector3[] aim={new Vector3(-6f,1.2f,-4f),new Vector3(-6f,3.59f,-1.6f),new Vector3(-5f,7.48f,5.5f),new Vector3(-2.7f,1.45f,-4.1f),new Vector3(-4.9f,.08f,8.1f)};
            for(int shot=0;shot<feet.Length;shot++){
                // Each shot restarts a match and freezes the game component, then forces
                // investigation at 180 seconds, moves the ghost to a fixed upper-floor point and
                // sets the viewpoint both over the network and on the local actor.
                g.StartMatch(false);
                g.enabled=false;
                g.Paused=false;
                g.Ghost.Age=g.MatchTime=180f;
                g.Phase=Phase.Investigation;
                g.GhostPosition=new Vector3(6f,4.08f,6f);
                g.SetLocalNetworkPosition(feet[shot]);
                g.LocalActor.Position=feet[shot];
                g.Electrical.rooms=255;
                g.PreviewFlashlight(true);
                hud.enabled=false;
                // Clears bit 28 from the camera mask so objects on layer 28 are left out of the
                // capture.
                g.ViewCamera.cullingMask&= ~(1<<28);
                g.AimForDevelopment(aim[shot]);
                Cursor.lockState=CursorLockMode.None;Cursor.visible=true;
                // Waits two seconds, then for the end of the frame, so the capture gets a fully
                // rendered view; the file name carries the app version and shot index.
                yield return new WaitForSeconds(2f);
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(directory+"/"+Application.version+"-surfaces-"+shot+".png");
                yield return null;
            }
            yield return new WaitForSeconds(1f);
            Application.Quit();
        }
    }

    // Focused multiplayer-state checks for haunting actions; enabled only on demand.
    public sealed class TensionChecks : MonoBehaviour {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            string[] args=Environment.GetCommandLineArgs();
            if(Array.IndexOf(args,"-hauntfall-tension-test")<0)return;
            new GameObject("Haunting and cooperative operations checks").AddComponent<TensionChecks>();
        }
        HauntGame g;int checks;
        /// <summary>
        /// Every call adds to checks. The first failure logs the message, requests exit code 1 and
        /// throws, which ends the coroutine before any later check runs.
        /// </summary>
        void Need(bool ok,string text){checks++;if(!ok){Debug.LogError("TENSION_FAILED / "+text);Application.Quit(1);throw new Exception(text);}}
        void Ready(Vector3 point,float yaw){g.GhostPosition=point;g.SetLocalNetworkPosition(point);g.FaceForDevelopment(yaw);g.Ghost.Age=100;g.Ghost.Power=45;g.Ghost.Energy=100;g.Ghost.AbilityCooldown=g.Ghost.HuntLeft=g.Ghost.ManifestLeft=g.ScareCooldown=0;Array.Clear(g.ScareRepeats,0,6);ScarePresentation.Clear();}
        /// <summary>
        /// Advances objectives in one-second steps, so Tick(15) makes fifteen TickObjectives(1)
        /// calls.
        /// </summary>
        void Tick(int seconds){for(int i=0;i<seconds;i++)g.TickObjectives(1);}
        IEnumerator Start(){
            AudioListener.volume=0;yield return null;yield return null;
            g=HauntGame.Instance;g.StartMatch(true);g.Paused=true;g.enabled=false;
            foreach(Investigator w in g.Team)w.Position=House.Spawn(1);
            // At ghost age 30 all six scare kinds must be refused, and the next check confirms no
            // energy was spent and nothing was shown.
            Ready(new Vector3(-5,.08f,-7.8f),180);g.Ghost.Age=30;for(int kind=0;kind<6;kind++)Need(!g.CastScare(kind),"All repertoire scares respect the first-minute protection / "+kind);
            Need(g.Ghost.Energy==100&&ScarePresentation.ActiveCount==0,"Rejected safe scares spend nothing and spawn nothing");
            for(int kind=0;kind<6;kind++){
                // Each kind gets its own starting spot, and kind 4 faces yaw 0 instead of 180. For
                // kind 2 one investigator is placed 1.6 units in front, which the private scare
                // needs; the others go back to spawn.
                Ready(kind==0||kind==3?new Vector3(-5,.08f,-7.8f):kind==2?new Vector3(-4.4f,.08f,-2.4f):kind==4?new Vector3(-4.5f,.08f,-6.3f):new Vector3(-5,.08f,-2.4f),kind==4?0:180);
                if(kind==2){g.Team[0].Position=new Vector3(-4.4f,.08f,-4);g.Team[0].Yaw=180;}else foreach(Investigator i in g.Team)i.Position=House.Spawn(1);
                int evidenceCount=g.Found.Count;float signalTime=g.SignalTime;
                Need(g.CastScare(kind),"Valid authored encounter can be cast / "+HauntGame.ScareNames[kind]);
                Need(Mathf.Abs(g.Ghost.Energy-(100-HauntGame.ScareCosts[kind]))<.01f&&g.ScareCooldown==24f&&g.ScareRepeats[kind]==90,"Successful encounter pays energy and applies both recovery limits / "+kind);
                Need(g.Found.Count==evidenceCount&&g.SignalTime==signalTime&&g.Ghost.ManifestLeft==0&&g.Ghost.HuntLeft==0,"Scare cannot manufacture evidence, a manifestation, or a hunt / "+kind);
                Need(ScarePresentation.ActiveCount==1,"One presentation is created per accepted cast / "+kind);
                Need(!g.CastScare(kind),"Shared encounter recovery prevents immediate repetition / "+kind);
                g.ScareCooldown=0;g.Ghost.AbilityCooldown=0;Need(!g.CastScare(kind),"Same encounter retains its own 90-second recovery / "+kind);
                // Round-trips the last cue through JsonUtility to show that kind and from survive
                // serialization.
                ScareCue cue=JsonUtility.FromJson<ScareCue>(JsonUtility.ToJson(g.LastScare));
                Need(cue.kind==kind&&cue.from==g.LastScare.from,"Authored cue preserves its anchor on the wire / "+kind);yield return null;
            }
            // Hiding 0 marks the target as hidden, and -1 is the value restored afterwards.
            Ready(new Vector3(-4.4f,.08f,-2.4f),180);g.Team[0].Position=new Vector3(-4.4f,.08f,-4);g.Team[0].Hiding=0;
            Need(!g.CastScare(2)&&g.Ghost.Energy==100,"Private presence cannot target or expose a hiding investigator");g.Team[0].Hiding=-1;
            g.Ghost.HuntLeft=10;Need(!g.CastScare(3),"Scares cannot replace hunt counterplay");g.Ghost.HuntLeft=0;
            Need(!g.ScareSpace(new Vector3(-10,.05f,-5))&&!g.ScareSpace(new Vector3(-6,.05f,-5)),"Placement rejects walls and solid furniture");
            // Unpausing for half a second lets the accepted casts above move at least one prop off
            // its Origin; the fresh match after that must put every prop back at once.
            g.Paused=false;yield return new WaitForSeconds(.5f);
            Need(g.House.Props.Exists(p=>Vector3.Distance(p.transform.position,p.Origin)>.01f),"Accepted levitation physically animates the loose object");
            g.StartMatch(false);g.enabled=false;g.Paused=true;
            Need(g.House.Props.TrueForAll(p=>Vector3.Distance(p.transform.position,p.Origin)<.001f),"Starting a fresh contract resets previous object levitation immediately");
            // A private cue is rendered only by the investigator whose PeerId matches target; 999
            // matches nobody here.
            ScareCue privateCue=new ScareCue{kind=2,appearance=1,target=999,from=new Vector3(-4.4f,.05f,-4),to=new Vector3(-4.4f,.05f,-4)};
            g.PlayScare(privateCue);Need(ScarePresentation.ActiveCount==0,"An uninvolved investigator never renders a private scare");
            privateCue.target=g.LocalActor.PeerId;g.PlayScare(privateCue);Need(ScarePresentation.ActiveCount==1,"The intended investigator renders their private encounter");
            ScarePresentation.Clear();
            // A blackout in room 0 must dim its spot below 0.15 within a second, and must leave a
            // point 4 units higher and the camp spawn at full light.
            g.Ghost.Age=100;g.PlayScare(new ScareCue{kind=4,room=0,from=new Vector3(-4,.05f,-3),to=new Vector3(-4,.05f,-3)});
            g.Paused=false;yield return new WaitForSeconds(1f);
            Need(ScarePresentation.LightMultiplier(new Vector3(-4,.05f,-3))<.15f,"Blackout has a gradual dark phase in its selected room");
            Need(ScarePresentation.LightMultiplier(new Vector3(-4,4.05f,-3))==1&&ScarePresentation.LightMultiplier(House.Spawn(0))==1,"Blackout cannot affect another floor or the camp");
            // With the journal open for 0.15 seconds, the encounter's Age must move less than
            // 0.01.
            ScarePresentation encounter=FindAnyObjectByType<ScarePresentation>();float heldAge=encounter.Age;
            g.Notebook=true;yield return new WaitForSeconds(.15f);
            Need(Mathf.Abs(encounter.Age-heldAge)<.01f,"Solo journal pauses a staged encounter rather than consuming its duration");
            g.Notebook=false;yield return new WaitForSeconds(.3f);
            // The source list is taken before Clear, so the check after cleanup sees the same
            // components stop.
            AudioSource[] sources=encounter.GetComponentsInChildren<AudioSource>();
            Need(sources.Length>0&&Array.TrueForAll(sources,s=>s.spatialBlend==1),"Encounter audio has owned positional sources");
            ScarePresentation.Clear();Need(ScarePresentation.LightMultiplier(new Vector3(-4,.05f,-3))==1,"Scare cleanup restores normal lighting");
            Need(Array.TrueForAll(sources,s=>!s.isPlaying),"Encounter cleanup immediately stops its own sounds");

            g.StartMatch(true);g.enabled=false;g.Paused=true;g.Ghost.Age=100;
            // Team[2] stays uncooperative throughout, and only the two field investigators operate
            // stations.
            Investigator fieldA=g.Team[0],fieldB=g.Team[1],solo=g.Team[2];solo.Cooperating=false;
            // Independent rooms on different floors still operate the same
            // truck/circuit; nearness is no longer required for either role.
            fieldA.Position=HauntGame.ObjectivePositions[1];fieldB.Position=HauntGame.ObjectivePositions[0];
            fieldA.Cooperating=fieldB.Cooperating=true;
            // Objective presentation can use room corners; only true supported,
            // unobstructed floor positions are sufficient and necessary to operate.
            for(int station=0;station<4;station++){
                Need(g.ObjectiveStation(HauntGame.ObjectivePositions[station])==station,"Station has an unobstructed operating position / "+station);
                Need(Physics.Raycast(HauntGame.ObjectivePositions[station]+Vector3.up*.25f,Vector3.down,.5f),"Station has a walkable supporting floor / "+station);
            }
            // Survey progress is tested by taking away one condition at a time: evidence, the
            // partner link, hiding, an active hunt and the EMF meter. Each missing condition must
            // leave survey at 0.
            Tick(15);Need(!g.Objectives.surveyDone,"Operations require an actual recorded clue");
            g.Found.Add(Evidence.EMF);fieldB.Cooperating=false;Tick(15);
            Need(g.Objectives.survey==0,"Field reader cannot complete a multiplayer survey without a camp operator");fieldB.Cooperating=true;
            fieldA.Hiding=1;Tick(15);Need(g.Objectives.survey==0,"A hiding investigator cannot operate field equipment");
            fieldA.Hiding=-1;g.Ghost.HuntLeft=10;Tick(15);Need(g.Objectives.survey==0,"Hunting pauses cooperative progress");g.Ghost.HuntLeft=0;
            g.DropAllEquipment(fieldA.PeerId,House.Spawn(1));Tick(15);
            Need(g.Objectives.survey==0,"A field reader must physically own an EMF meter");
            g.SupplyToolForDevelopment(fieldA.PeerId,Tool.EMFMeter);
            // Once the meter is supplied, five ticks give survey 5. Two unlinked ticks then drop
            // it to 1, and twelve more finish it with 60 ward work and still only one clue.
            Tick(5);Need(g.Objectives.survey==5,"Two separated operators advance the survey together");
            fieldB.Cooperating=false;Tick(2);Need(g.Objectives.survey==1,"Broken links lose partial survey progress");
            fieldB.Cooperating=true;Tick(12);Need(g.Objectives.surveyDone&&g.Investigation.WardWork==60&&g.Found.Count==1,"Survey grants ward work once without inventing evidence");
            Tick(30);Need(g.Investigation.WardWork==60,"Completed survey cannot be farmed for repeated ward credit");
            // Binding uses stations 2 and 3 and a ritual kit, and it stays blocked until
            // SpiritVoice joins EMF. It then brings ward work to 120 without setting Ready.
            fieldA.Position=HauntGame.ObjectivePositions[2];fieldB.Position=HauntGame.ObjectivePositions[3];
            g.SupplyToolForDevelopment(fieldA.PeerId,Tool.RitualKit);
            Tick(15);Need(!g.Objectives.bindingDone,"Grounding requires both clues");
            g.Found.Add(Evidence.SpiritVoice);
            Tick(12);Need(g.Objectives.bindingDone&&g.Investigation.WardWork==120&&!g.Investigation.Ready,"Separate floors can ground the circuit; objectives preserve the remaining ward preparation");
            Tick(30);Need(g.Investigation.WardWork==120,"Both objective rewards are finite");

            // Shared deduction already proven reachable; now make both mechanical
            // operations work without teammates, one station and a clear handoff at a time.
            g.Objectives=new CooperativeState();
            g.Investigation=new InvestigationState();
            fieldB.Alive=solo.Alive=false;
            // Four ticks at station 0 must arm the relay at 75. Twenty uncooperative ticks stand
            // for travel, and twelve at station 1 must finish the survey; stations 2 and 3 repeat
            // this with a 45-tick ground latch.
            fieldA.Position=HauntGame.ObjectivePositions[0];Tick(4);
            Need(g.Objectives.relayLeft==75,"Last survivor can arm the recorded camp relay");
            fieldA.Cooperating=false;Tick(20);
            fieldA.Position=HauntGame.ObjectivePositions[1];fieldA.Cooperating=true;Tick(12);
            Need(g.Objectives.surveyDone,"Solo route can complete survey after travel");
            fieldA.Position=HauntGame.ObjectivePositions[2];Tick(4);
            Need(g.Objectives.groundLeft==45,"Last survivor can latch the downstairs coil");
            fieldA.Cooperating=false;Tick(10);
            fieldA.Position=HauntGame.ObjectivePositions[3];fieldA.Cooperating=true;Tick(12);
            Need(g.Objectives.bindingDone&&g.Investigation.WardWork==120,"Last survivor can finish both optional objectives sequentially");

            // Hunting Mode's own three-layer audio contract.
            HuntAudio audio=HuntAudio.Instance;audio.enabled=false;g.Paused=false;
            g.Ghost.HuntLeft=0;audio.Tick(.1f);
            g.Phase=Phase.Hunt;g.Ghost.HuntLeft=22;g.GhostPosition=new Vector3(-4,.05f,-3);
            int warnings=audio.WarningCues;int vocals=audio.PursuitCues;
            // Twenty ticks of 0.2 seconds (four seconds of a 22-second hunt) must give exactly
            // three warning cues and no pursuit cue.
            for(int i=0;i<20;i++)audio.Tick(.2f);
            Need(audio.WarningCues==warnings+3&&audio.PursuitCues==vocals,"Warning has three distinct positional beats before pursuit");
            // Dropping the remaining time to 17 must start exactly one pursuit vocal, placed 1.45
            // above the ghost with fully 3D blend.
            g.Ghost.HuntLeft=17;audio.Tick(.1f);audio.Tick(.1f);
            Need(audio.PursuitCues==vocals+1&&audio.Voice.spatialBlend==1&&audio.Voice.transform.position==g.GhostPosition+Vector3.up*1.45f,"Pursuit vocal occurs once and follows the entity in 3D");
            int feet=audio.Footsteps;
            // Moving the ghost 0.08 per 0.1-second tick, 2.4 units over thirty ticks, must record
            // new footsteps.
            for(int i=0;i<30;i++){g.GhostPosition+=Vector3.forward*.08f;audio.Tick(.1f);}
            Need(audio.Footsteps>feet,"Entity movement produces recorded surface footsteps");
            Need(HuntAudio.Occluded(new Vector3(-4,1.4f,-3),new Vector3(-4,5.4f,-3)),"Floors occlude hunting audio");
            // Investigators see fixed text without the hunt seconds, while the ghost's text shows
            // the 17 seconds left.
            g.GhostRole=false;Need(g.HuntStatusText=="HUNT / STAY QUIET","Investigator HUD never formats exact hunt seconds");
            g.GhostRole=true;Need(g.HuntStatusText.Contains("17s"),"Ghost keeps its own hunt timer");
            // Pausing, and then returning to the menu, must each leave hunt audio inactive.
            g.Paused=true;audio.Tick(.1f);Need(!audio.Active&&!audio.Voice.isPlaying&&!audio.Feet.isPlaying,"Solo pause stops hunting audio");
            g.Menu();audio.Tick(.1f);Need(!audio.Active,"Leaving a contract stops hunt voices and footfalls");

            // Logs the number of checks run and exits with code 0.
            Debug.Log("HAUNTFALL_TENSION_OK / "+checks+" checks passed");Application.Quit(0);}
    }
}
