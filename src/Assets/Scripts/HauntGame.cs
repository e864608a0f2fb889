/*
 * Runs the game as a single component that creates itself after scene load if none exists. Awake
 * builds the house, the player rig with camera and flashlight, and the audio, presentation and
 * session components, then shows the menu. Update sends input to open overlays first. In a network
 * match it only moves the player, reads network input and draws visuals. In solo play it runs the
 * full simulation: movement, equipment, electrics, ghost and investigation ticks, the encounter,
 * input or AI, objectives, hunt and end checks, then visuals. The ghost ability methods spend
 * ghost energy and give rewards only when HasWitness finds a living investigator who can see the
 * ghost.
 */
using UnityEngine;

namespace Hauntfall {
public sealed partial class HauntGame : MonoBehaviour {
    /// <summary>
    /// The ghost is never dead. Outside a match the player is Team[0], and inside one the local
    /// member's alive flag decides. With no local member the result is false.
    /// </summary>
    public bool PlayerDead => Playing&&!GhostRole&&(Net==null||!Net.InMatch?!Team[0].Alive:Net.LocalMember!=null&&!Net.LocalMember.alive);
    /// <summary>
    /// True whenever any overlay is open, play has stopped or the match has finished. Movement,
    /// input and the cursor mode all follow it.
    /// </summary>
    public bool Locked => !Playing||Paused||Notebook||(Voice!=null&&Voice.Visible)||(Display!=null&&Display.Visible)||(Net!=null&&Net.MenuVisible)||Phase==Phase.Finished;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Boot() { if(FindAnyObjectByType<HauntGame>()==null) new GameObject("HAUNTFALL / game").AddComponent<HauntGame>(); }
    void Awake() {
        Instance=this;
        Application.targetFrameRate=120;
        House=new House();
        House.Build();
        rig=new GameObject("Local player");
        // The rig is moved to layer 2 later in Awake. Equipment collisions and several linecasts
        // exclude that layer.
        rig.transform.position=new Vector3(-2,.1f,-8); motor=rig.AddComponent<CharacterController>(); motor.height=1.8f; motor.center=new Vector3(0,.9f,0); motor.radius=.28f;
        var cam=new GameObject("First person camera"); cam.transform.SetParent(rig.transform); cam.transform.localPosition=new Vector3(0,1.6f,0);
        view=cam.AddComponent<Camera>(); view.fieldOfView=76; view.nearClipPlane=.06f; view.farClipPlane=70; view.backgroundColor=new Color(.015f,.023f,.03f); view.clearFlags=CameraClearFlags.SolidColor;
        EnvironmentArt.Camera(view);
        cam.AddComponent<PossessionChamber>().Initialize(view);
        cam.AddComponent<AudioListener>();
        flashlight=new GameObject("Flashlight").AddComponent<Light>(); flashlight.transform.SetParent(view.transform); flashlight.transform.localPosition=new Vector3(.18f,-.15f,0); flashlight.transform.localRotation=Quaternion.identity; flashlight.type=LightType.Spot; flashlight.range=19; flashlight.spotAngle=58; flashlight.intensity=3; flashlight.color=new Color(.78f,.87f,1); flashlight.shadows=LightShadows.Soft; flashlight.shadowBias=.025f; flashlight.shadowNormalBias=.12f; flashlight.cookie=SurfaceMaterials.FlashlightCookie();
        toolBody = new GameObject("Field equipment / first person");
        toolBody.transform.SetParent(view.transform, false); toolBody.transform.localPosition = new Vector3(.27f, -.29f, .52f); toolBody.transform.localRotation = Quaternion.Euler(-10f, -12f, -6f); toolBody.AddComponent<EquipmentRack>().Initialize(true);
        view.gameObject.AddComponent<FirstPersonHands>().Initialize(toolBody.transform);
        ghostMaterial=House.Mat("Spectral silhouette",new Color(.25f,.68f,.72f),.8f);
        gameObject.AddComponent<HauntingPresence>();
        gameObject.AddComponent<SpectralVision>();
        ghostBody = CharacterModels.Ghost(); ghostBody.SetActive(false);
        audioSource=gameObject.AddComponent<AudioSource>();
        knock=HouseSoundscape.Clip("Knock"); hum=HouseSoundscape.Clip("Radio"); shriek=HouseSoundscape.Clip("Manifest");
        gameObject.AddComponent<HouseSoundscape>();
        gameObject.AddComponent<HuntAudio>();
        gameObject.AddComponent<ObjectivePresentation>();
        gameObject.AddComponent<ElectricalPresentation>();
        gameObject.AddComponent<HouseAtmosphere>();
        portraitLight=new GameObject("Menu character key light").AddComponent<Light>(); portraitLight.type=LightType.Point; portraitLight.transform.position=new Vector3(-1,2.4f,-6); portraitLight.range=4; portraitLight.intensity=1.1f; portraitLight.color=new Color(.66f,.75f,.85f);
        Net=gameObject.AddComponent<MultiplayerSession>();
        // Layer 2 is Unity's Ignore Raycast layer, so default raycasts such as FocusedEquipment
        // skip the player's own capsule.
        rig.layer=2;
        Display=gameObject.AddComponent<DisplayOptions>();
        Voice=gameObject.AddComponent<VoiceChat>();
        gameObject.AddComponent<HauntHUD>();
        Menu();
    }
    public void StartMatch(bool ghostRole) {
        ClearCharacterPreview();
        House.ResetDoors();
        navigator=null;
        SetCrouched(false,true);
        foreach(var old in Team) if(old.Body!=null) Destroy(old.Body);
        foreach(var old in GameObject.FindGameObjectsWithTag("Respawn")) Destroy(old);
        Team.Clear(); Found.Clear(); Devices.Clear(); Events.Clear();
        GhostRole=ghostRole; Ghost=new GhostState{Profile=GhostProfile.All[FeaturedGhost]};
        // The ghost starts 1.6 m from the haunt room centre along z, offset 0.3 m along x for
        // rooms 1 and 5 and -2.4 m otherwise.
        HauntRoom=Random.Range(0,House.Rooms.Length);
        GhostPosition=House.Rooms[HauntRoom].Center+new Vector3(HauntRoom==1||HauntRoom==5?.3f:-2.4f,.08f,1.6f);
        // As the ghost, three bot investigators with bodies are created. As an investigator, a
        // single bodiless entry named YOU becomes Team[0], which is the player.
        int bots=ghostRole?3:1;
        for(int i=0;i<bots;i++){ var investigator=new Investigator{PeerId=i+1,Name=ghostRole?new[]{"MORGAN","ELLIOT","JULES"}[i]:"YOU",Position=House.Spawn(i)}; if(ghostRole) investigator.Body=CharacterModels.Investigator(investigator.Name,i); Team.Add(investigator); }
        motor.enabled=false;
        rig.transform.position=ghostRole?GhostPosition:Team[0].Position;
        motor.enabled=true;
        // Horizontal drops the height difference, so the player faces the haunt room or the camp
        // tables with no pitch.
        rig.transform.rotation=Quaternion.LookRotation(Horizontal((ghostRole?House.Rooms[HauntRoom].Center:new Vector3(-4,0,-20.2f))-rig.transform.position));
        pitch=0;
        view.transform.localRotation=Quaternion.identity;
        Investigation=new InvestigationState();
        ResetEncounter(); MatchTime=0; RitualProgress=0; scanTime=0; SignalTime=0; compulsionExposure=0; aiAction=4; nextEcho=8; aiDestinationTime=0; SelectedRite=0; Tool=Tool.EMFMeter;
        ResetElectrical();
        Playing=true; Paused=false; Notebook=false; Phase=Phase.Preparation; Result=""; Reading="No signal";
        portraitLight.enabled=false;
        flashlight.enabled=!ghostRole; toolBody.SetActive(!ghostRole);
        Log(ghostRole?"You are the "+Ghost.Profile.Kind+". Haunt: "+House.Rooms[HauntRoom].Name:"Take up to three tools from the camp tables with E. 1–6 selects; Q drops. Enter the house to investigate.");
        SetGhostAppearance((GhostKind)Random.Range(0,4));
        // Network matches set up equipment in BeginNetworkMatch after this call.
        if(!Net.InMatch) ResetEquipment();
        SetCursor();
    }
    /// <summary>
    /// Ghost models with their own motion get a fixed 0.01 m lift. Others bob 0.06 ± 0.045 m, more
    /// slowly and less in the menu.
    /// </summary>
    float GhostVisualLift(bool menu=false) { return ghostBody!=null&&ghostBody.GetComponent<ImportedGhostMotion>()!=null?.01f:.06f+Mathf.Sin(Time.time*(menu?1:2))*(menu?.008f:.045f); }
    public void SetGhostAppearance(GhostKind kind) {
        // Rebuilding the same kind is skipped, and the old model's active state carries over to
        // the new one.
        if(ghostBody!=null && Appearance==kind) return; bool active=ghostBody!=null&&ghostBody.activeSelf;
        if(ghostBody!=null) Destroy(ghostBody);
        ghostBody=GhostModel.Create(kind); Appearance=kind; ghostBody.SetActive(active);
    }
    public void SetCursor(){Cursor.lockState=Locked?CursorLockMode.None:CursorLockMode.Locked;Cursor.visible=Locked;}
    /// <summary>
    /// Keeps the five newest messages, newest first.
    /// </summary>
    public void Log(string message){Events.Insert(0,message);if(Events.Count>5)Events.RemoveAt(5);}
    void Update() {
        if(Playing&&GhostRole&&!Locked&&Input.GetKeyDown(KeyCode.N)) NightVision=!NightVision;
        // Each overlay key returns early, so only one overlay handles input per frame.
        if(Input.GetKeyDown(KeyCode.F4)){Voice.Toggle();return;}
        if(Voice.Visible){if(Input.GetKeyDown(KeyCode.Escape))Voice.Toggle();return;}
        if(Input.GetKeyDown(KeyCode.F2)){ if(Display.Visible)Display.Close(); else Display.Open(); return; }
        if(Display.Visible){ if(Input.GetKeyDown(KeyCode.Escape))Display.Close(); return; }
        if(!Playing&&Input.GetKeyDown(KeyCode.F3)){Net.OpenMenu();return;}
        if(!Playing&&Net.MenuVisible){if(Input.GetKeyDown(KeyCode.Escape)){if(Net.Steam.FriendsVisible)Net.Steam.FriendsVisible=false;else Net.CloseMenu();}return;}
        // On the menu, G cycles the featured ghost, 1 starts as an investigator and 2 starts as
        // the ghost.
        if(!Playing){ if(Input.GetKeyDown(KeyCode.G))FeaturedGhost=(FeaturedGhost+1)%GhostProfile.All.Length; TickCharacterPreview(); if(Input.GetKeyDown(KeyCode.Alpha1))StartMatch(false); else if(Input.GetKeyDown(KeyCode.Alpha2))StartMatch(true); return; }
        if(Paused&&Input.GetKeyDown(KeyCode.M)){Menu();return;}
        if(Input.GetKeyDown(KeyCode.Escape)&&Phase!=Phase.Finished){ if(Notebook)Notebook=false; else Paused=!Paused; SetCursor(); }
        if(Input.GetKeyDown(KeyCode.Tab)&&!Paused&&Phase!=Phase.Finished){ Notebook=!Notebook; SetCursor(); }
        // The rite index wraps within 0 to 3. Adding 3 mod 4 steps back, so 0 becomes 3.
        if(Notebook&&!GhostRole){ if(Input.GetKeyDown(KeyCode.DownArrow))SelectedRite=(SelectedRite+1)%4; if(Input.GetKeyDown(KeyCode.UpArrow))SelectedRite=(SelectedRite+3)%4; }
        // In a network match, only movement, network input and visuals run here.
        if(Net.InMatch) {
            if(Phase==Phase.Finished&&Input.GetKeyDown(KeyCode.Return)){ if(Net.IsHost)Net.ReturnToLobby("Ready for another contract."); else Net.Leave("Left the session."); return; }
            if(!Locked){Move(Time.deltaTime);NetworkLocalInput();}
            EncounterVisuals();
            return;
        }
        if(Phase==Phase.Finished&&Input.GetKeyDown(KeyCode.Return)){StartMatch(GhostRole);return;}
        if(Locked)return;
        float dt=Time.deltaTime;
        Move(dt);
        TickEquipment();
        TickElectrical(dt);
        MatchTime+=dt;
        if(Phase==Phase.Preparation&&MatchTime>=MatchPacing.SafeSeconds){Phase=Phase.Investigation;Log("Safe period ended. Witnessed interactions now build power; variety accelerates growth.");}
        // Whichever role the local player has follows the rig's position.
        if(GhostRole) GhostPosition=PlayerPosition; else { Team[0].Position=PlayerPosition; Team[0].Yaw=rig.transform.eulerAngles.y; }
        // The ghost is in its room when its floor-snapped position is within 4.2 m of the room
        // centre.
        bool roomOccupied=Vector3.Distance(Flat(GhostPosition),House.Rooms[HauntRoom].Center)<4.2f;
        Ghost.Tick(dt,roomOccupied,GhostRole?new Vector2(Input.GetAxisRaw("Horizontal"),Input.GetAxisRaw("Vertical")).sqrMagnitude>.1f:!roomOccupied,HasCompulsionDevice());
        bool deviceInRoom=false; foreach(var d in Devices.Values) if(House.Inside(d)&&House.RoomAt(d)==HauntRoom){deviceInRoom=true;break;}
        Investigation.Tick(dt,Found.Count,deviceInRoom,Team.Exists(a=>a.Alive&&House.Inside(a.Position)&&House.RoomAt(a.Position)==HauntRoom),Ghost.HuntLeft>0f,Ghost.Safe);
        if(Ghost.Integrity<=0) { Finish(false,"The entity dissolved after ignoring its compulsions."); return; }
        TickEncounter(dt);
        if(GhostRole) { GhostInput(); UpdateInvestigators(dt); } else { InvestigatorInput(dt); if(Phase!=Phase.Finished)UpdateGhostAI(dt); }
        TickObjectives(dt);
        if(Phase==Phase.Finished) return;
        // Each hunt frame counts down the grace time and kills any investigator CanCatch allows.
        if(Ghost.HuntLeft>0f){Phase=Phase.Hunt;huntGrace-=dt;foreach(var a in Team)if(CanCatch(a))Kill(a);}
        else if(Phase==Phase.Hunt){Phase=Phase.Investigation;Log("The hunt has ended. The house falls silent.");}
        if(Team.TrueForAll(a=>!a.Alive)) { if(GhostRole||!PlayerDead)Finish(true,"No living investigators remain."); }
        // A dead player earns the ghost an echo reward, first after the starting nextEcho of 8 s
        // and then every 10 s.
        if(PlayerDead&&Phase!=Phase.Finished){nextEcho-=dt;if(nextEcho<=0){Ghost.Reward(2,.5f,InteractionKind.Echo);nextEcho=10;}}
        if(Phase==Phase.Finished) return;
        EncounterVisuals();
        SignalTime=Mathf.Max(0,SignalTime-dt);
        knockFlash=Mathf.Max(0,knockFlash-dt);
        // The ghost body is shown only to investigators, when the ghost is visible or the player
        // is dead, and never during possession.
        ghostBody.SetActive(!Possession.Active&&!GhostRole&&(Ghost.Visible||PlayerDead));
        ghostBody.transform.position=GhostPosition+Vector3.up*GhostVisualLift();
        // The tiny forward offset keeps the look vector non-zero when the ghost and player share a
        // horizontal position.
        if(!GhostRole) ghostBody.transform.rotation=Quaternion.LookRotation(Horizontal(PlayerPosition-GhostPosition)+Vector3.forward*.001f);
        ambientTime+=dt;
        if(GhostRole)Hint=Ghost.Safe?"SAFE PERIOD / Observe the house. Abilities and resource drain are suspended.":roomOccupied?"HAUNT ROOM / Stamina restoring":Ghost.Stamina<25?"Return to your haunt room before you become visible":"Interact with investigators to build spectral power";
    }
    void Move(float dt){
        UpdateDoorPhasing();
        // A possessed player skips look and movement, but door phasing still runs above.
        if(LocalPossessed) return;
        CrouchInput();
        rig.transform.Rotate(0,Input.GetAxis("Mouse X")*2.1f,0);pitch=Mathf.Clamp(pitch-Input.GetAxis("Mouse Y")*2.1f,-80,80);
        view.transform.localRotation=Quaternion.Euler(pitch,0,0);
        Vector3 wish=rig.transform.right*Input.GetAxisRaw("Horizontal")+rig.transform.forward*Input.GetAxisRaw("Vertical");
        wish=Vector3.ClampMagnitude(wish,1);
        // While hiding, the player can still look around but does not move.
        if(LocalHiding>=0) return;
        bool sprint=!localCrouching&&Input.GetKey(KeyCode.LeftShift)&&wish.sqrMagnitude>.1f&&LocalSprint>0&&!LocalExhausted;
        var actor=LocalActor; if(actor!=null) actor.Sprinting=sprint;
        // Crouch speed takes priority, then ghost speed, then 4.5 when dead, 4.3 when sprinting
        // and 2.8 when walking.
        float speed=localCrouching?CrouchSpeed:GhostRole? GhostMoveSpeed:PlayerDead?4.5f:sprint?4.3f:2.8f;
        // Gravity adds 18 m/s² per second while airborne. On the ground a fixed -2 keeps the
        // controller pressed to the floor.
        vertical=motor.isGrounded?-2:vertical-18*dt;
        motor.Move((wish*speed+Vector3.up*vertical)*dt);
        rig.transform.position=House.ClampPosition(rig.transform.position,GhostRole);
    }
    static Vector3 Flat(Vector3 p){p.y=House.FloorHeight(p.y);return p;}
    static Vector3 Horizontal(Vector3 p){p.y=0;return p;}
    /// <summary>
    /// Wraith needs EMF (EMF meter), Revenant needs writing (journal), and every other kind needs
    /// spirit voice (spirit box).
    /// </summary>
    Evidence CompulsionEvidence => Ghost.Profile.Kind==GhostKind.Wraith?Evidence.EMF:Ghost.Profile.Kind==GhostKind.Revenant?Evidence.Writing:Evidence.SpiritVoice;
    Tool CompulsionTool => CompulsionEvidence==Evidence.EMF?Tool.EMFMeter:CompulsionEvidence==Evidence.Writing?Tool.Journal:Tool.SpiritBox;
    bool HasCompulsionDevice()=>Devices.ContainsKey(CompulsionTool);
    public string CompulsionStatus=> Ghost.Safe ? "Safe period / no compulsory interactions" : HasCompulsionDevice() ?Ghost.Profile.Compulsion+" / "+Mathf.CeilToInt(Ghost.CompulsionLeft)+"s":"Waiting for investigators to deploy a device";
    /// <summary>
    /// A witness is a living investigator inside the house, in the ghost's room and within range on
    /// floor-snapped positions, with a clear line at 1.55 m height. As an investigator, a hit on
    /// the player's own capsule still counts as seen.
    /// </summary>
    bool HasWitness(float range) {
        foreach(var investigator in Team) if(investigator.Alive&&House.Inside(investigator.Position)&&Vector3.Distance(Flat(investigator.Position),Flat(GhostPosition))<=range&&House.RoomAt(investigator.Position)==House.RoomAt(GhostPosition)) {
            Vector3 from=Flat(GhostPosition)+Vector3.up*1.55f,to=Flat(investigator.Position)+Vector3.up*1.55f;
            if(!Physics.Linecast(from,to,out var hit,~0,QueryTriggerInteraction.Ignore)||(!GhostRole&&hit.collider==motor)) return true;
        }
        return false;
    }
    void GhostInput() {
        // Key 5 toggles possession on and off.
        if(Input.GetKeyDown(KeyCode.Alpha5)){ if(Possession.Active)EndPossession(false); else BeginPossession(); }
        if(Possession.Active){
            if(Input.GetKeyDown(KeyCode.E))TryLocalDoor();
            return;
        }
        ScareInput(false);
        if(Input.GetKeyDown(KeyCode.B))BlowFuse();
        if(Input.GetKeyDown(KeyCode.H))BeginHeatSeek();
        if(Input.GetKeyDown(KeyCode.Alpha7))Deceive();
        if(Input.GetKeyDown(KeyCode.Alpha6))Whisper();
        if(Input.GetKeyDown(KeyCode.F))SlamAimedDoor();
        if(Input.GetKeyDown(KeyCode.Alpha1))Manifest();
        if(Input.GetKeyDown(KeyCode.Alpha2))Disturb();
        if(Input.GetKeyDown(KeyCode.Alpha3))InteractDevice();
        if(Input.GetKeyDown(KeyCode.Q))BeginHunt();
        // E first tries a house use, then a door, then a hiding-place search, and otherwise falls
        // back to the device interaction.
        if(Input.GetKeyDown(KeyCode.E)&&!TryLocalHouseUse()&&!TryLocalDoor()&&!SearchHidingPlace())InteractDevice();
        if(Input.GetKeyDown(KeyCode.Alpha4))MarkQuarry();
    }
    void Manifest() {
        if(!Ghost.CanManifest){Log("Manifestation requires 18 power. Interactions accelerate its gradual growth.");return;}
        if(!Ghost.Spend(8)){Log("Manifest requires 8 energy and an available ability cooldown.");return;}
        Ghost.ManifestLeft=4;
        if(!Net.InMatch) HouseSoundscape.OneShot(shriek,GhostPosition+Vector3.up,.55f,14,1);
        bool seen=HasWitness(5);
        // RewardInteraction runs only when the manifestation was seen; Banshee gets 10 and others
        // get 6. FrightenFinale runs either way.
        bool rewarded=seen&&RewardInteraction(Ghost.Profile.Kind==GhostKind.Banshee?10:6,3,InteractionKind.Manifestation);FrightenFinale();
        Log(rewarded?"Manifestation witnessed. Spectral power increased.":seen?"Manifestation witnessed. Reward is still recovering.":"Manifested, but no investigator witnessed it.");
    }
    void Disturb() {
        if(Ghost.Safe){Log("Observation only until 01:00. All ghost abilities are locked.");return;}
        if(SnuffNearbyFlame())return;
        // Uses the aimed prop if there is one. Otherwise it picks the nearest prop within 4 m,
        // less than 2 m apart in height, with a clear line that ignores the player and equipment
        // layers.
        Prop target=AimedProp();float d=4;if(target==null)foreach(var prop in House.Props){float dist=Vector3.Distance(prop.Origin,GhostPosition);if(dist<d&&Mathf.Abs(prop.Origin.y-GhostPosition.y)<2&&!Physics.Linecast(GhostPosition+Vector3.up*1.4f,prop.Origin+Vector3.up*.12f,~((1<<2)|(1<<27)),QueryTriggerInteraction.Ignore)){d=dist;target=prop;}}
        if(target==null){Log("Move within 4m of a loose object.");return;}
        // Energy is spent only after a target is found, and a failed spend returns without a
        // message.
        if(!Ghost.Spend(4))return;
        target.Disturb();knockFlash=1;
        // In a match the prop index is emitted for the other peers; in solo the knock plays
        // locally.
        if(Net.InMatch) Net.Emit("disturb",target.Origin,House.Props.IndexOf(target));
        else HouseSoundscape.OneShot(knock,target.Origin+Vector3.up*.1f,.32f,14,1);
        bool witnessed=HasWitness(6)&&RewardInteraction(Ghost.Profile.Kind==GhostKind.Poltergeist?8:5,2.5f,InteractionKind.Disturbance);
        Log(witnessed?"Disturbance witnessed. Spectral power increased.":"Object disturbed. No reward: need a witness and a recovered reward cooldown.");
    }
    void InteractDevice() {
        if(Ghost.Safe){Log("Devices are protected during the first 60 seconds.");return;}
        if(!Devices.TryGetValue(CompulsionTool,out var device)){Log("Investigators have not placed your compulsion device yet.");return;}
        // The distance is measured from the ghost's floor-snapped position to the device.
        if(Vector3.Distance(Flat(GhostPosition),device)>3){Log("Move within 3m of the marked device.");return;}
        bool witnessed=HasWitness(6);
        if(!Ghost.Fulfill(witnessed))return;
        SignalTime=9;
        if(!Net.InMatch) HouseSoundscape.OneShot(hum,device+Vector3.up*.2f,.35f,14,1);
        Log(witnessed?"Device response witnessed. Compulsion satisfied; spectral power builds.":"Compulsion satisfied. No living witness: no spectral power awarded.");
    }
    void BeginHunt() {
        if(Possession.Active){Log("Release the possessed body before hunting.");return;}
        if(!Ghost.BeginHunt()){Log("Hunt requires level 4, 80 energy, and a completed 90 second recovery.");return;}
        // Starting a hunt gives a 4 s grace before contact can kill and locks the quarry.
        Phase=Phase.Hunt;huntGrace=4;Chase.Reset();LockQuarry();Log(GhostRole||Net.InMatch?"HUNT / 22 seconds. Contact kills after a 4 second warning.":"The house turns hostile. Break sight and hide.");
    }
    /// <summary>
    /// Uses the rig's horizontal forward instead of the camera's, so looking down does not change
    /// the placement direction.
    /// </summary>
    public void Deploy() { PlaceEquipment(LocalActor,Tool,rig.transform.forward,true); }
}
}
