/*
 * Self-check routines drive the live game through scripted scenarios and report each expectation
 * to a caller-supplied require(condition, message) delegate. They cover door and ambience audio,
 * server authority over doors, hiding, poses and possession, and the solo encounter rules for
 * navigation, hunts, the finale, sprinting and possession. Each check writes the shared state
 * directly (Team, Ghost, Finale, Possession, House doors, GhostPosition), and later steps depend
 * on what earlier steps left behind. So the statement order inside each routine matters. Two
 * helpers at the end give a peer a tool or place an equipment item without going through normal
 * play.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

namespace Hauntfall { public sealed partial class HauntGame : MonoBehaviour {
  GameObject investigatorPreview; int menuCharacter;
  public const float CrouchSpeed=1.35f,CrouchHeight=1.2f,CrouchEye=1.04f;
  bool localCrouching;
  public const float DeceptionPower=30,DeceptionCost=10,DeceptionRecovery=30;
  public float DeceptionCooldown, DecoyLeft;
  public Vector3 DecoyPosition;
  GameObject decoyBody;
  public float FuseBlowCooldown;
  bool repairForDevelopment;
  public float MarkLeft, MarkCooldown, NoiseLeft;
  public Vector3 NoisePoint;
  GameObject[] sealVisuals;
  GameObject altarVisual;
  float searchCooldown;
  public bool NetworkHuntWarning;
  public const int CarryLimit=3;
  public const float ObjectiveSeconds=12;
  public const float ObjectiveWardCredit=60;
  bool objectiveHeldForDevelopment;
  public const float ScareRecovery=24,ScareRepeatRecovery=90;
  public int SelectedScare;
  public float ScareCooldown;
  public bool NightVision;
  public float HeatLeft, HeatCooldown;
  /// <summary>
  /// Nullable, so it holds three states: unset, true or false.
  /// </summary>
  bool? phasedDoors;
  public static HauntGame Instance;
  public House House;
  public GhostState Ghost;
  public VoiceChat Voice;
  public DisplayOptions Display;
  public MultiplayerSession Net;
  public Phase Phase;
  public bool Playing, GhostRole, Paused, Notebook;
  public int HauntRoom, SelectedRite;
  public Tool Tool;
  public string Result;
  public float MatchTime, RitualProgress;
  public Vector3 GhostPosition;
  public float SignalTime;
  GameObject rig, ghostBody, toolBody;
  Camera view;
  CharacterController motor;
  Light flashlight, portraitLight;
  float pitch, vertical, aiAction, aiDestinationTime, compulsionExposure, scanTime, ambientTime, nextEcho, huntGrace, knockFlash;
  Vector3 aiDestination;
  AudioSource audioSource;
  AudioClip knock, hum, shriek;
  Material ghostMaterial;
  HouseNavigator navigator;
  public float[] NetworkLightInterference;
  public float RadioVoiceLeft;
  public void CheckDoorFoley(Action<bool,string> require){
    // Every door clip must be loaded, mono and decodable, with a peak amplitude above 0.1 and at
    // most 1, so silent or clipped recordings fail.
    foreach(AudioClip clip in new[]{DoorAudio.OpenClip,DoorAudio.CloseClip,DoorAudio.LatchClip,DoorAudio.SlamClip}){
      require(clip!=null&&clip.channels==1&&clip.loadState==AudioDataLoadState.Loaded,"Door recording loads as mono PCM");
      // The buffer is sized by clip.samples, which counts per channel; the mono check above makes
      // that the full length of the clip.
      float[] samples=new float[clip.samples];require(clip.GetData(samples,0),"Door recording can be decoded");
      // Peak is the largest absolute sample, so samples of -0.4 and 0.3 give a peak of 0.4, which
      // passes.
      float peak=0;foreach(float sample in samples)peak=Mathf.Max(peak,Mathf.Abs(sample));
      require(peak>.1f&&peak<=1,"Door recording has non-silent bounded samples / "+clip.name+" / "+peak);
    }
    foreach(string clip in new[]{"Interior","Exterior","Timber0","Timber1","Timber2","Knock","Radio","Presence","Step_wood0","Step_concrete0","Step_grass0"})
      require(HouseSoundscape.Clip(clip)!=null,"Prepared soundscape clip is retained / "+clip);
    HouseSoundscape soundscape=HouseSoundscape.Instance;
    // The listener is placed at (-5, .05, -4), and the routine expects this point to read as
    // indoors; TickMix(2) then lets the crossfade settle before the volumes are checked.
    StartMatch(false);SetLocalNetworkPosition(new Vector3(-5,.05f,-4));
    soundscape.TickMix(2);
    require(soundscape.Interior.loop&&soundscape.Exterior.loop&&soundscape.Interior.spatialBlend==0&&soundscape.Interior.clip.length>30,"Long seamless ambience beds use a separate quiet bus");
    require(soundscape.IndoorMix>.9f&&soundscape.Interior.volume<.07f&&soundscape.Exterior.volume<.02f,"Indoor ambience is restrained and exterior wind fades out");
    // Spawn 0 is expected to count as outdoors, so the same mix must swing toward the exterior
    // wind bed.
    SetLocalNetworkPosition(House.Spawn(0));soundscape.TickMix(2);
    require(soundscape.IndoorMix<.1f&&soundscape.Exterior.volume>.08f,"Camp transition crossfades to outdoor wind");
    // Noise and power are snapshotted before ticking the mix, so any timber sound that reported
    // itself as player noise would change them.
    float noise=NoiseLeft,power=Ghost.Power;MatchTime=20;soundscape.TickMix(.1f);
    require(NoiseLeft==noise&&Ghost.Power==power,"Ambient timber sounds do not report player noise or grant spectral power");
    // Paused is set before the manual ticks below, and door 3 serves as the slam target
    // throughout.
    FeaturedGhost=0;StartMatch(true);Paused=true;
    HouseDoor target=House.Doors[3];DoorAudio audio=target.Audio;
    foreach(HouseDoor door in House.Doors)
      require(door.Audio.Motion.spatialBlend==1&&door.Audio.Impact.spatialBlend==1&&door.Audio.Impact.maxDistance>door.Audio.Motion.maxDistance,"Door creaks and impacts use positional attenuation");
    // The ghost stands 1.6 m in front of the threshold along the door's forward axis and then
    // turns to yaw 270. This gives the aiming test a view through the open doorway.
    GhostPosition=target.Threshold+target.transform.forward*1.6f+Vector3.up*.05f;SetLocalNetworkPosition(GhostPosition);
    FaceForDevelopment(270);Investigator slammed=Team[0];
    slammed.Position=target.Threshold+Vector3.right*3+Vector3.forward*.8f;Team[1].Position=House.Spawn(1);Team[2].Position=House.Spawn(2);
    target.SetState(true,true,true);
    // Physics.SyncTransforms pushes the moved transforms and door state into the physics scene, so
    // the SlamTarget query sees current colliders.
    Physics.SyncTransforms();
    require(House.SlamTarget(PlayerPosition+Vector3.up*1.6f,Vector3.left)==target,"Ghost can aim through an open doorway instead of chasing the swung leaf");
    // The rejection cases below each clear one failing condition before testing the next: first
    // the safe period (Age not yet raised), then cooldown, low energy and an occupied threshold.
    // The energy must still read 30 afterward, so a rejected slam cannot charge energy.
    Ghost.Energy=30;Ghost.Power=0;Ghost.AbilityCooldown=0;
    require(!SlamDoor(target)&&target.IsOpen&&Ghost.Energy==30,"Safe period prevents a slam without spending energy");
    Ghost.Age=61;Ghost.AbilityCooldown=1;
    require(!SlamDoor(target)&&Ghost.Energy==30,"Shared ability cooldown rejects a slam");
    Ghost.AbilityCooldown=0;Ghost.Energy=3;
    require(!SlamDoor(target)&&target.IsOpen,"Insufficient spectral energy rejects a slam");
    Ghost.Energy=30;Vector3 clear=slammed.Position;slammed.Position=target.Threshold;
    require(!SlamDoor(target)&&Ghost.Energy==30&&target.IsOpen,"Occupied threshold rejects a slam before payment");
    slammed.Position=clear;int slams=audio.Slams;
    // The expected numbers imply that a slam costs 4 energy and a witnessed first slam refunds 5,
    // so 30 - 4 + 5 = 31. It also grants 1.1 power and sets the shared cooldown to 10.
    require(SlamDoor(target)&&!target.IsOpen&&target.Slamming&&Ghost.Energy==31&&Mathf.Abs(Ghost.Power-1.1f)<.001f&&Ghost.AbilityCooldown==10,
      "Witnessed slam costs energy and earns a rate-limited disturbance reward");
    // A 0.2 s tick is enough to finish the fast closure, and exactly one impact must be counted.
    target.Tick(.2f);
    require(!target.Slamming&&Mathf.Abs(target.SwingAngle)<.01f&&audio.Slams==slams+1,"Fast closure produces one impact at contact");
    int creaks=audio.Creaks;
    // The identical closed snapshot is applied twice so that the second one can prove duplicates
    // are ignored by the audio.
    target.SetState(false,true,false);target.SetState(false,true,false);
    require(audio.Slams==slams+1&&audio.Creaks==creaks,"Repeated state snapshots do not replay door audio");
    target.SetState(true,true,true);
    require(!SlamDoor(target)&&Ghost.Energy==31,"Repeated slam cannot bypass shared cooldown");
    Ghost.AbilityCooldown=0;
    // Once the cooldown is cleared, a second slam pays the full 4 (31 to 27) with no power gain,
    // because the reward is still recovering.
    require(SlamDoor(target)&&Ghost.Energy==27&&Mathf.Abs(Ghost.Power-1.1f)<.001f,"Reward recovery prevents repeated slams farming power");
    target.Tick(.2f);target.SetState(true,true,true);Ghost.AbilityCooldown=0;Ghost.Energy=30;Ghost.HuntLeft=10;
    require(SlamDoor(target)&&Ghost.Energy==26,"A hunt can include a door slam at its normal cost");
    // An investigator is moved onto the threshold mid-swing; the door must hold above 30 degrees
    // without an impact until the spot clears.
    slams=audio.Slams;Vector3 clearSpot=slammed.Position;slammed.Position=target.Threshold;
    target.Tick(.2f);
    require(target.Slamming&&Mathf.Abs(target.SwingAngle)>30&&audio.Slams==slams,
      "An investigator entering mid-slam pauses closure without an early impact");
    slammed.Position=clearSpot;target.Tick(.2f);
    require(audio.Slams==slams+1&&!target.Slamming,"Slam completes after the threshold clears");
    // The two-second ticks let an ordinary swing finish fully, so each direction produces exactly
    // one creak, and closing adds a latch instead of a slam.
    creaks=audio.Creaks;target.SetState(true,true,false);Physics.SyncTransforms();target.Tick(2);
    require(audio.Creaks==creaks+1&&target.NavigationOpen,"Ordinary opening plays one creak and remains AI-walkable");
    int latches=audio.Latches;target.SetState(false,true,false);target.Tick(2);
    require(audio.Creaks==creaks+2&&audio.Latches==latches+1&&audio.Slams==slams+1,
      "Ordinary closing has a creak and quiet latch rather than a slam");
    House.ResetDoors();require(!audio.Motion.isPlaying&&!audio.Impact.isPlaying,"Round reset stops old door sounds");
    Menu();
  }
  public void CheckNetworkEncounter(Action<bool,string> require){
    Investigator p=Team[0];
    // Both members are dereferenced without null checks, so the session must already contain the
    // peer of Team[0] and the ghost.
    NetMember pm=Net.Members.Find(m=>m.id==p.PeerId),gm=Net.Members.Find(m=>m.id==Net.GhostId);
    HouseDoor front=House.Doors[0];front.SetState(false,false,true);Physics.SyncTransforms();
    // The client stands 1.3 m behind the closed front door, facing yaw 0, which is within range
    // for the request that follows.
    pm.position=front.Threshold-Vector3.forward*1.3f+Vector3.up*.08f;pm.yaw=pm.pitch=0;
    require(ExecuteNetworkDoor(pm,0,false)&&front.IsOpen,
      "Investigator opens front door through authoritative action");
    // The doors field is a bitmask in which bit 0 stands for door 0, and it must be set in both
    // the investigator's and the ghost's snapshot.
    require((CaptureNetworkSnapshot(pm).doors&1)!=0&&(CaptureNetworkSnapshot(gm).doors&1)!=0,
      "Both roles receive the same door state");
    require(!ExecuteNetworkDoor(pm,7,false),"Client cannot operate a different room's door remotely");
    pm.position=House.Spawn(0);require(!ExecuteNetworkDoor(pm,0,false),"Distant door requests are rejected");
    // The door is closed, any hunt is ended and the phase returns to investigation before the
    // investigator is put at wardrobe 0.
    front.SetState(false,false,true);Ghost.HuntLeft=0;Phase=Phase.Investigation;p.Position=House.HidingPlaces[0].Entry;
    // ToggleHiding must mirror the wardrobe index into the member record as well as the
    // investigator.
    pm.position=p.Position;require(ToggleHiding(p)&&pm.hiding==0,"Server controls wardrobe entry");
    NetSnapshot hiddenSnap=CaptureNetworkSnapshot(gm);NetMember hidden=Array.Find(hiddenSnap.members,m=>m.id==p.PeerId);
    // Seen from the ghost, a hidden member reads as position zero with hiding -2, while -1
    // elsewhere means not hiding.
    require(hidden.position==Vector3.zero&&hidden.hiding==-2,"Ghost snapshot conceals hidden position and wardrobe index");
    // The same member slot is looked up by its index in the ghost snapshot, so the comparison
    // checks the identical entry.
    require(CaptureNetworkSnapshot(pm).members[Array.FindIndex(hiddenSnap.members,m=>m.id==p.PeerId)].hiding==0,
      "Hidden player receives their own wardrobe state");
    Vector3 held=pm.position;
    AcceptNetworkPose(pm,new NetMessage{position=House.Spawn(0),flashlight=false});
    require(pm.position==held,"Hidden client cannot move outside wardrobe by sending poses");
    int deployed=Net.Devices.Count;DeployNetworkDevice(pm);
    require(Net.Devices.Count==deployed,"Hidden investigators cannot deploy equipment");
    // searchCooldown is zeroed so the search runs immediately against wardrobe 0.
    GhostPosition=House.HidingPlaces[0].Entry;searchCooldown=0;SearchHidingPlace();
    require(p.Hiding==-1&&pm.hiding==-1&&p.EscapeGrace>0,"Server search replicates exit and escape grace");
    HauntRoom=0;Investigation.RestoreSnapshot(420f);Found.Add(Evidence.SpiritVoice);Found.Add(Evidence.Writing);
    // Seals is a bitmask of three seals, so 7 (binary 111) means all three are prepared.
    Finale=new FinaleState{Seals=7,Chant=7};NetSnapshot finaleSnap=CaptureNetworkSnapshot(pm);
    require(finaleSnap.seals==7&&finaleSnap.chant==7&&finaleSnap.finaleRoom==0,
      "Team receives shared finale state and known ritual room");
    // Sabotaging at seal 2 for 2.1 s is expected to clear bit 2 (7 becomes 3) and reset the chant
    // to 0.
    Ghost.Energy=30;Ghost.AbilityCooldown=0;GhostPosition=SealPosition(2);TickSabotage(2.1f,true);
    require(CaptureNetworkSnapshot(pm).seals==3&&CaptureNetworkSnapshot(pm).chant==0,
      "Sabotage outcome is authoritative in investigator snapshot");
    Ghost.Profile=GhostProfile.All[0];Ghost.Age=61;Ghost.HuntLeft=0;Ghost.Power=55;
    Ghost.Energy=60;Ghost.AbilityCooldown=0;Possession=new PossessionState();
    p.Position=new Vector3(-4,.08f,-5);p.EscapeGrace=0;pm.position=p.Position;
    // The ghost stands 1.5 m along +z from the victim at yaw 180, so it faces the victim when
    // possession begins.
    gm.position=new Vector3(-4,.08f,-3.5f);gm.yaw=180;GhostPosition=gm.position;
    if(GhostRole)SetLocalNetworkPosition(gm.position);
    BeginPossession();
    require(Possession.Active&&CaptureNetworkSnapshot(pm).possessed==p.PeerId,"Possession and victim chamber state are authoritative");
    Vector3 trapped=pm.position;
    // The packet tries to move, turn and hold at once; none of these may reach a possessed member.
    AcceptNetworkPose(pm,new NetMessage{position=trapped+Vector3.right,yaw=90,held=true});
    require(pm.position==trapped&&!pm.holding,
      "Possessed player cannot move or perform rituals through input packets");
    // The packet carries the current RoundToken, so the rejection has to come from the possession
    // state rather than a stale round.
    require(!Net.HandleVoice(pm,new NetMessage{type="voice",epoch=Net.RoundToken,voice=VoiceChecks.Tone(),voiceSeq=300}),
      "Possessed victim cannot transmit from the stolen body");
    // The helper stands 1 m to the right of the victim and aims left, back toward the victim.
    Investigator helper=Team.Find(a=>a!=p);helper.Position=p.Position+Vector3.right;helper.HolyWater=3;helper.WaterCooldown=0;
    UseHolyWater(helper,Vector3.left);
    require(!Possession.Active&&CaptureNetworkSnapshot(pm).possessed==-1,
      "Holy water restores network control and clears victim chamber state");
    // The ghost sits just inside the front entrance, and a pose beyond it must be discarded,
    // leaving the position unchanged.
    gm.position=new Vector3(-5,.08f,-9.45f);gm.credit=5;
    Vector3 containedGhost=gm.position;
    AcceptNetworkPose(gm,new NetMessage{position=new Vector3(-5,.08f,-10.4f)});
    require(gm.position==containedGhost,"Ghost cannot submit a pose outside through the open front entrance");
  }
  public void CheckEncounter(Action<bool,string> require){
    FeaturedGhost=3;StartMatch(true);Ghost.Age=61;MatchTime=61;Phase=Phase.Investigation;HauntRoom=0;Ghost.Energy=50;
    // Eight wardrobes are expected; each must leave a clear capsule of radius 0.27, from 0.35 to
    // 1.4 m up, at both its entry and its interior, with triggers ignored.
    require(House.HidingPlaces.Count==8,"Wardrobes on both floors");
    foreach(HidingPlace h in House.HidingPlaces){
      require(!Physics.CheckCapsule(h.Entry+Vector3.up*.35f,h.Entry+Vector3.up*1.4f,.27f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore),"Wardrobe entry is accessible / "+h.Id);
      require(!Physics.CheckCapsule(h.Inside+Vector3.up*.35f,h.Inside+Vector3.up*1.4f,.27f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore),"Wardrobe interior fits player / "+h.Id);
    }
    // The navigator steps at speed 2.8 with 0.05 s steps, so 600 steps allow 30 simulated seconds
    // and 1600 steps allow 80. Doors tick and physics is synced before every step, so the route
    // meets doors at their current swing.
    HouseNavigator navigator=new HouseNavigator(null);Vector3 mover=House.Spawn(0);
    for(int i=0;i<600&&Vector3.Distance(mover,House.HidingPlaces[0].Entry)>.3f;i++){
      foreach(HouseDoor d in House.Doors)d.Tick(.05f);Physics.SyncTransforms();
      mover=navigator.Step(mover,House.HidingPlaces[0].Entry,2.8f,.05f,false);
    }
    require(Vector3.Distance(mover,House.HidingPlaces[0].Entry)<.5f,"AI routes around wardrobe collision to reach its entrance / "+mover+" / "+navigator.Diagnostic);
    mover=House.Spawn(0);
    for(int i=0;i<1600&&Vector3.Distance(mover,House.HidingPlaces[4].Entry)>.3f;i++){
      foreach(HouseDoor d in House.Doors)d.Tick(.05f);Physics.SyncTransforms();
      mover=navigator.Step(mover,House.HidingPlaces[4].Entry,2.8f,.05f,false);
    }
    require(Vector3.Distance(mover,House.HidingPlaces[4].Entry)<.5f,"AI traverses stairs to upstairs hiding place / "+mover);
    // Each leg starts where the previous one ended, so the tour chains wardrobe to wardrobe across
    // floors rather than restarting from spawn.
    foreach(HidingPlace hiding in House.HidingPlaces){
      for(int i=0;i<1600&&Vector3.Distance(mover,hiding.Entry)>.3f;i++){
        foreach(HouseDoor d in House.Doors)d.Tick(.05f);Physics.SyncTransforms();
        mover=navigator.Step(mover,hiding.Entry,2.8f,.05f,false);
      }
      require(Vector3.Distance(mover,hiding.Entry)<.5f,"AI reaches every room through real doors and both stair directions / "+hiding.Id+" / "+mover+" / "+navigator.Diagnostic);
    }
    Investigator investigator=Team[0];investigator.Position=House.HidingPlaces[0].Entry;
    // The other two investigators are moved far away, so the marked quarry is isolated for the
    // reward check.
    Team[1].Position=new Vector3(7,.05f,7);Team[2].Position=new Vector3(5,.05f,7);
    GhostPosition=investigator.Position+Vector3.right*1.4f;SetLocalNetworkPosition(GhostPosition);rig.transform.rotation=Quaternion.LookRotation(Vector3.left);
    MarkQuarry();
    // Marking is expected to cost 6 energy (50 to 44).
    require(Quarry==investigator.PeerId&&Ghost.Energy==44,"Banshee marks a visible quarry at a cost");
    // An isolated marked quarry is expected to lift the reward to +9 energy (44 to 53) and 1.65
    // power. The repeat call right after must be refused by the reward cooldown.
    require(RewardInteraction(5,2.5f,InteractionKind.Disturbance)&&Ghost.Energy==53&&
      Mathf.Abs(Ghost.Power-1.65f)<.001f,"Isolated marked quarry improves interaction reward");
    float rewarded=Ghost.Power;
    require(!RewardInteraction(5,2.5f,InteractionKind.Disturbance)&&Ghost.Power==rewarded,
      "Banshee bonus cannot bypass reward cooldown");
    Ghost.Power=90;Ghost.Energy=100;Ghost.AbilityCooldown=0;BeginHunt();
    // Straight after BeginHunt the warning blocks contact, and lowering HuntLeft to 17 is expected
    // to move past that warning.
    GhostPosition=investigator.Position;require(!CanCatch(investigator),"Warning protects touching investigator");
    Ghost.HuntLeft=17;require(CanCatch(investigator),"Quarry can be caught after warning");
    Team[1].Position=investigator.Position;require(!CanCatch(Team[1]),"Banshee cannot kill a different investigator");
    Team[1].Position=new Vector3(7,.05f,7);
    require(ToggleHiding(investigator)&&investigator.Hiding==0,"Investigator can enter wardrobe");
    GhostPosition=House.HidingPlaces[0].Entry;require(!CanCatch(investigator),"Hidden investigator cannot be contact-killed");
    require(SearchHidingPlace()&&investigator.Hiding<0&&investigator.EscapeGrace>1,"Ghost search ejects occupant with escape protection");
    require(!CanCatch(investigator),"Search cannot cause instant death");
    investigator.EscapeGrace=0;require(CanCatch(investigator),"Escape protection expires rather than granting immunity");
    Ghost.HuntLeft=0;Phase=Phase.Investigation;Finale=new FinaleState();Investigation.RestoreSnapshot(420);
    Found.Add(Evidence.SpiritVoice);Found.Add(Evidence.Writing);
    // Each seal is held for 3.1 s with rite 3, which must set bit i in Finale.Seals.
    for(int i=0;i<3;i++){investigator.Position=SealPosition(i);TickFinale(3.1f,investigator,true,3);require((Finale.Seals&(1<<i))!=0,"Correct rite prepares seal "+i);}
    require(Finale.Prepared,"Three seals enable finale");investigator.Position=AltarPosition;
    // Eight seconds of chant yields 8, one per second, which is not enough to finish; a nearby
    // fright then halves it to 4 and records 4 disruption.
    TickFinale(8,investigator,true,3);require(Finale.Chant==8&&Phase!=Phase.Finished,"Finale requires sustained chant");
    GhostPosition=investigator.Position;FrightenFinale();require(Finale.Chant==4&&Finale.Disrupted==4,"Nearby manifestation interrupts concentration");
    TickFinale(1,investigator,true,3);require(Finale.Chant<4,"Disrupted chant cannot progress");
    Ghost.Energy=50;Ghost.Integrity=100;Ghost.AbilityCooldown=0;
    GhostPosition=SealPosition(2);TickSabotage(2.1f,true);
    // Rending costs 12 energy and 8 integrity, clears seal bit 2 and zeroes the chant.
    require(!Finale.Prepared&&Finale.Seals==3&&Finale.Chant==0&&Ghost.Energy==38&&Ghost.Integrity==92,"Rending removes seal and chant at energy and integrity cost");
    TickSabotage(3,true);require(Finale.Seals==3,"Rend recovery prevents repeated deletion");
    Finale=new FinaleState();investigator.Position=SealPosition(0);Ghost.Power=0;Ghost.Energy=10;
    // The wrong rite (0) is expected to wipe the seals, record 10 disruption and grant the ghost
    // 20 power and 45 energy.
    TickFinale(3.1f,investigator,true,0);require(Finale.Seals==0&&Finale.Disrupted==10&&
      Ghost.Power==20&&Ghost.Energy==55,"Wrong rite collapses preparations and empowers ghost");
    Finale=new FinaleState();for(int i=0;i<3;i++){investigator.Position=SealPosition(i);TickFinale(3.1f,investigator,true,3);}
    // Eighteen seconds at the altar after three fresh seals must complete the banishment.
    investigator.Position=AltarPosition;TickFinale(18,investigator,true,3);require(Phase==Phase.Finished,"Completed three-seal chant banishes ghost");
    // Five seconds of sprinting is expected to drain the local sprint to 0, and two seconds of
    // rest restore at least 25.
    StartMatch(false);Ghost.Age=61;Team[0].Sprinting=true;TickEncounter(5);require(LocalExhausted&&LocalSprint==0,"Sprinting exhausts investigator");
    Team[0].Sprinting=false;TickEncounter(2);require(!LocalExhausted&&LocalSprint>=25,"Rest restores sprint after exhaustion");
    FeaturedGhost=0;StartMatch(true);Ghost.Age=61;MatchTime=61;Phase=Phase.Investigation;
    investigator=Team[0];investigator.Position=new Vector3(-4,.08f,-5);
    GhostPosition=new Vector3(-4,.08f,-3.5f);SetLocalNetworkPosition(GhostPosition);rig.transform.rotation=Quaternion.Euler(0,180,0);
    Ghost.Power=55;Ghost.Energy=60;BeginPossession();
    // Possession is expected to cost 35 power (55 to 20) and 30 energy (60 to 30).
    require(Possession.Active&&Possession.Victim==investigator.PeerId&&Ghost.Power==20&&Ghost.Energy==30,"Possession transfers control and consumes power and energy");
    BeginHunt();require(Ghost.HuntLeft==0,"Possession cannot turn into an unannounced contact hunt");
    require(!ToggleHiding(investigator),"Possessed body cannot hide to trap its owner");
    Investigator helper=Team[1];helper.Position=investigator.Position+Vector3.right;helper.HolyWater=3;
    // Aiming away from the victim spends one dose (3 to 2) but leaves the possession active.
    UseHolyWater(helper,Vector3.right);require(Possession.Active&&helper.HolyWater==2,"Missed holy water costs a dose and does not remotely expel");
    helper.WaterCooldown=0;UseHolyWater(helper,Vector3.left);
    // A correctly aimed dose halves the ghost's energy here (30 to 15), gives the victim 2 s of
    // escape grace and starts the full possession recovery.
    require(!Possession.Active&&Ghost.Energy==15&&investigator.EscapeGrace==2,"Aimed nearby holy water expels possession and protects released player");
    require(Vector3.Distance(GhostPosition,new Vector3(-4,.08f,-3.5f))<.01f&&Possession.Cooldown==PossessionState.Recovery,"Ghost returns to original position and possession recovers");
    Possession.Cooldown=0;Ghost.AbilityCooldown=0;Ghost.Power=55;Ghost.Energy=60;
    GhostPosition=new Vector3(-4,.08f,-3.5f);SetLocalNetworkPosition(GhostPosition);investigator.EscapeGrace=0;BeginPossession();
    // Twenty-six seconds of possession is expected to outlast its timer, and the body must come
    // back alive.
    TickPossession(26);require(!Possession.Active&&investigator.Alive,"Hourglass expiry returns the body alive");Menu();
  }
  public void SupplyToolForDevelopment(int peer,Tool tool){
    // Nothing happens if the peer already owns the tool or no unheld item of that tool exists.
    if(OwnsTool(peer,tool))return;
    WorldEquipment item=Equipment.Find(i=>i.holder<0&&i.tool==(int)tool);
    // The item is handed over undeployed, and the views and devices are then refreshed to match
    // the new holder.
    if(item==null)return;item.holder=peer;item.deployed=false;
    SyncEquipmentViews();RefreshEquipmentDevices();
    NetMember member=Net.Members.Find(m=>m.id==peer);
    // The inventory mask is updated only when the member exists, but the peer's equipmentActionAt
    // entry is removed in either case.
    if(member!=null)member.inventory=EquipmentMask(peer);equipmentActionAt.Remove(peer);
  }
  public void SetItemForDevelopment(WorldEquipment item,Vector3 position){
    // The item data is set first, laid flat with a 90 degree tilt around x. The view's body is
    // then placed, turned and stopped to match, and the physics scene is synced so queries see the
    // item there at once.
    item.position=position;item.rotation=Quaternion.Euler(90,0,0);SyncEquipmentViews();
    equipmentViews[item.id].Body.position=position;equipmentViews[item.id].Body.rotation=item.rotation;
    equipmentViews[item.id].Body.linearVelocity=Vector3.zero;Physics.SyncTransforms();
  }
}}
