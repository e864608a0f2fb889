/*
 * Runs the per-frame rules for people and the entity in the haunted house, and reports what each
 * player should perceive. The local investigator's keys drive tool readings that confirm evidence,
 * and a scripted entity walks the house, acts on a timer and can start a hunt. AI teammates
 * patrol, hide during hunts and make their way toward the finale. Breath, light interference and
 * whispers are derived from the ghost's position relative to each listener, and the Check methods
 * assert these rules against live match state.
 */
using System;
using UnityEngine;
namespace Hauntfall {
 public sealed partial class HauntGame : MonoBehaviour {
  /// <summary>
  /// Each early return goes in a fixed order: possession, death as an echo, and then tool handling.
  /// On every path after tool selection, TickFinale is still called, so finale timers keep running
  /// whatever the player is doing.
  /// </summary>
  void InvestigatorInput(float dt){
   if(LocalPossessed){Reading="YOUR BODY IS NOT YOUR OWN";return;}
   if(PlayerDead){Hint="ECHO / E disturb an object to feed the entity. Tab opens the journal.";
    // nextEcho is set to 10 after a feed, which blocks another echo until it drops below 7. The
    // knock is played locally only outside a network match.
    if(Input.GetKeyDown(KeyCode.E) && nextEcho<7){Ghost.Reward(8,1,InteractionKind.Echo);nextEcho=10;if(!Net.InMatch)HouseSoundscape.OneShot(knock,PlayerPosition+Vector3.up,.3f,14,1);Log("Your echo fed the entity. Press Enter to end the contract.");}
    if(Input.GetKeyDown(KeyCode.Return)) Finish(true,"You returned as an echo. The entity holds the house.");return;}
   // KeyCode.Alpha1 plus 0–5 is cast straight to Tool values 0–5. scanTime is cleared so that time
   // spent scanning with one tool can't confirm evidence for another.
   for(int number=0; number<6; number++) if(Input.GetKeyDown(KeyCode.Alpha1+number)){Tool=(Tool)number;scanTime=0;}
   SoloEquipmentInput();
   if(Input.GetKeyDown(KeyCode.F)) flashlight.enabled=!flashlight.enabled;
   // The short-circuit tries a house object, an equipment pickup, a door and a hiding spot, in
   // that order. Only when every one returns false does E splash holy water or deploy the selected
   // device.
   if(Input.GetKeyDown(KeyCode.E) && !TryLocalHouseUse() && !TryEquipmentPickup() && !TryLocalDoor() && !ToggleLocalHiding()){ if(Tool==Tool.HolyWater && LocalHasTool) UseHolyWater(LocalActor,rig.transform.forward); else Deploy();}
   if(!CanReadEquipment(LocalActor.PeerId,Tool,PlayerPosition)){Reading="Not carrying this tool / E take · Q drop";TickFinale(dt,null,false,0);return;}
   if(Tool==Tool.HolyWater){Reading="Holy water / "+LocalWater+" doses · E splash";TickFinale(dt,null,false,0);return;}
   if(LocalHiding>=0){TickFinale(dt,null,false,0);Reading=flashlight.enabled?"HIDDEN / LIGHT IS LEAKING — F to switch off":"HIDDEN / Keep quiet. E to leave.";Hint="The ghost can search this wardrobe. Stay dark and listen.";return;}
   bool cold=House.Inside(PlayerPosition) && House.RoomAt(PlayerPosition)==HauntRoom;
   float distance=Vector3.Distance(Flat(PlayerPosition),Flat(GhostPosition));
   bool active=!Ghost.Safe && (SignalTime>0 || Ghost.Visible);
   // EMF, thermometer and spirit box map to their own evidence, and every other tool falls through
   // to Writing. This means the journal and the ritual kit both test for writing.
   Evidence shown=Tool==Tool.EMFMeter?Evidence.EMF:Tool==Tool.Thermometer?Evidence.Freezing:Tool==Tool.SpiritBox?Evidence.SpiritVoice:Evidence.Writing;
   bool hasEvidence=Ghost.Profile.Has(shown);
   // A device counts as placed only if one of this tool's type is deployed within 3 units of the
   // player's flattened position.
   bool placed=Devices.TryGetValue(Tool,out Vector3 place) && Vector3.Distance(Flat(PlayerPosition),place)<3;
   // Each kind of evidence needs the player inside the house, the safe period over and the profile
   // to hold it. Writing needs a deployed device in the haunt room while the ghost is active.
   // Freezing only needs the player in the haunt room. EMF and spirit voice need the ghost within
   // 5 units while active, and the spirit box must also be deployed nearby, whereas the EMF meter
   // may simply be held.
   bool genuine=House.Inside(PlayerPosition) && !Ghost.Safe && hasEvidence && (shown==Evidence.Writing ? placed && House.RoomAt(place)==HauntRoom && active : shown==Evidence.Freezing ? cold : (placed||Tool==Tool.EMFMeter)&&distance<5 && active);
   // When the reading isn't genuine, it shows fixed decoy values. The EMF meter still shows level
   // 2 within 5 units, and the thermometer shows 8.2 °C in the haunt room.
   Reading=Tool==Tool.EMFMeter?(genuine?"EMF 5 / ANOMALOUS":distance<5?"EMF 2 / fluctuation":"EMF 1 / baseline"):Tool==Tool.Thermometer?(genuine?"-6.4":cold?"8.2":"17.6")+" °C":Tool==Tool.SpiritBox?(genuine?"... LET ME IN ...":"Sweeping 87.5–108 MHz"):Tool==Tool.Journal?(genuine?"IT KNOWS YOUR NAME":"No writing detected"):"Hold R to perform selected rite";
   // The time builds up only while the reading stays genuine, so more than 2 unbroken seconds are
   // needed. Found.Add returns true only the first time, so each piece of evidence is logged and
   // hummed once.
   if(Tool!=Tool.RitualKit && genuine){scanTime+=dt;if(scanTime>2 && Found.Add(shown)){Log("Evidence confirmed: "+shown+". Recorded in journal.");if(!Net.InMatch)audioSource.PlayOneShot(hum,.23f);}} else scanTime=0;
   Hint=Tool==Tool.Journal||Tool==Tool.SpiritBox||Tool==Tool.EMFMeter?"E deploy / relocate device · Remain nearby to read evidence":Tool==Tool.RitualKit?(Investigation.Ready?"Hold R in the haunt room for 18 seconds. Two evidence types required.":"Ward "+Mathf.FloorToInt(Investigation.Progress*100)+"%: confirm two clues, monitor the haunt, and remain inside."):"Negative temperatures confirm freezing evidence. Search each room.";
   // Team[0] is offered as the local finale candidate, and the rite advances only while the ritual
   // kit is selected and R is held.
   TickFinale(dt,Team[0],Tool==Tool.RitualKit&&Input.GetKey(KeyCode.R),SelectedRite);
  }
  /// <summary>
  /// Checks run in priority order, and each one ends the frame once it applies: an active
  /// possession, a new possession when the player is seen within 4 units, a hunt, sabotaging a
  /// seal, marking a quarry, and then wandering with periodic actions.
  /// </summary>
  void UpdateGhostAI(float dt){
   if(Possession.Active) return;
   if(Possession.CanBegin(Ghost) && Sees(Team[0],4)){BeginPossession();if(Possession.Active)return;}
   // While hunting, the ghost chases its last known point if it still remembers one, and otherwise
   // returns to the haunt room. If a hiding place within 2 units has its entry within 1.8 of that
   // point, the ghost searches it instead of moving on. Once the player is dead, it drifts home at
   // speed 2.
   if(Ghost.HuntLeft>0){if(!PlayerDead){Vector3 goalHunt=Chase.Memory>0?Chase.LastKnown:House.Rooms[HauntRoom].Center;NavigateGhost(goalHunt,GhostMoveSpeed,dt);HidingPlace place=NearestHiding(GhostPosition,2);if(place!=null && Chase.Memory>0 && Vector3.Distance(place.Entry,Chase.LastKnown)<1.8f){SearchHidingPlace();return;}}else NavigateGhost(House.Rooms[HauntRoom].Center,2,dt);return;}
   // The ghost turns to sabotage only when there is a seal, recovery has expired and it holds at
   // least 12 energy. TickSabotage counts progress only while the ghost is within 1.7 units of the
   // last seal.
   if(Finale.Seals!=0 && Finale.Recovery<=0 && Ghost.Energy>=12)
   {Vector3 goalSeal=SealPosition(LastSeal);NavigateGhost(goalSeal,2.2f,dt);TickSabotage(dt,Vector3.Distance(GhostPosition,goalSeal)<1.7f);return;}
   if(Ghost.Profile.Kind==GhostKind.Banshee && Quarry<0 && !Ghost.Safe) MarkQuarry();
   // The destination is picked again every 7 seconds. It is an offset in the haunt room when
   // stamina is below 40 or on a 55% roll, and otherwise a point next to the player.
   aiDestinationTime-=dt;if(aiDestinationTime<=0){aiDestination=Ghost.Stamina<40||UnityEngine.Random.value<.55f?House.Rooms[HauntRoom].Center+new Vector3(1,0,-1):PlayerPosition+new Vector3(2,0,1);aiDestinationTime=7;}
   NavigateGhost(aiDestination,2.2f,dt);
   aiAction-=dt;
   // The action timer is rearmed for 12–20 seconds before the safe-period return, so no action can
   // happen during the safe period either.
   if(aiAction<=0){aiAction=UnityEngine.Random.Range(12,20);
    // A deployed compulsion device wins first and teleports the ghost onto it. Within 6 flat
    // units, the ghost tries a scare, then a whisper, then a slam, and the first one that succeeds
    // stops the chain. If all of them fail, it manifests on a 45% roll or disturbs something.
    // Beyond 6 units, no action is taken.
    if(Ghost.Safe)return; if(HasCompulsionDevice() && Ghost.CompulsionLeft<80){GhostPosition=Devices[CompulsionTool];InteractDevice();}
    else if(Vector3.Distance(Flat(GhostPosition),Flat(PlayerPosition))<6 && !(Ghost.Power>=18&&ScareCooldown<=0&&UnityEngine.Random.value<.30f&&CastScare(UnityEngine.Random.Range(0,6))) && !(Vector3.Distance(GhostPosition,PlayerPosition)<3&&Sees(Team[0],3.5f)&&UnityEngine.Random.value<.2f&&Whisper()) && !(UnityEngine.Random.value<.35f&&TryAISlam())){if(Ghost.CanManifest&&UnityEngine.Random.value<.45f)Manifest();else Disturb();}
    // The hunt can begin only on an action tick, after the chosen action.
    if(Ghost.HuntUnlocked&&Ghost.Energy>=GhostState.HuntThreshold&&Ghost.HuntCooldown<=0)BeginHunt();}
  }
  /// <summary>
  /// The navigator is created lazily and shared with NavigateGhost. Investigators always pass
  /// false, so they can never phase through doors.
  /// </summary>
  Vector3 Navigate(Vector3 from,Vector3 target,float speed,float dt){if(navigator==null)navigator=new HouseNavigator(House);return navigator.Step(from,target,speed,dt,false);}
  /// <summary>
  /// The target is flattened and clamped into the house, and the stepped result is clamped again,
  /// so the ghost can't leave the house bounds.
  /// </summary>
  void NavigateGhost(Vector3 target,float speed,float dt){GhostPosition=House.ClampPosition((navigator??=new HouseNavigator(House)).Step(GhostPosition,House.ClampPosition(Flat(target),true),speed,dt,CanPhaseDoors),true);}
  void UpdateInvestigators(float dt){
   // Two confirmed pieces of evidence are enough for the AI team to head for the haunt room and
   // the finale.
   bool readyToLeave=Found.Count>=2;
   foreach(Investigator agent in Team)
    if(!Possession.Active||agent.PeerId!=Possession.Victim){
    // Dead agents skip all movement and feed the ghost 5 energy every 12 seconds as echoes.
    if(!agent.Alive){agent.EchoCooldown-=dt;if(agent.EchoCooldown<=0){Ghost.Reward(5,1,InteractionKind.Echo);agent.EchoCooldown=12;}continue;}
    if(agent.Hiding>=0&&Phase!=Phase.Hunt)ExitHiding(agent,false);
     agent.Sprinting=Phase==Phase.Hunt&&agent.Hiding<0;
    // The patrol room advances every 16 seconds, offset by each agent's team index. For example,
    // at MatchTime 40 the agent at index 1 in a five-room house gets floor(2.5)+1 = 3 % 5, which
    // is room 3.
    Vector3 target=House.Rooms[(Mathf.FloorToInt(MatchTime/16)+Team.IndexOf(agent))%House.Rooms.Length].Center;
    if(Phase==Phase.Hunt)
    {
     if(agent.Hiding>=0)continue;
     HidingPlace concealment=NearestHiding(agent.Position,30);
     // With no hiding place within 30 units, the agent flees 4 units directly away from the ghost,
     // clamped to the ±8.5 square. Otherwise it walks to the hiding place's entry and hides once
     // it is within 0.65 units.
     if(concealment==null){Vector3 away=Horizontal(agent.Position-GhostPosition).normalized;target=Flat(agent.Position)+away*4;target.x=Mathf.Clamp(target.x,-8.5f,8.5f);target.z=Mathf.Clamp(target.z,-8.5f,8.5f);}else{target=concealment.Entry;if(Vector3.Distance(agent.Position,target)<.65f){ToggleHiding(agent);continue;}}
    }
    else if(readyToLeave)target=House.Rooms[HauntRoom].Center;
    // An assigned objective outranks the finale target, and neither one applies during a hunt.
    if(Phase!=Phase.Hunt&&AIObjectiveAssignment(agent,out Vector3 aiTask))target=aiTask;
    else if(Phase!=Phase.Hunt&&readyToLeave&&Investigation.Ready)target=FinaleTarget;
    agent.Position=Navigate(agent.Position,target,Phase==Phase.Hunt?2.7f:1.8f,dt);agent.Body.transform.position=agent.Position;
    InvestigatorAnimator animator=agent.Body.GetComponent<InvestigatorAnimator>();
    if(animator!=null)
    {
     animator.Crouching=agent.Crouching;
     animator.HasTool=EquipmentMask(agent.PeerId)!=0;
     // The animator shows the EMF meter if the agent owns one, and the spirit box in every other
     // case.
     animator.Tool=OwnsTool(agent.PeerId,Tool.EMFMeter)?Tool.EMFMeter:Tool.SpiritBox;
    }
    // The first agent to stand in the haunt room while no compulsion device exists places one
    // there.
    if(House.Inside(agent.Position)&&House.RoomAt(agent.Position)==HauntRoom&&!Devices.ContainsKey(CompulsionTool)){PlaceAICompulsion(agent);Log("Investigators deployed your compulsion device in the haunt room.");}
    }
   // The exposure time is never reset here. Once 90 seconds build up in total, with a signal
   // running and a living agent in the haunt room, every piece of the profile's evidence is marked
   // found.
   if(SignalTime>0 && !Ghost.Safe && Team.Exists(agent=>agent.Alive && House.Inside(agent.Position) && House.RoomAt(agent.Position)==HauntRoom))
   {compulsionExposure+=dt;if(compulsionExposure>=90)foreach(Evidence proven in Ghost.Profile.Evidence)Found.Add(proven);}
   // The first living, unhidden agent within 1.4 units of the finale target drives the rite, and
   // the ghost's kind is passed as the rite number.
   Investigator finishing=Team.Find(agent=>agent.Alive&&agent.Hiding<0&&Vector3.Distance(agent.Position,FinaleTarget)<1.4f);
   TickFinale(dt,finishing,readyToLeave&&Investigation.Ready&&finishing!=null,(int)Ghost.Profile.Kind);
  }
  /// <summary>
  /// Equipment is dropped at the body's position before the agent is marked dead. The echo timer
  /// starts at 8 instead of 12, so the first echo reward comes sooner.
  /// </summary>
  void Kill(Investigator agent){DropAllEquipment(agent.PeerId,agent.Position);agent.Alive=false;agent.Hiding=-1;EndQuarryHunt(agent.PeerId);Ghost.Reward(20,3,InteractionKind.Kill);agent.EchoCooldown=8;if(agent.Body!=null)CharacterModels.Echo(agent.Body,ghostMaterial);
     Log(agent.Name+" was taken. Their echo now feeds the entity.");if(!Net.InMatch )audioSource.PlayOneShot(shriek,.5f); if(!GhostRole){flashlight.enabled=false;toolBody.SetActive(false);Log("You are an echo. E feeds the ghost; Enter ends this contract.");}}
  /// <summary>
  /// Calling this again once the phase is Finished does nothing. A running possession is ended
  /// before the phase changes.
  /// </summary>
  public void Finish(bool ghostWins,string reason){ if(this.Phase==Phase.Finished)return;if(Possession.Victim>=0)EndPossession(false);ScarePresentation.Clear();this.Phase=Phase.Finished;Result=(ghostWins?"THE HOUSE CLAIMS YOU":"THE ENTITY IS BANISHED")+"\n"+reason;SetCursor();}
  /// <summary>
  /// In a network match, the only action is to leave the session. Offline, it resets the view, the
  /// crouch, the bodies, the lights and the cursor. The motor is switched off while the rig is
  /// moved and switched back on afterward.
  /// </summary>
  public void Menu(){if(Net!=null&&Net.InMatch){Net.Leave("Left the session.");return;}Playing=false;Paused=false;Notebook=false;SetCrouched(false,true);view.transform.localPosition=Vector3.up*1.6f;ScarePresentation.Clear();foreach(Investigator agent in Team)if(agent.Body!=null)agent.Body.SetActive(false);motor.enabled=false;rig.transform.position=new Vector3(-2,.1f,-8);rig.transform.rotation=Quaternion.identity;motor.enabled=true;view.transform.localRotation=Quaternion.identity;toolBody.SetActive(false);flashlight.enabled=true;flashlight.intensity=3;portraitLight.enabled=true;House.TickLights(false,0);SetCursor();}
  void OnDestroy(){Cursor.lockState=CursorLockMode.None;Cursor.visible=true;}
  public Camera ViewCamera=> view; public Light LocalFlashlight=> flashlight;
  /// <summary>
  /// Breath is never reported when there is no ghost, during the safe period, for a dead listener,
  /// for the networked ghost player (offline the comparison uses -999) or during possession.
  /// Otherwise it needs the listener and the ghost inside the same room.
  /// </summary>
  public bool BreathAt(Vector3 position,bool alive,int peer) => !(Ghost==null||Ghost.Safe||!alive||peer==(Net.InMatch?Net.GhostId:-999)||Possession.Active)&&House.Inside(position)&&House.Inside(GhostPosition)&&House.RoomAt(position)==House.RoomAt(GhostPosition);
  public float InterferenceAt(Vector3 position, bool alive, int peer)
  {
   // Beyond the conditions for breath, interference also needs an active manifestation or hunt.
   if(Ghost==null || Ghost.Safe || !alive || peer==(Net.InMatch?Net.GhostId:-999) || Possession.Active
      || !House.Inside(position) || (Ghost.ManifestLeft<=0 && Ghost.HuntLeft<=0)) return 0;
   // A vertical gap of more than 1.5 units keeps the effect on one floor.
   if(Mathf.Abs(position.y-GhostPosition.y)>1.5f) return 0;
   // The value falls off linearly to zero at 11 units and is then squared. For example, at 1.5
   // units it is 1 − 0.136 = 0.864, which squares to about 0.746.
   float proximity=Mathf.Clamp01(1-Vector3.Distance(position,GhostPosition)/11);
   return proximity*proximity;
  }
  public float[] PresenceLightLevels()
  {
   float[] strengths=new float[House.Lights.Count];
   for(int light=0;light<strengths.Length;light++)
   {
    Vector3 source=House.Lights[light].transform.position;
    // Each light's height is snapped to 4.08 if it sits at or above 4, and to 0.08 otherwise, so
    // that the floor check compares the light's floor level with the ghost's instead of the
    // fixture's height.
    source.y=House.Lights[light].transform.position.y>=4f ? 4.08f : 0.08f;
    strengths[light]=InterferenceAt(source,true,-9999);
   }
   return strengths;
  }
  public bool Whisper()
  {
   // The whisper fails before any energy is spent, so a rejected whisper costs nothing.
   if(Possession.Active || Ghost.Safe){Log("Whispers unlock after the 60 second safe period. Release possession first.");return false;}
   Investigator target=null;
   float best=3.5f;
   // The closest investigator the ghost can see who is alive, unhidden, inside and within 3.5
   // units is chosen.
   foreach(Investigator investigator in Team)
    if(investigator.Alive && investigator.Hiding<0 && House.Inside(investigator.Position) && Sees(investigator,3.5f) && Vector3.Distance(GhostPosition,investigator.Position)<best)
    {target=investigator;best=Vector3.Distance(GhostPosition,investigator.Position);}
   if(target==null){Log("Face an exposed investigator within 3.5m to whisper in their ear.");return false;}
   // The log names three possible reasons for a refused whisper; the message is the same whichever
   // one applied.
   if(!Ghost.Spend(3)){Log("A whisper needs 3 energy, a recovered ability cooldown, and no active hunt.");return false;}
   // In a match, the member's replicated yaw replaces this estimate when the member is found.
   Vector3 listenerRight=target==LocalActor?rig.transform.right:Quaternion.Euler(0,target.Yaw,0)*Vector3.right;
   if(Net.InMatch){NetMember member=Net.Members.Find(n=>n.id==target.PeerId);if(member!=null)listenerRight=Quaternion.Euler(0,member.yaw,0)*Vector3.right;}
   // A negative dot product with the listener's right vector puts the ghost on the left, giving
   // ear −1.
   int ear=Vector3.Dot(listenerRight,GhostPosition-target.Position)<0 ? -1 : 1;
   // Networked whispers go only to the target peer. Offline, the sound plays only when the local
   // player is an investigator and is the target.
   if(Net.InMatch) Net.EmitPrivate(target.PeerId,"whisper",ear);
   else if(!GhostRole && target==LocalActor) HauntingPresence.PlayWhisper(ear);
   // The reward exceeds the cost of 3, so a successful whisper gains energy overall. For example,
   // 30 − 3 + 4 = 31.
   RewardInteraction(4,1.5f,InteractionKind.Disturbance);
   Log("A whisper brushed "+target.Name+"'s "+(ear<0?"left":"right")+" ear.");
   return true;
  }
  public void HearVoice(NetMember speaker,Vector3 point)
  {
   // Voices draw the ghost only during a hunt after the safe period, and only from living speakers
   // who aren't the ghost.
   if(Ghost.Safe || Ghost.HuntLeft<=0 || speaker.id==Net.GhostId || !speaker.alive) return;
   // The noise point is moved down by the speaker's voice height, held for 1.5 seconds and passed
   // on to the chase memory.
   NoisePoint=point-Vector3.up*VoiceRules.Height(speaker);NoiseLeft=1.5f;Chase.Hear(NoisePoint);
  }
  public void MoveForDevelopment(Vector3 delta)=>motor.Move(delta);
  public void FaceForDevelopment(float yaw){rig.transform.rotation=Quaternion.Euler(0,yaw,0);pitch=0;view.transform.localRotation=Quaternion.identity;}
  public void CheckStanceForDevelopment()=>TickEncounter(.1f);
  public void PreviewFlashlight(bool on)=>flashlight.enabled=on;
  public void PreviewPossession()
  {
   // Age and MatchTime of 61 place the match just past the safe period. The ghost is set 1.5 units
   // from the first investigator before the possession begins.
   FeaturedGhost=0;StartMatch(false);Ghost.Age=61;MatchTime=61;Phase=Phase.Investigation;
   Investigator target=Team[0];target.Position=new Vector3(-4,.08f,-5);SetLocalNetworkPosition(target.Position);
   GhostPosition=new Vector3(-4,.08f,-3.5f);Ghost.Power=55;Ghost.Energy=60;
   BeginPossession();
  }
  /// <summary>
  /// Each require call pairs a condition with the rule it proves. The checks change the live match
  /// in sequence, so their order matters, and Menu resets everything at the end.
  /// </summary>
  public void CheckPresence(Action<bool,string> require)
  {
   StartMatch(true);Paused=true;
   GhostPosition=new Vector3(-5,.08f,-4);SetLocalNetworkPosition(GhostPosition);FaceForDevelopment(0);
   Investigator local=Team[0];local.Position=new Vector3(-5,.08f,-2.5f);Team[1].Position=House.Spawn(1);Team[2].Position=House.Spawn(2);
   require(!BreathAt(local.Position,true,local.PeerId),"Full safe period suppresses presence tells");
   // The energy must still be at its starting value of 16, which proves the whisper was rejected
   // before it was paid for.
   require(!Whisper() && Ghost.Energy==16,"Safe whisper is rejected before payment");
   Ghost.Age=61;Ghost.Energy=30;
   require(BreathAt(local.Position,true,local.PeerId),"Every ghost produces breath in its occupied room");
   require(!Ghost.Profile.Has(Evidence.Freezing),"Featured Banshee has no freezing evidence");
   require(!BreathAt(House.Spawn(0),true,local.PeerId),"No presence breath at the outdoor camp");
   require(!BreathAt(local.Position+Vector3.up*4,true,local.PeerId),"Breath does not cross floors");
   require(!BreathAt(new Vector3(-5,.08f,3),true,local.PeerId),"Breath stops at room boundaries");
   require(!BreathAt(local.Position,false,local.PeerId),"Dead investigators do not breathe");
   require(InterferenceAt(local.Position,true,local.PeerId)==0,"Invisible resting ghost cannot flicker lights");
   Ghost.ManifestLeft=4;
   // The distance is 1.5 units, which gives about 0.746 through the squared fall-off in
   // InterferenceAt.
   require(InterferenceAt(local.Position,true,local.PeerId)>.7f,"Close manifestation produces strong interference");
   require(InterferenceAt(local.Position,true,local.PeerId)>InterferenceAt(new Vector3(-5,.08f,3),true,local.PeerId),"Disturbance increases continuously with proximity");
   require(InterferenceAt(local.Position+Vector3.up*4,true,local.PeerId)==0 && InterferenceAt(House.Spawn(0),true,local.PeerId)==0,"Electrical effects respect floors and outdoor safety");
   require(PresenceLightLevels().Length==House.Lights.Count,"Every practical light has a replicated disturbance strength");
   // Flicker is sampled over 100 time steps to check that it stays within 0–1 and that a closer
   // ghost never flickers less than a distant one.
   for(int frame=0;frame<100;frame++)
   {
    float nearby=HauntingPresence.Flicker(.2f,frame*.13f,7);
    float far=HauntingPresence.Flicker(.9f,frame*.13f,7);
    require(nearby>=far && far>=0 && nearby<=1,"Proximity deepens bounded flicker");
   }
   local.Hiding=0;require(!Whisper() && Ghost.Energy==30,"Whispers cannot discover hiding investigators");
   local.Hiding=-1;local.Alive=false;require(!Whisper(),"Whispers cannot target an echo");local.Alive=true;
   // Energy goes from 30 to 31 because 3 is spent and 4 is rewarded. The shared ability cooldown
   // is left at 10.
   require(Whisper() && Ghost.Energy==31 && Ghost.AbilityCooldown==10,"Valid whisper costs energy and rewards a witnessed interaction");
   float energy=Ghost.Energy;require(!Whisper() && Ghost.Energy==energy,"Shared cooldown rejects whisper spam");
   // With the cooldown cleared, the hunt alone is what rejects this whisper.
   Ghost.AbilityCooldown=0;Ghost.HuntLeft=10;require(!Whisper() && Ghost.Energy==energy,"Whisper cannot interrupt hunt pacing");
   Ghost.HuntLeft=0;Possession.Victim=local.PeerId;Possession.Left=5;
   require(!BreathAt(local.Position,true,local.PeerId) && InterferenceAt(local.Position,true,local.PeerId)==0 && !Whisper(),"Possession does not emit separate ghost presence");
   Possession.Victim=-1;Possession.Left=0;
   // Each recorded voice clip must be mono and between 1 and 5 seconds long, with a sample peak
   // between 0.1 and 0.7.
   foreach(string voice in new[]{"Whisper","Manifest"})
   {
    AudioClip clip=HouseSoundscape.Clip(voice);
    require(clip!=null && clip.channels==1 && clip.length>1 && clip.length<5,"Recorded ghost voice is shipped in bounded mono clips / "+voice);
    float[] pcm=new float[clip.samples];require(clip.GetData(pcm,0),"Vocal PCM is readable");
    float peak=0;foreach(float sample in pcm)peak=Mathf.Max(peak,Mathf.Abs(sample));
    require(peak>.1f && peak<.7f,"Vocal peak leaves headroom / "+voice);
   }
   HauntingPresence presence=HauntingPresence.Instance;int played=presence.WhispersPlayed;
   // The whisper source must be fully 2D and panned hard to one side for each ear. The play
   // counter rises by exactly 2.
   HauntingPresence.PlayWhisper(-1);require(presence.WhisperSource.panStereo<-.9f && presence.WhisperSource.spatialBlend==0,"Private whisper is routed to left ear");
   HauntingPresence.PlayWhisper(1);require(presence.WhisperSource.panStereo>.9f && presence.WhispersPlayed==played+2,"Private whisper can route to right ear");
   presence.WhisperSource.Stop();
   // Every Tool value gets a model with more than 8 renderers and no enabled collider.
   foreach(Tool tool in Enum.GetValues(typeof(Tool)))
   {
    GameObject model=EquipmentModel.Create(tool);
    require(model.GetComponentsInChildren<Renderer>().Length>8,"Instrument has distinct housing and functional details / "+tool);
    require(model.GetComponentsInChildren<Collider>().Length==0 || Array.TrueForAll(model.GetComponentsInChildren<Collider>(),c=>!c.enabled),"Instrument has no navigation collision / "+tool);
    UnityEngine.Object.Destroy(model);
   }
   GameObject rackProbe=new GameObject("All held tools under test");
   // The probe includes inactive slots, so every tool's renderers have shadows turned off.
   rackProbe.AddComponent<EquipmentRack>().Initialize(true);
   foreach(Renderer rackRenderer in rackProbe.GetComponentsInChildren<Renderer>(true))
    require(rackRenderer.shadowCastingMode==UnityEngine.Rendering.ShadowCastingMode.Off,"Every tool including inactive slots is excluded from flashlight shadow casting");
   UnityEngine.Object.Destroy(rackProbe);
   Menu();
  }
  /// <summary>
  /// The ghost's and the viewer's state is saved first and restored at the end, so the check leaves
  /// the running session as it found it.
  /// </summary>
  public void CheckNetworkPresence(Action<bool,string> require)
  {
   Vector3 oldGhost=GhostPosition;float oldAge=Ghost.Age,oldManifest=Ghost.ManifestLeft,oldHunt=Ghost.HuntLeft;
   Ghost.Age=61;Ghost.ManifestLeft=0;Ghost.HuntLeft=0;NetMember viewer=Net.Members.Find(m=>m.id!=Net.GhostId);
   Vector3 oldViewer=viewer.position;int oldHiding=viewer.hiding;
   GhostPosition=new Vector3(-5,.08f,-4);viewer.position=new Vector3(-5,.08f,-2.5f);
   NetSnapshot snapshot=CaptureNetworkSnapshot(viewer);
   NetMember received=Array.Find(snapshot.members,n=>n.id==viewer.id);
   // An investigator's snapshot carries the breath flag, but zeroes the ghost position and sets
   // the profile and haunt room to −1.
   require(received.breath && snapshot.ghost==Vector3.zero && snapshot.profile==-1 && snapshot.haunt==-1,"Host transmits breath without invisible ghost secrets");
   Ghost.ManifestLeft=4;snapshot=CaptureNetworkSnapshot(viewer);
   require(Array.Find(snapshot.members,n=>n.id==viewer.id).interference>.7f,"Host supplies distance-driven interference to investigators");
   // This snapshot is taken for the ghost's peer, so the investigator who is hiding must appear
   // with no breath, no interference and a zero position.
   viewer.hiding=0;snapshot=CaptureNetworkSnapshot(Net.Members.Find(n=>n.id==Net.GhostId));
   received=Array.Find(snapshot.members,n=>n.id==viewer.id);
   require(!received.breath && received.interference==0 && received.position==Vector3.zero,"Hiding investigators never emit a ghost-visible presence marker");
   viewer.hiding=oldHiding;viewer.position=oldViewer;GhostPosition=oldGhost;Ghost.Age=oldAge;Ghost.ManifestLeft=oldManifest;Ghost.HuntLeft=oldHunt;
  }
  public void CheckNetworkTension(Action<bool,string> need)
  {
   NetMember ghost=Net.Members.Find(m=>m.id==Net.GhostId);
   NetMember viewer=Net.Members.Find(m=>m.id!=Net.GhostId);
   float oldHunt=Ghost.HuntLeft,oldScare=ScareCooldown;
   Ghost.HuntLeft=13.7f;ScareCooldown=18;
   NetSnapshot view=CaptureNetworkSnapshot(viewer);
   NetSnapshot secret=CaptureNetworkSnapshot(ghost);
   // An investigator sees the hunt only as the flag 1, while the ghost's snapshot keeps the exact
   // 13.7 seconds and the scare recovery data.
   need(view.hunt==1 && !view.huntWarning,"Investigator snapshot contains hunt state without exact remaining seconds");
   need(secret.hunt==13.7f && secret.scareCooldown==18 && secret.scareRepeats.Length==6,"Ghost retains precise hunt time and repertoire recovery");
   need(view.scareCooldown==0 && view.scareRepeats.Length==0,"Investigator snapshots omit scare recovery information");
   // The warning is false at 13.7 seconds left and true at 21, so it is computed from the hidden
   // duration without exposing that duration.
   Ghost.HuntLeft=21;need(CaptureNetworkSnapshot(viewer).huntWarning,"Warning is replicated independently of the hidden duration");
   // A round trip through JsonUtility shows that the objectives and the masked hunt value survive
   // serialization.
   NetSnapshot copy=JsonUtility.FromJson<NetSnapshot>(JsonUtility.ToJson(view));
   need(copy.objectives!=null && copy.hunt==1,"New objective and hidden hunt state survive wire serialization");
   Ghost.HuntLeft=oldHunt;ScareCooldown=oldScare;
  }
 }
}
