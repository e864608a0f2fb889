/*
 * Runs the house side of a round: crouching, the ghost's deception ability, door toggling and
 * slamming, and the electrical system of room switches, candles, a main panel and spare fuses.
 * Local input methods either act directly offline or send an encoded action over Net, and the
 * Execute methods re-derive the target from the member's reported pose before calling the same
 * shared logic. Electrical is shared state: UseHouse and BlowFuse change it, and TickElectrical
 * advances fuse repairs and the blow cooldown, but only on the host or offline. CheckNetworkSenses
 * is a self-check that overwrites live state, asserts through the callback and then restores it.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Hauntfall
{
    public sealed partial class HauntGame : MonoBehaviour
    {
        public void CheckNetworkSenses(System.Action<bool,string> require)
        {
            // The viewer is the first member whose id differs from the ghost's, and the
            // investigator it controls is looked up by that id; every value changed below is saved
            // here first so the end of the method can put it back.
            NetMember ghost = Net.Members.Find(m => m.id == Net.GhostId), viewer = Net.Members.Find(m => m.id != Net.GhostId);
            Investigator viewedActor = Team.Find(a => a.PeerId == viewer.id); GhostProfile profile = Ghost.Profile; Vector3 point = GhostPosition, oldG = ghost.position, oldV = viewedActor.Position; float oldAge = Ghost.Age, oldHeat = HeatLeft; int oldHide = viewedActor.Hiding, oldViewerHide = viewer.hiding;
            Ghost.Profile = GhostProfile.All[1]; Ghost.Age = 61; GhostPosition = new Vector3(-5, .08f, -4); viewedActor.Position = new Vector3(-5, .08f, -2); viewedActor.Hiding = viewer.hiding = 0; HeatLeft = 6;
            // Forces a known scene: profile index 1, age 61, ghost and investigator two metres
            // apart and unhidden, six seconds of heat, so each snapshot is checked against fixed
            // numbers.
            NetSnapshot ghostView = CaptureNetworkSnapshot(ghost), playerView = CaptureNetworkSnapshot(viewer); require(ghostView.heat.Length > 0 && ghostView.heatLeft == 6, "Heat pulse contact data is supplied to the ghost");
            require(playerView.heat.Length == 0 && playerView.heatLeft == 0 && playerView.heatCooldown == 0, "Investigators never receive private heat target data");
            // With hunt and manifest timers cleared and DecoyLeft at 4, only the decoy can account
            // for what the viewer's snapshot shows.
            float oldHunt=Ghost.HuntLeft, oldManifest=Ghost.ManifestLeft, oldEnergy=Ghost.Stamina, oldDecoy=DecoyLeft; Ghost.HuntLeft=Ghost.ManifestLeft=0; Ghost.Stamina=100; DecoyLeft=4;
            NetSnapshot falseSense=CaptureNetworkSnapshot(viewer); require(falseSense.appearance==(int)Appearance && falseSense.profile==-1 && falseSense.ghost==Vector3.zero,"False apparition shares its visual model without exposing the invisible entity or type");
            Ghost.HuntLeft=oldHunt;Ghost.ManifestLeft=oldManifest;Ghost.Stamina=oldEnergy;DecoyLeft=oldDecoy;
            // Door 1 is forced shut, and transforms are synced so the threshold read next matches
            // the new state; the two test points sit 0.6 m either side of it, 0.08 m above.
            HouseDoor door = House.Doors[1]; bool oldOpen = door.IsOpen, oldReverse = door.Reverse; door.SetState(false,false,true); Physics.SyncTransforms(); Vector3 outside = door.Threshold - door.transform.forward * .6f + Vector3.up * .08f, inside = door.Threshold + door.transform.forward * .6f + Vector3.up * .08f;
            // credit and lastPose are set the same way before each attempt, so the two attempts
            // differ only in profile; the require messages treat profile 0 as the Wraith.
            Ghost.Profile = GhostProfile.All[0]; ghost.position = outside; ghost.credit = 3; ghost.lastPose = Time.realtimeSinceStartup; AcceptNetworkPose(ghost,new NetMessage { position = inside }); require(ghost.position == inside && !door.IsOpen, "Server accepts Wraith movement through a closed door");
            Ghost.Profile = GhostProfile.All[1]; ghost.position = outside; ghost.credit = 3; ghost.lastPose = Time.realtimeSinceStartup; AcceptNetworkPose(ghost,new NetMessage { position = inside }); require(ghost.position == outside && !door.IsOpen, "Server rejects the same door crossing for other ghost types");
            // Restores every saved value, then pushes the ghost's old position through Net.Correct
            // and, for a local ghost, the local position too, so no client keeps the test pose.
            Ghost.Profile = profile; Ghost.Age = oldAge; HeatLeft = oldHeat; GhostPosition=point; ghost.position = oldG; viewedActor.Position=oldV; viewedActor.Hiding=oldHide; viewer.hiding=oldViewerHide; door.SetState(oldOpen,oldReverse,true); Net.Correct(ghost.id, oldG); if (GhostRole) SetLocalNetworkPosition(oldG);
        }

        public void AimForDevelopment(Vector3 target)
        {
            // Yaw comes from the horizontal part of the offset and pitch from its vertical part.
            // For a target 1 m ahead and 1 m up, atan2(0,1) gives yaw 0 and asin(0.707) gives 45°,
            // so pitch is -45, which tilts the camera upward.
            Vector3 delta = target - view.transform.position;
            rig.transform.rotation = Quaternion.Euler(0, Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg, 0);
            pitch = -Mathf.Asin(delta.normalized.y) * Mathf.Rad2Deg; view.transform.localRotation = Quaternion.Euler(pitch, 0, 0);
        }

        public void ClearEquipmentCooldownForDevelopment(int peer) => equipmentActionAt.Remove(peer);

        /// <summary>
        /// Preview slots 0–3 are investigators, 4–7 ghost looks and 8 the Banshee; for example slot
        /// 6 gives "Hazmat apparition" from index 2 of the array.
        /// </summary>
        public string CharacterPreviewName => menuCharacter == 8 ? "Banshee sculpt / rig pending" :
            menuCharacter < 4 ? "Field investigator " + (menuCharacter + 1) :
            new[] { "Veiled girl", "The Burnt", "Hazmat apparition", "Ashen revenant" }[menuCharacter - 4];

        private void ClearCharacterPreview() { if (investigatorPreview != null) Destroy(investigatorPreview); investigatorPreview = null; }
        private void TickCharacterPreview()
        {
            // F5 cycles through the nine slots and drops the old model, so the next branch builds
            // one for the new slot.
            if (Input.GetKeyDown(KeyCode.F5)) { menuCharacter = (menuCharacter+1)%9; ClearCharacterPreview(); }
            // Slots 4–7 reuse the ghost body with an appearance chosen by slot minus 4; other
            // slots lazily create a model once and keep it until the slot changes. Both kinds are
            // placed at the same spot and turned to face the player horizontally.
            ghostBody.SetActive(menuCharacter >= 4 && menuCharacter < 8);
            if (menuCharacter >= 4 && menuCharacter < 8)
            { SetGhostAppearance((GhostKind)(menuCharacter-4)); ghostBody.transform.position = new Vector3(-1, GhostVisualLift(true), -6); ghostBody.transform.rotation = Quaternion.LookRotation(Horizontal(PlayerPosition - ghostBody.transform.position)); }
            else { if (investigatorPreview == null) { investigatorPreview = menuCharacter == 8 ? Instantiate(Resources.Load<GameObject>("GhostSculpts/Banshee")) : CharacterModels.Investigator("Field team preview", menuCharacter); var pose = investigatorPreview.GetComponent<InvestigatorAnimator>(); if (pose != null) pose.Flashlight = false; } investigatorPreview.transform.position = new Vector3(-1, .02f, -6); investigatorPreview.transform.rotation = Quaternion.LookRotation(Horizontal(PlayerPosition - investigatorPreview.transform.position)); }
        }

        public bool LocalCrouching => localCrouching;
        public float LocalEyeHeight => localCrouching ? CrouchEye : 1.6f;
        public static float ActorEyeHeight(Investigator actor) => actor != null && actor.Crouching ? CrouchEye : 1.6f;
        public static float MemberEyeHeight(NetMember member) => member != null && member.crouching ? CrouchEye : 1.6f;
        /// <summary>
        /// Tests head room only: a capsule of radius 0.27 between 1.23 m and 1.51 m above the feet,
        /// so it spans about 0.96 m to 1.78 m. It ignores triggers and layers 2, 27 and 28.
        /// </summary>
        public static bool CanStandAt(Vector3 feet) => !Physics.CheckCapsule(feet + Vector3.up * 1.23f, feet + Vector3.up * 1.51f, .27f, ~((1<<2)|(1<<27)|(1<<28)), QueryTriggerInteraction.Ignore);
        public bool SetCrouched(bool crouched, bool force = false)
        {
            // Standing up is refused while something blocks the head, and the false result leaves
            // the crouch in place; force skips the check when standing is required.
            if (!crouched && localCrouching && !force && !CanStandAt(PlayerPosition)) return false;
            localCrouching = crouched;
            motor.height = crouched ? CrouchHeight : 1.8f;
            // The centre is half the height, so the capsule's base stays at the transform origin
            // whichever height is chosen.
            motor.center = Vector3.up * motor.height * .5f;
            if (LocalActor != null) LocalActor.Crouching = crouched;
            return true;
        }
        private void CrouchInput()
        {
            // Dead or hiding players, and a ghost that is not possessing someone, are always stood
            // up regardless of head room; otherwise either Ctrl key held means crouch.
            if (PlayerDead || LocalHiding >= 0) { SetCrouched(false, true); return; }
            if (GhostRole && !Possession.Active) { SetCrouched(false, true); return; }
            SetCrouched(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
        }
        /// <summary>
        /// Sight needs the two within 1.3 m of height, which treats other floors as hidden, and a
        /// clear line from 1.4 m above the source to the actor's eye height.
        /// </summary>
        private bool ClearActorSight(Vector3 from, Investigator actor) => Mathf.Abs(from.y - actor.Position.y) < 1.3f &&
            !Physics.Linecast(from + Vector3.up * 1.4f, actor.Position + Vector3.up * ActorEyeHeight(actor), ~(1 << 2), QueryTriggerInteraction.Ignore);
        public string DeceptionName => Ghost.Profile.Kind == GhostKind.Wraith ? "False apparition" :
            Ghost.Profile.Kind == GhostKind.Revenant ? "False footsteps" :
            Ghost.Profile.Kind == GhostKind.Poltergeist ? "Remote object storm" : "Quarry's false call";
        private void ResetDeception() { DeceptionCooldown = DecoyLeft = 0; if (decoyBody != null) Destroy(decoyBody); decoyBody = null; }
        public bool Deceive()
        {
            // Every precondition shares one message, and nothing is spent when any fails.
            if (Ghost.Safe || Ghost.Power<DeceptionPower || DeceptionCooldown>0 || Ghost.HuntLeft>0 || Possession.Active) { Log(DeceptionName+": 30 power, 10 energy, no hunt, and a recovered 30s deception cooldown."); return false; }
            // The decoy point starts 5 m along the facing; if geometry is hit first it is pulled
            // 0.55 m back from the hit. Facing +z from the origin with a wall at z=3 gives z=2.45.
            Vector3 eye = GhostPosition + Vector3.up * 1.4f, direction = GhostFacing, destination = GhostPosition + direction*5;
            if (Physics.Raycast(eye,direction,out RaycastHit hit,5,~((1<<2)|(1<<27)),QueryTriggerInteraction.Ignore)) destination = hit.point - direction*.55f;
            destination.y = GhostPosition.y;
            // The floor probe starts 0.5 m above the point and reaches 1 m down, so there must be
            // floor within 0.5 m below the ghost's height.
            if (!House.Inside(destination) || Mathf.Abs(destination.y - GhostPosition.y)>1 || !Physics.Raycast(destination + Vector3.up * .5f,Vector3.down,out RaycastHit floor,1,~((1<<2)|(1<<27)),QueryTriggerInteraction.Ignore)) { Log("Aim at clear floor inside the house."); return false; }
            // Only the Wraith shows a body, so only it needs a 0.22 m capsule of clear space from
            // 0.35 m to 1.6 m.
            destination.y = floor.point.y+.05f; if (Ghost.Profile.Kind == GhostKind.Wraith && Physics.CheckCapsule(destination + Vector3.up * .35f,destination + Vector3.up * 1.6f,.22f,~((1<<2)|(1<<27)),QueryTriggerInteraction.Ignore)) { Log("The apparition needs a clear space to stand."); return false; }
            // The quarry only counts while alive, unhidden and inside the house.
            Investigator quarry = Team.Find(a => a.PeerId == Quarry && a.Alive && a.Hiding < 0 && House.Inside(a.Position));
            Prop target = null; float range = 5.6f;
            foreach (Prop prop in House.Props)
            {
                // Each prop is projected onto the facing: it must lie ahead, within range, less
                // than 1 m to the side, and be visible at eye height. Shrinking range to each
                // match leaves the nearest such prop.
                Vector3 offset = Horizontal(prop.Origin - GhostPosition); float distance = Vector3.Dot(offset,direction);
                if (distance > 0 && distance < range && (offset-direction*distance).magnitude < 1 && !Physics.Linecast(eye,new Vector3(prop.Origin.x,eye.y,prop.Origin.z),~((1<<2)|(1<<27)),QueryTriggerInteraction.Ignore)) { target = prop; range = distance; }
            }
            if (Ghost.Profile.Kind == GhostKind.Poltergeist && target == null) { Log("Aim toward loose furniture objects within 5m to create an object storm."); return false; }
            // The Banshee's call needs an active mark and a quarry within 9 m on the same floor.
            if (Ghost.Profile.Kind == GhostKind.Banshee && (quarry == null || MarkLeft<=0 || Vector3.Distance(quarry.Position,GhostPosition)>9 || Mathf.Abs(quarry.Position.y-GhostPosition.y)>1.3f)) { Log("First mark an exposed quarry with 4. Their lure needs a living, unhidden quarry nearby."); return false; }
            // Energy is spent only after every kind-specific check has passed, so a failed aim
            // costs nothing.
            if (!Ghost.Spend(DeceptionCost)) { Log("Deception needs 10 energy and an available ability cooldown."); return false; }
            DeceptionCooldown = DeceptionRecovery;
            switch (Ghost.Profile.Kind)
            {
                case GhostKind.Wraith: DecoyPosition = destination; DecoyLeft = 4; break;
                case GhostKind.Revenant: if (Net.InMatch) Net.Emit("falseSteps",destination); else DeceptionAudio.Steps(destination); break;
                case GhostKind.Poltergeist:
                    // Every prop within 2.5 m of the aimed prop is disturbed, and each one sends
                    // its own storm event carrying its list index, or plays a knock offline.
                    foreach (Prop prop in House.Props) if (Vector3.Distance(prop.Origin,target.Origin)<2.5f) { prop.Disturb(); if (Net.InMatch) Net.Emit("storm", prop.Origin, House.Props.IndexOf(prop)); else HouseSoundscape.OneShot(knock,prop.Origin+Vector3.up*.3f,.5f,14,1); }
                    // Only loose items with a spawned view are thrown, using a one-off upward and
                    // forward impulse.
                    foreach (WorldEquipment item in Equipment) if (item.holder<0 && Vector3.Distance(item.position,target.Origin)<2.5f && equipmentViews.TryGetValue(item.id,out EquipmentView itemView)) itemView.Body.AddForce(Vector3.up*1.5f+direction*.6f,ForceMode.Impulse);
                    break;
                case GhostKind.Banshee:
                    // Online, the false call goes privately to the quarry alone; offline it is
                    // heard only when the quarry is the local actor.
                    if (Net.InMatch) Net.EmitPrivateAt(quarry.PeerId,"falseCall",destination);
                    else if (quarry == LocalActor) DeceptionAudio.Call(destination);
                    break;
            }
            // The disturbance reward needs an exposed investigator within 7 m of the decoy point
            // and within 1.3 m of its height.
            if (Team.Exists(a => a.Alive && a.Hiding<0 && House.Inside(a.Position) && Mathf.Abs(a.Position.y-destination.y)<1.3f && Vector3.Distance(a.Position,destination)<7))
                RewardInteraction(0,1.5f,InteractionKind.Disturbance);
            Log(DeceptionName+" cast. False cues cannot create evidence or deal contact damage.");
            return true;
        }
        /// <summary>
        /// Both timers count down and stop at zero; DecoyLeft above zero is what shows the decoy.
        /// </summary>
        private void TickDeception(float dt) { DeceptionCooldown = Mathf.Max(0, DeceptionCooldown - dt); DecoyLeft = Mathf.Max(0, DecoyLeft - dt); }
        private void DeceptionVisuals()
        {
            // The decoy is built once, with the current appearance, the first time it must show,
            // and afterwards it is only toggled and moved.
            bool show = Playing && Phase != Phase.Finished && DecoyLeft > 0;
            if (show && decoyBody == null) { decoyBody = GhostModel.Create(Appearance); decoyBody.name = "Harmless spectral decoy"; }
            // The tiny forward offset keeps LookRotation from receiving a zero vector when the
            // player stands on the decoy point.
            if (decoyBody != null) { decoyBody.SetActive(show); if(show){decoyBody.transform.position=DecoyPosition;decoyBody.transform.rotation=Quaternion.LookRotation(Horizontal(PlayerPosition-DecoyPosition)+Vector3.forward*.001f);} }
        }

        public HouseDoor AimedDoor => LocalHiding < 0 && !LocalPossessed && !PlayerDead ? House.FocusedDoor(view.transform.position,view.transform.forward) : null;
        private bool TryLocalDoor()
        {
            HouseDoor door=AimedDoor; if(door==null)return false;
            // Once a door is aimed, input is treated as used even when the offline toggle fails
            // because someone is standing in the doorway.
            if(Net.InMatch)Net.SendAction("door",door.Id); else if(!door.Toggle(PlayerPosition))Log("Step clear of the doorway before closing it.");
            return true;
        }

        public HouseDoor AimedSlamDoor => GhostRole && !LocalPossessed && !Possession.Active ? House.SlamTarget(view.transform.position,view.transform.forward) : null;

        private void SlamAimedDoor()
        {
            HouseDoor door=AimedSlamDoor; if(door==null){Log("Face an open door within 2.6m. F slams it for 4 energy.");return;}
            if(Net.InMatch)Net.SendAction("doorSlam",door.Id);else SlamDoor(door);
        }

        public bool SlamDoor(HouseDoor door)
        {
            // Checks are ordered so that the cheap, silent ones run before the logged ones; energy
            // is spent only after range is confirmed.
            if(door==null || Possession.Active)return false; if(Ghost.Safe){Log("Door slams unlock after the 60 second safe period.");return false;}
            if(!door.CanSlam){Log("Open the door fully and leave the threshold clear before slamming it.");return false;}
            // Range is measured between points 1.1 m above the ghost's feet and the threshold,
            // with a 3 m limit.
            if(Vector3.Distance(GhostPosition+Vector3.up*1.1f,door.Threshold+Vector3.up*1.1f)>3)return false;
            if(!Ghost.SpendDoorSlam()){Log("A door slam needs 4 energy and a recovered ability cooldown.");return false;}
            // Thanks to the && short-circuit, RewardInteraction runs only when an exposed
            // investigator is within 6 m of the threshold and within 1 m of its height; the
            // Poltergeist passes 8 instead of 5.
            bool rewarded=Team.Exists(a=>a.Alive&&a.Hiding<0&&House.Inside(a.Position)&&Mathf.Abs(a.Position.y-door.Threshold.y)<1&&Vector3.Distance(a.Position,door.Threshold)<6)
                && RewardInteraction(Ghost.Profile.Kind==GhostKind.Poltergeist?8:5,2.0f,InteractionKind.Disturbance);
            // Raises SignalTime to at least 3 seconds without shortening a longer remaining time.
            SignalTime=Mathf.Max(SignalTime,3.0f);
            if(Net.InMatch)Net.Emit("doorSlam",door.Threshold,door.Id); else door.Slam();
            string reason=rewarded
                ? "Door slammed nearby investigators. Spectral power increased."
                : "Door slammed. Power needs a nearby investigator and a recovered reward cooldown.";
            if(Net.InMatch)Net.Notice(Net.GhostId,reason);else Log(reason);
            return true;
        }
        private bool TryAISlam()
        {
            // Pre-checks the costs so the AI does not reach SlamDoor's logged failures; 4 matches
            // the slam energy given in the messages.
            if(Ghost.Safe||Ghost.AbilityCooldown>0||Ghost.Energy<4)return false;
            foreach(HouseDoor door in House.Doors)
            {
                // The AI slams only doors within 2.6 m that have a living, unhidden investigator
                // within 6 m.
                if(!door.CanSlam||Vector3.Distance(GhostPosition,door.Threshold)>=2.6f)continue;
                if(!Team.Exists(a=>a.Alive&&a.Hiding<0&&Vector3.Distance(a.Position,door.Threshold)<6))continue;
                // A line of sight blocked by the door itself still counts as clear; any other
                // blocker skips the door.
                if(Physics.Linecast(GhostPosition+Vector3.up*1.4f,door.Threshold+Vector3.up*1.4f,out RaycastHit hit,~(1<<2),QueryTriggerInteraction.Ignore)
                    &&hit.collider.GetComponentInParent<HouseDoor>()!=door)continue;
                // Returns the result for the first eligible door, without trying any later door.
                return SlamDoor(door);
            }
            return false;
        }
        public bool ExecuteNetworkDoor(NetMember member,int id,bool slam=false)
        {
            // A pose-driven request is dropped for dead, hiding or possessed members and for ids
            // outside the door list.
            if(member==null||!member.alive||member.hiding>=0||(Possession.Active&&member.id==Possession.Victim)||id<0||id>=House.Doors.Count)return false;
            Vector3 direction=Quaternion.Euler(member.pitch,member.yaw,0)*Vector3.forward;
            // The door is worked out again from the member's own eye and view direction, and must
            // match the id sent, so a client cannot act on a door it isn't facing.
            HouseDoor door=slam?House.SlamTarget(member.position+Vector3.up*MemberEyeHeight(member),direction):House.FocusedDoor(member.position+Vector3.up*MemberEyeHeight(member),direction);
            if(door==null||door.Id!=id)return false;
            // Only the ghost may slam; any other member can only toggle the door.
            if(slam)return member.id==Net.GhostId&&SlamDoor(door); else return door.Toggle(member.position);
        }

        public bool HousePower => Electrical.mainOn && !Electrical.blown;
        /// <summary>
        /// A room lights only with main power and its bit set; room 3 tests bit value 8. Candles
        /// use a separate mask, limited to ids 0–29.
        /// </summary>
        public bool RoomLightOn(int room) => HousePower && (Electrical.rooms&(1<<room))!=0;
        public bool FlameLit(int id) => id>=0 && id<30 && (Electrical.flames&(1<<id))!=0;
        /// <summary>
        /// Fuse owner values: -1 means the fuse is lying in the house, a peer id means that peer
        /// carries it, and -2 means it has been installed. The result is the index of the fuse this
        /// peer carries, or -1.
        /// </summary>
        public int CarriedFuse(int peer) => Electrical.fuses==null ? -1 : System.Array.FindIndex(Electrical.fuses,f=>f.owner==peer);
        private void ResetElectrical()
        {
            Electrical=new ElectricalState(); FuseBlowCooldown=0; var fuses=new List<SpareFuse>();
            // One spare fuse is placed at each fuse origin, all starting with owner -1.
            for(int i=0;i<House.FuseOrigins.Count;i++) fuses.Add(new SpareFuse{id=i,position=House.FuseOrigins[i]}); Electrical.fuses=fuses.ToArray();
        }
        public HouseInteractable FocusHouse(Vector3 eye,Vector3 direction)
        {
            // RaycastAll gives hits in no set order, so they are sorted by distance first;
            // triggers are included so trigger-only interactables can be found.
            RaycastHit[] hits=Physics.RaycastAll(eye,direction,2.5f,~((1<<2)|(1<<27)|(1<<28)),QueryTriggerInteraction.Collide); System.Array.Sort(hits,(a,b)=>a.distance.CompareTo(b.distance));
            foreach(RaycastHit hit in hits) {
                HouseInteractable component=hit.collider.GetComponentInParent<HouseInteractable>();
                // A fuse is offered only while it is lying loose; a carried or installed fuse is
                // passed over, and the ray keeps going.
                if(component!=null) { if(component.Kind!=HouseUse.Fuse||(Electrical.fuses!=null&&component.Id<Electrical.fuses.Length&&Electrical.fuses[component.Id].owner==-1)) return component; }
                else if(!hit.collider.isTrigger)return null;
            }
            return null;
        }
        public HouseInteractable AimedHouse => Playing && !PlayerDead && !LocalPossessed && LocalHiding < 0 ? FocusHouse(view.transform.position,view.transform.forward) : null;
        private bool TryLocalHouseUse()
        {
            HouseInteractable target=AimedHouse; if(target==null)return false;
            // Target kind and id are packed as kind × 100 + id, which ExecuteHouseUse checks
            // against; offline the ghost is peer -999.
            if(Net.InMatch)Net.SendAction("houseUse",(int)target.Kind*100+target.Id);
            else UseHouse(GhostRole?-999:LocalActor.PeerId,target,view.transform.forward);
            view.GetComponent<FirstPersonHands>()?.Interact();
            return true;
        }
        public bool UseHouse(int peer,HouseInteractable target,Vector3 direction)
        {
            // Online the ghost is the peer whose id is the ghost's; offline it is the -999
            // sentinel.
            bool ghost=Net.InMatch?peer==Net.GhostId:peer==-999;
            Investigator actor=Team.Find(a=>a.PeerId==peer); NetMember member=Net.InMatch?Net.Members.Find(m=>m.id==peer):null;
            if(!Playing||Phase==Phase.Finished||target==null||(Possession.Active&&(ghost||peer==Possession.Victim))||(!ghost&&(actor==null||!actor.Alive||actor.Hiding>=0)))return false;
            Vector3 position=Net.InMatch?(member!=null?member.position:Vector3.zero):(ghost?GhostPosition:actor.Position);
            float eye=Net.InMatch?MemberEyeHeight(member):(ghost?1.6f:ActorEyeHeight(actor));
            // The target must be what this peer is actually facing from its own eye height, so
            // requests cannot reach objects out of view or past walls.
            if(FocusHouse(position+Vector3.up*eye,direction)!=target)return false;
            // The ghost cannot use fuses or the panel, and during the safe period cannot use
            // anything.
            if(ghost && (Ghost.Safe||target.Kind==HouseUse.Fuse||target.Kind==HouseUse.Panel))return false;
            if(target.Kind==HouseUse.Switch)
            {
                // Flipping a room switch costs the ghost 3 energy; investigators flip it for free.
                // Either way the room's bit is XOR-toggled.
                if(ghost && !Ghost.Spend(3))return false;
                Electrical.rooms^=1<<target.Id;HouseEvent("switch",target.transform.position);return true;
            }
            if(target.Kind==HouseUse.Candle)
            {
                bool wasLit=FlameLit(target.Id);
                // The ghost can only snuff a lit candle, for 3 energy; investigators can light or
                // snuff.
                if(ghost && (!wasLit || !Ghost.Spend(3)))return false;
                Electrical.flames^=1<<target.Id;HouseEvent(wasLit?"snuff":"lightCandle",target.transform.position);return true;
            }
            if(target.Kind==HouseUse.Fuse)
            {
                // A peer can carry one fuse at a time.
                if(target.Id<0||Electrical.fuses==null||target.Id>=Electrical.fuses.Length||CarriedFuse(peer)>=0)return false;
                SpareFuse fuse=Electrical.fuses[target.Id]; if(fuse.owner!=-1)return false;
                fuse.owner=peer;NoticeActor(actor,"Spare porcelain fuse pocketed. Hold E at the fuse panel to replace a blown fuse.");return true;
            }
            // Any other kind reaches the panel. While the fuse is blown, this only starts a repair
            // for a peer holding a fuse, and only when nobody else is repairing; TickElectrical
            // does the rest.
            if(Electrical.blown)
            {
                if(Electrical.repairPeer>=0&&Electrical.repairPeer!=peer)return false;
                if(CarriedFuse(peer)<0){NoticeActor(actor,"The main fuse is blown. Find a spare porcelain fuse in the house.");return false;}
                Electrical.repairPeer=peer;Electrical.repair=0;return true;
            }
            // With the fuse intact, the panel toggles main power.
            Electrical.mainOn=!Electrical.mainOn;HouseEvent("switch",FusePanelPosition);return true;
        }
        public bool ExecuteHouseUse(NetMember member,int encoded)
        {
            // Encoded values from 0 to 399 are accepted, which allows kind values 0–3.
            if(member==null||!member.alive||member.hiding>=0||encoded<0||encoded>=400)return false;
            Vector3 direction=Quaternion.Euler(member.pitch,member.yaw,0)*Vector3.forward;
            HouseInteractable target=FocusHouse(member.position+Vector3.up*MemberEyeHeight(member),direction); return target!=null&&encoded==(int)target.Kind*100+target.Id&&UseHouse(member.id,target,direction);
        }
        public bool BlowFuse()
        {
            // Blowing the fuse needs 45 power, the cooldown to be clear, and the ghost within 3 m
            // of the panel, measured from 1.35 m above its feet.
            if(!Playing||Phase==Phase.Finished||Ghost.Safe||Possession.Active||Electrical.blown||FuseBlowCooldown>0||Ghost.Power<45f||Vector3.Distance(GhostPosition+Vector3.up*1.35f,FusePanelPosition)>3)return false;
            Vector3 eye=GhostPosition+Vector3.up*1.4f;
            if(Physics.Linecast(eye,FusePanelPosition+Vector3.right*.15f,~((1<<2)|(1<<27)),QueryTriggerInteraction.Ignore))return false;
            if(!Ghost.Spend(18f))return false;
            Electrical.blown=true;Electrical.mainOn=false;
            // Any repair in progress is cancelled, and the 180-second cooldown starts.
            Electrical.repair=0;Electrical.repairPeer=-1;FuseBlowCooldown=180;
            HouseEvent("fuseBlow",FusePanelPosition);
            RewardInteraction(0,3,InteractionKind.Disturbance);
            Log("Main fuse burned out. Candles and investigators' flashlights remain independent.");
            return true;
        }
        private void HouseEvent(string kind,Vector3 point)
        {
            // Online the event is broadcast with index -1, which marks it as having no prop;
            // offline the sound plays locally.
            if(Net.InMatch)Net.Emit(kind,point,-1);else ElectricalPresentation.PlaySound(kind,point);
        }
        public void TickElectrical(float dt)
        {
            // Only the host or an offline game advances the repair, so clients never change the
            // shared state.
            if(Net.InMatch&&!Net.IsHost)return;
            FuseBlowCooldown=Mathf.Max(0,FuseBlowCooldown-dt);
            if(Electrical.repairPeer<0)return;
            Investigator actor=Team.Find(a=>a.PeerId==Electrical.repairPeer);
            NetMember member=Net.InMatch?Net.Members.Find(m=>m.id==Electrical.repairPeer):null;
            // Online, holding counts only if the member's repair flag is set and its last pose
            // arrived under 0.5 s ago, so a dropped client stops the repair.
            bool held=Net.InMatch?member!=null&&member.repairHeld&&Time.realtimeSinceStartup-member.lastPose<.5f:(actor==LocalActor&&RepairInputHeld);
            // Every condition is checked each tick. Any failure — moving more than 2.45 m from the
            // panel, losing sight of it, hiding or losing the fuse — resets progress to zero.
            if(!(Electrical.blown&&actor!=null&&actor.Alive&&actor.Hiding<0&&actor.PeerId!=Possession.Victim
                &&CarriedFuse(actor.PeerId)>=0&&held
                &&Vector3.Distance(actor.Position+Vector3.up*ActorEyeHeight(actor),FusePanelPosition)<2.45f
                &&!Physics.Linecast(actor.Position+Vector3.up*ActorEyeHeight(actor),FusePanelPosition+Vector3.right*.16f,~((1<<2)|(1<<27)),QueryTriggerInteraction.Ignore)))
            {Electrical.repairPeer=-1;Electrical.repair=0;return;}
            // Three seconds of continuous holding are needed, for example 180 frames at 60 fps.
            Electrical.repair+=dt;if(Electrical.repair<3)return;
            // The used fuse is marked -2, so FocusHouse never offers it again and it no longer
            // counts as carried.
            Electrical.fuses[CarriedFuse(actor.PeerId)].owner=-2;
            Electrical.blown=false;Electrical.mainOn=true;Electrical.repairPeer=-1;Electrical.repair=0;
            HouseEvent("powerRestore",FusePanelPosition);
            NoticeActor(actor,"Fresh fuse installed. House power restored; room switches still control individual lights.");
        }
        /// <summary>
        /// A local repair is held with E, or the development flag stands in for the key; it never
        /// counts while locked, playing the ghost, dead, possessed or hiding.
        /// </summary>
        private bool RepairInputHeld => (!Locked&&!GhostRole&&!PlayerDead&&!LocalPossessed&&LocalHiding<0)&&(Input.GetKey(KeyCode.E)||repairForDevelopment);
        public void RepairForDevelopment(bool held) { repairForDevelopment=held; }
    }
}
