/*
 * Handles the encounter side of the haunt: house interactions such as fuses, room switches and
 * candles, ghost aim and sight tests, the Banshee's marked quarry, wardrobe hiding and searching,
 * catches, seal rending, the finale ritual and the context hint strings. TickEncounter runs each
 * frame. It counts down shared timers, updates each investigator's stamina and noise, and gives
 * the chase its nearest visible target. Quarry, MarkLeft, Chase and Finale are shared state read
 * by sight, reward, catch and hint code. ResetEncounter replaces these with fresh values and
 * destroys the seal and altar visuals.
 */
using UnityEngine;

namespace Hauntfall
{
    public sealed partial class HauntGame : MonoBehaviour
    {
        /// <summary>
        /// Returns every fuse carried by the given peer to the world with owner -1. It casts down
        /// from 0.35 m above the drop point for up to 1.5 m and places the fuse 0.004 m above the
        /// hit, or at the point itself if nothing is hit. The cast ignores trigger colliders and
        /// layers 2 and 27. A null fuse list is a no-op.
        /// </summary>
        private void DropSpareFuse(int peer, Vector3 point)
        {
            if (Electrical.fuses == null) return;
            foreach (var fuse in Electrical.fuses)
                if (fuse.owner == peer) { fuse.owner = -1; RaycastHit hit; fuse.position = Physics.Raycast(point + Vector3.up * 0.35f, Vector3.down, out hit, 1.5f, ~((1 << 2) | (1 << 27)), QueryTriggerInteraction.Ignore) ? hit.point + Vector3.up * 0.004f : point; }
        }
        /// <summary>
        /// Lights not listed in CircuitRooms report 1. A listed light reports 0 only while its
        /// room's lights are off, so switching a room off dims just that circuit.
        /// </summary>
        public float CircuitLevel(Light light) { int room; return House.CircuitRooms.TryGetValue(light, out room) && !RoomLightOn(room) ? 0f : 1f; }

        /// <summary>
        /// Returns an empty string when nothing is aimed, and EncounterHint relies on that to fall
        /// through to door and role hints. A switch's state is bit Id of the Electrical.rooms mask.
        /// For example, rooms = 0b100 with Id 2 reads as on.
        /// </summary>
        public string HouseUseHint
        {
            get
            {
                var target = AimedHouse;
                if (target == null) return "";
                if (target.Kind == HouseUse.Switch)
                    return "E / " + ((Electrical.rooms & (1 << target.Id)) != 0 ? "Switch off" : "Switch on") + " room lights" + (HousePower ? "" : " · No mains power");
                if (target.Kind == HouseUse.Candle) return "E / " + (FlameLit(target.Id) ? (GhostRole ? "Blow out flame [3 energy]" : "Extinguish flame") : (GhostRole ? "Wick extinguished" : "Relight flame"));
                if (target.Kind == HouseUse.Fuse) return GhostRole ? "SPARE PORCELAIN FUSE" : "E / Pocket spare fuse";
                return GhostRole ? "FUSE PANEL / B burns main fuse [45 power required / 18 energy / 180s recovery]" :
                    Electrical.blown ? (CarriedFuse(LocalActor != null ? LocalActor.PeerId : -999) < 0 ? "MAIN FUSE BLOWN / Find a spare porcelain fuse" :
                        "HOLD E / Replace main fuse · " + Mathf.FloorToInt(Electrical.repair / 3f * 100f) + "%") : "E / Main power " + (HousePower ? "off" : "on");
            }
        }

        /// <summary>
        /// Returns false only when no lit candle is in focus. Once one is aimed it returns true
        /// even if nothing happens, so the press counts as used. Energy is spent only after the
        /// safe-period and possession checks pass, because of short-circuit evaluation.
        /// </summary>
        public bool SnuffNearbyFlame()
        {
            var target = FocusHouse(GhostPosition + Vector3.up * 1.6f, HouseAimDirection);
            if (target == null || target.Kind != HouseUse.Candle || !FlameLit(target.Id)) return false;
            var flame = House.Flames[target.Id];
            if (!Ghost.Safe && !Possession.Active && Ghost.Spend(4f))
            {
                // Clearing the flame's bit in the shared mask is what makes FlameLit report false
                // for this candle.
                Electrical.flames &= ~(1 << flame.Id);
                HouseEvent("snuff", flame.transform.position);
                // The reward needs a witness within 6 m and goes through RewardInteraction, so a
                // marked, isolated quarry can raise it.
                if (HasWitness(6f)) RewardInteraction(4f, 2f, InteractionKind.Disturbance);
                Log("The flame gutters out. Witnessed encounters still share the power reward limit.");
            }
            return true;
        }
        /// <summary>
        /// In a match this uses the ghost member's networked pitch and yaw, and falls back to world
        /// forward if that member is missing. Offline, a player ghost aims with the camera and an
        /// AI ghost uses GhostFacing.
        /// </summary>
        private Vector3 HouseAimDirection
        {
            get
            {
                if (Net.InMatch)
                {
                    var m = Net.Members.Find(x => x.id == Net.GhostId);
                    return Quaternion.Euler(m != null ? m.pitch : 0f, m != null ? m.yaw : 0f, 0f) * Vector3.forward;
                }
                return GhostRole ? view.transform.forward : GhostFacing;
            }
        }
        private Prop AimedProp()
        {
            var direction = HouseAimDirection;
            // Physics.RaycastAll does not return hits in order, so they are sorted by distance.
            // The 4.1 m ray starts at 1.6 m eye height and includes triggers so prop trigger
            // volumes can be picked.
            var hits = Physics.RaycastAll(GhostPosition + Vector3.up * 1.6f, direction, 4.1f, ~((1 << 2) | (1 << 27) | (1 << 28)), QueryTriggerInteraction.Collide);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            // Trigger colliders that belong to no Prop are passed over. The first solid collider
            // without a Prop ends the search.
            foreach (var hit in hits)
            {
                var prop = hit.collider.GetComponentInParent<Prop>();
                if (prop) return prop;
                // A neighbouring solid object can block line of sight before the targeted prop.
                if (!hit.collider.isTrigger) return null;
            }
            return null;
        }

        public Investigator LocalActor
        {
            get
            {
                // In a match this is the investigator whose PeerId matches the local id. Offline
                // it is Team[0], or null when playing the ghost. An empty team gives null because
                // the predicate never runs.
                return Team.Find(candidate => Net.InMatch ? candidate.PeerId == Net.LocalId : !GhostRole && candidate == Team[0]);
            }
        }

        /// <summary>
        /// These accessors read the networked member in a match and the local investigator offline.
        /// Without a source they default to -1 (not hiding), 100 stamina and not exhausted.
        /// </summary>
        public int LocalHiding { get { return Net.InMatch ? (Net.LocalMember != null ? Net.LocalMember.hiding : -1) : (LocalActor != null ? LocalActor.Hiding : -1); } }
        public float LocalSprint { get { return Net.InMatch ? (Net.LocalMember != null ? Net.LocalMember.sprintStamina : 100f) : (LocalActor != null ? LocalActor.SprintStamina : 100f); } }
        public bool LocalExhausted { get { return Net.InMatch ? (Net.LocalMember != null && Net.LocalMember.exhausted) : (LocalActor != null && LocalActor.Exhausted); } }
        /// <summary>
        /// Non-host clients use the flag received over the network. The host and offline play treat
        /// a hunt as in its warning phase while more than 18 seconds remain.
        /// </summary>
        public bool HuntWarning { get { return Net.InMatch && !Net.IsHost ? NetworkHuntWarning : (Ghost != null && Ghost.HuntLeft > 18f); } }
        public float GhostMoveSpeed
        {
            get
            {
                // Possession fixes the speed at 2.8. Otherwise ChaseState picks the speed from
                // whether a hunt is running, whether it is in warning, and whether the ghost is a
                // Banshee.
                return Possession.Active ? 2.8f : Chase.Speed(Ghost != null && Ghost.HuntLeft > 0f, HuntWarning, Ghost != null && Ghost.Profile.Kind == GhostKind.Banshee);
            }
        }
        /// <summary>
        /// Picks the highest seal bit among 4 and 2. Seals = 3 gives 1, and Seals = 1 or 0 gives 0.
        /// </summary>
        public int LastSeal { get { return (Finale.Seals & 4) != 0 ? 2 : (Finale.Seals & 2) != 0 ? 1 : 0; } }
        /// <summary>
        /// Rooms 1 and 5 use fixed x and z coordinates at the room's floor height plus 0.05. Other
        /// rooms offset from the room center. Any index other than 0 or 1 is treated as the third
        /// seal, and its offset depends on the side of x = 0 the room is on. For example, center
        /// (4, 0, 2) with index 2 gives (6.8, 0.05, -1.7).
        /// </summary>
        public Vector3 SealPosition(int index)
        {
            if (HauntRoom == 1 || HauntRoom == 5)
            {
                float x = index == 0 ? 5.2f : index == 1 ? 6.1f : 7.4f;
                float y = House.Rooms[HauntRoom].Center.y + 0.05f;
                float z = index == 0 ? -6.5f : index == 1 ? -2.3f : -7.7f;
                return new Vector3(x, y, z);
            }
            var center = House.Rooms[HauntRoom].Center;
            var offset = index == 0 ? new Vector3(-2.5f, 0.05f, -1.5f) :
                index == 1 ? new Vector3(0.6f, 0.05f, -2.5f) :
                center.x < 0f ? new Vector3(1.6f, 0.05f, -1.5f) : new Vector3(2.8f, 0.05f, -3.7f);
            return center + offset;
        }
        public Vector3 AltarPosition { get { return House.Rooms[HauntRoom].Center + new Vector3(0f, 0.05f, 1.3f); } }
        /// <summary>
        /// Points at the next seal until all seals are prepared, then at the altar, which sits 1.3
        /// m along +z from the room center.
        /// </summary>
        public Vector3 FinaleTarget { get { return Finale.Prepared ? AltarPosition : SealPosition(Finale.NextSeal); } }
        private void ResetEncounter()
        {
            // The helper resets run before fresh PossessionState, ChaseState and FinaleState
            // objects replace the old ones. Quarry -1 means no investigator is marked.
            stepPositions.Clear(); stepTimes.Clear(); ResetSpectralSenses(); ResetDeception(); ResetScares(); ResetObjectives(); Possession = new PossessionState(); Quarry = -1;
            MarkLeft = MarkCooldown = NoiseLeft = searchCooldown = 0f; Chase = new ChaseState(); Finale = new FinaleState();
            // Each seal visual is destroyed and the array is dropped, so the next finale setup
            // starts with none.
            if (sealVisuals != null) foreach (var v in sealVisuals) if (v) Destroy(v);
            if (altarVisual) Destroy(altarVisual); sealVisuals = null;
        }
        /// <summary>
        /// Points more than 1.3 m apart vertically never see each other, which treats different
        /// floors as blind. The line is cast 1.4 m above both points, ignoring layer 2 and
        /// triggers.
        /// </summary>
        private bool ClearSight(Vector3 from, Vector3 to) { return Mathf.Abs(from.y - to.y) < 1.3f && !Physics.Linecast(from + Vector3.up * 1.4f, to + Vector3.up * 1.4f, ~(1 << 2), QueryTriggerInteraction.Ignore); }
        /// <summary>
        /// Gives a yaw-only direction. An AI ghost faces the chase's last known position while
        /// Chase.Memory lasts, and the player's position after that.
        /// </summary>
        private Vector3 GhostFacing
        {
            get
            {
                if (Net.InMatch)
                {
                    var m = Net.Members.Find(x => x.id == Net.GhostId);
                    return Quaternion.Euler(0f, m != null ? m.yaw : 0f, 0f) * Vector3.forward;
                }
                return GhostRole ? rig.transform.forward : Horizontal((Chase.Memory > 0f ? Chase.LastKnown : PlayerPosition) - GhostPosition).normalized;
            }
        }
        private bool Sees(Investigator actor, float range = 12f)
        {
            var toward = actor.Position - GhostPosition;
            // Investigators within 1 m are seen from any direction. Farther ones must lie inside a
            // cone where the dot product exceeds 0.788, about 38 degrees either side of facing,
            // and must also have a clear line of sight.
            if (House.Inside(actor.Position) && actor.Alive && actor.Hiding < 0 && toward.magnitude < range &&
                (toward.sqrMagnitude < 1f || Vector3.Dot(GhostFacing, toward.normalized) > 0.788f)) return ClearActorSight(GhostPosition, actor);
            return false;
        }
        public void MarkQuarry()
        {
            // The checks run in a fixed order so the message names the first unmet condition.
            // Energy is spent last, only after a target is confirmed.
            if (Ghost.Profile.Kind != GhostKind.Banshee) { Log("Only the Banshee can mark a quarry."); return; }
            if (Ghost.Safe || Ghost.HuntLeft > 0f || MarkCooldown > 0f) { Log("Mark needs the safe period to end and its 25 second cooldown to recover."); return; }
            Investigator target = null;
            float nearest = 7f;
            // nearest shrinks with each closer match, so the closest visible investigator within 7
            // m wins.
            foreach (var a in Team) if (Sees(a, 7f) && Vector3.Distance(a.Position, GhostPosition) < nearest) { target = a; nearest = Vector3.Distance(a.Position, GhostPosition); }
            if (target == null) { Log("Face a visible investigator within 7m to mark them."); return; }
            if (!Ghost.Spend(6f)) { Log("Mark requires 6 energy and an available ability cooldown."); return; }
            // The mark lasts 45 s, the next mark waits 25 s, and SignalTime is set to 5.
            Quarry = target.PeerId; MarkLeft = 45f; MarkCooldown = 25f; SignalTime = 5f;
            if (Net.InMatch) { Net.Notice(Net.GhostId, target.Name + " is your quarry. Frighten them away from their teammates."); Net.Notice(target.PeerId, "You feel watched. Stay close to another investigator."); }
            else Log("QUARRY / " + target.Name + ". Isolate them for stronger interaction rewards.");
        }
        /// <summary>
        /// Keeps the marked quarry if they are alive, otherwise switches to the nearest living
        /// investigator. MarkLeft is set to the remaining hunt time so the mark lasts through the
        /// hunt. If no one is alive, Quarry becomes -1.
        /// </summary>
        private void LockQuarry()
        {
            if (Ghost.Profile.Kind != GhostKind.Banshee) return;
            var target = Team.Find(t => t.PeerId == Quarry && t.Alive);
            if (target == null) { float best = float.MaxValue; foreach (var a in Team) if (a.Alive && Vector3.Distance(a.Position, GhostPosition) < best) { best = Vector3.Distance(a.Position, GhostPosition); target = a; } }
            Quarry = target != null ? target.PeerId : -1; MarkLeft = Ghost.HuntLeft;
            if (Net.InMatch && target != null) Net.Notice(target.PeerId, "The hunt is focused on you. Break sight and hide; teammates are safe from contact this hunt.");
        }
        /// <summary>
        /// For a Banshee, this ends the hunt at once when the given id is the quarry, and clears
        /// the mark and the chase.
        /// </summary>
        private void EndQuarryHunt(int id) { if (Ghost.Profile.Kind == GhostKind.Banshee && Quarry == id) { Ghost.HuntLeft = 0f; Quarry = -1; MarkLeft = 0f; Chase.Reset(); } }

        private bool RewardInteraction(float energy, float power, InteractionKind kind)
        {
            var target = Team.Find(a => a.PeerId == Quarry && a.Alive);
            // The bonus applies only to a Banshee with an active mark whose living quarry is seen
            // within 6 m, with no other living, unhidden investigator within 4 m of them.
            bool qualifying = Ghost.Profile.Kind == GhostKind.Banshee && MarkLeft > 0f && target != null && Sees(target, 6f) &&
                !Team.Exists(a => a != target && a.Alive && a.Hiding < 0 && Vector3.Distance(a.Position, target.Position) < 4f);
            // A qualifying 4 energy / 2 power interaction pays 8 energy / 2.5 power.
            return Ghost.Reward(energy + (qualifying ? 4 : 0), power + (qualifying ? 0.5f : 0f), kind);
        }
        public HidingPlace NearestHiding(Vector3 position, float range = 1.8f) {
            HidingPlace nearest = null;
            // range is lowered to each closer entry, so the nearest entry strictly inside the
            // original range wins. The result is null if there is none.
            foreach (var place in House.HidingPlaces) { var d = Vector3.Distance(place.Entry, position); if (d < range) { range = d; nearest = place; } }
            return nearest;
        }
        private bool ToggleLocalHiding() { return LocalActor != null && ToggleHiding(LocalActor); }
        /// <summary>
        /// Returns false only when hiding does not apply: the actor is dead, is the possession
        /// victim, or has no wardrobe in range. Refusals that show a message still return true.
        /// </summary>
        public bool ToggleHiding(Investigator actor)
        {
            if (!actor.Alive || (Possession.Active && actor.PeerId == Possession.Victim)) return false;
            // Leaving is checked before the cooldown so a hidden actor can always get out.
            if (actor.Hiding >= 0) { ExitHiding(actor, false); return true; }
            if (actor.HideCooldown > 0f) { NoticeActor(actor, "Catch your breath before hiding again."); return true; }
            var place = NearestHiding(actor.Position, 1.8f); if (place == null) return false;
            if (Team.Exists(a => a.Alive && a.Hiding == place.Id)) { NoticeActor(actor, "This wardrobe is occupied."); return true; }
            if (!ClearSight(actor.Position, place.Entry)) { NoticeActor(actor, "Reach the front of the wardrobe first."); return true; }
            // The actor is moved inside with crouching and sprinting cleared, then synced so
            // clients see the move.
            actor.Crouching = false; actor.Hiding = place.Id; actor.Position = place.Inside; actor.Sprinting = false; SyncActorPosition(actor);
            NoticeActor(actor, "Hidden. Switch your flashlight off with F; E leaves the wardrobe.");
            return true;
        }
        private void NoticeActor(Investigator actor, string text) { if (Net.InMatch) Net.Notice(actor.PeerId, text); else Log(text); }
        /// <summary>
        /// In a match this updates the member record and sends a position correction to that peer.
        /// Offline, only the local actor's network position is set.
        /// </summary>
        private void SyncActorPosition(Investigator actor)
        {
            if (Net.InMatch) {
                var member = Net.Members.Find(n => n.id == actor.PeerId);
                if (member != null) { member.position = actor.Position; member.hiding = actor.Hiding; member.sprinting = false; member.holding = false; }
                Net.Correct(actor.PeerId, actor.Position);
            }
            else if (actor == LocalActor) SetLocalNetworkPosition(actor.Position);
        }
        private void ExitHiding(Investigator actor, bool forced)
        {
            // The place has to be read before Hiding is set to -1, because Hiding is its index.
            var place = House.HidingPlaces[actor.Hiding]; actor.Position = place.Entry; actor.Hiding = -1;
            // Being forced out gives 1.5 s of escape grace and a 4 s hide cooldown. Leaving by
            // choice gives 0.6 s and 1 s.
            actor.EscapeGrace = forced ? 1.5f : 0.6f; actor.HideCooldown = forced ? 4 : 1; place.Open(); SyncActorPosition(actor);
            if (Net.InMatch) Net.Emit("search", place.Entry, place.Id);
            if (forced) NoticeActor(actor, "FOUND / Sprint and break line of sight!");
        }
        /// <summary>
        /// Returns true once a place is within 2 m, even when blocked, during the safe period or on
        /// cooldown, so the press counts as used.
        /// </summary>
        public bool SearchHidingPlace()
        {
            var place = NearestHiding(GhostPosition, 2f); if (place == null) return false;
            if (!ClearSight(GhostPosition, place.Entry)) return true;
            if (Ghost.Safe) { Log("Searching is locked during the safe period."); return true; }
            if (searchCooldown > 0f) return true; searchCooldown = 2.5f; place.Open();
            var hiding = Team.Find(a => a.Alive && a.Hiding == place.Id);
            // In a match, ExitHiding already emits the search event when someone is found, so the
            // event is only emitted here for an empty wardrobe.
            if (hiding != null) ExitHiding(hiding, true);
            if (Net.InMatch) { if (hiding == null) Net.Emit("search", place.Entry, place.Id); }
            else HouseSoundscape.OneShot(DoorAudio.OpenClip, place.Entry + Vector3.up, 0.23f, 14f, 1f);
            return true;
        }
        public bool CanCatch(Investigator actor)
        {
            // All conditions must hold: inside the house, a hunt past its warning, a living actor
            // who is not hidden and has no escape grace, within 1.05 m with a clear line, and, for
            // a Banshee, only the quarry.
            if (House.Inside(actor.Position) && Ghost.HuntLeft > 0 && !HuntWarning && actor.Alive && actor.Hiding < 0 && actor.EscapeGrace <= 0 && (Ghost.Profile.Kind != GhostKind.Banshee || actor.PeerId == Quarry) && Vector3.Distance(actor.Position, GhostPosition) < 1.05f) return ClearActorSight(GhostPosition, actor);
            return false;
        }
        private void TickEncounter(float dt)
        {
            TickDeception(dt);
            TickSpectralSenses(dt);
            TickScares(dt);
            TickPossession(dt);
            searchCooldown = Mathf.Max(0f, searchCooldown - dt); MarkCooldown = Mathf.Max(0f, MarkCooldown - dt); NoiseLeft = Mathf.Max(0f, NoiseLeft - dt);
            // Outside hunts the mark runs down and the quarry is cleared when it expires. The
            // chase is reset every frame.
            if (Ghost.HuntLeft <= 0f) { MarkLeft = Mathf.Max(0f, MarkLeft - dt); if (MarkLeft <= 0f) Quarry = -1; Chase.Reset(); }
            Investigator intended = null; float best = 12f;
            foreach (var actor in Team)
            {
                actor.WaterCooldown = Mathf.Max(0f, actor.WaterCooldown - dt); actor.EscapeGrace = Mathf.Max(0f, actor.EscapeGrace - dt); actor.HideCooldown = Mathf.Max(0f, actor.HideCooldown - dt); actor.NoiseCooldown = Mathf.Max(0f, actor.NoiseCooldown - dt);
                // Sprinting drains 22 stamina per second, and anything else restores 14, clamped
                // to 0 to 100. Exhaustion starts at 0 and lifts at 25, which takes about 1.8 s of
                // recovery from empty.
                if (!actor.Alive) continue; actor.Sprinting = actor.Sprinting && !actor.Crouching && !actor.Exhausted && actor.SprintStamina > 0f && actor.Hiding < 0; actor.SprintStamina = Mathf.Clamp(actor.SprintStamina + ((actor.Sprinting && actor.Hiding < 0) ? -22f : 14f) * dt, 0f, 100f);
                if (actor.SprintStamina <= 0f) actor.Exhausted = true; else if (actor.SprintStamina >= 25f) actor.Exhausted = false;
                // In a match the networked flashlight flag counts. Offline, only the local actor's
                // flashlight counts.
                bool authoritativeFlashlight = Net.InMatch ? (Net.Members.Find(m => m.id == actor.PeerId) is NetMember n && n.flashlight) : (actor == LocalActor && flashlight.enabled);
                if (!Ghost.Safe && House.Inside(actor.Position)) {
                    // Noise is sprinting or a lit light inside a wardrobe, heard within 8 m on the
                    // same floor. A hidden actor's noise comes from the wardrobe entry. Each actor
                    // can make noise at most once per second.
                    bool makesNoise = actor.Sprinting || (actor.Hiding >= 0 && authoritativeFlashlight);
                    if (makesNoise && actor.NoiseCooldown <= 0 && Vector3.Distance(actor.Position, GhostPosition) < 8f && Mathf.Abs(actor.Position.y - GhostPosition.y) < 1.3f) { NoisePoint = actor.Hiding >= 0 ? House.HidingPlaces[actor.Hiding].Entry : actor.Position; NoiseLeft = 1.5f; actor.NoiseCooldown = 1f; Chase.Hear(NoisePoint); }
                }
                // best starts at 12, so the chase target is the nearest seen investigator within
                // 12 m. A Banshee only targets its quarry.
                if (Ghost.HuntLeft > 0f && (Ghost.Profile.Kind != GhostKind.Banshee || actor.PeerId == Quarry) && Sees(actor) && Vector3.Distance(actor.Position, GhostPosition) < best)
                { intended = actor; best = Vector3.Distance(actor.Position, GhostPosition); }
            }
            if (Ghost.HuntLeft > 0) Chase.Tick(dt, intended != null ? intended.PeerId : -1, intended != null ? intended.Position : Vector3.zero);
            if (GhostRole && !Net.InMatch) TickSabotage(dt, !Locked && Input.GetKey(KeyCode.G));
        }

        public void TickSabotage(float dt, bool holding)
        {
            // The seal is LastSeal, the highest prepared one. Rend must be held within 1.7 m with
            // a clear line, enough energy, integrity above 8 and no ability cooldown.
            bool ready = holding && !Ghost.Safe && Ghost.HuntLeft <= 0f && Ghost.Energy >= 12f && Ghost.Integrity > 8f &&
                Ghost.AbilityCooldown <= 0f && Vector3.Distance(GhostPosition, SealPosition(LastSeal)) < 1.7f && ClearSight(GhostPosition, SealPosition(LastSeal));
            var target = SealPosition(LastSeal);
            // Costs are charged only when Finale.Rend reports that the seal broke this tick.
            if (!Finale.Rend(dt, ready)) return;
            Ghost.Energy -= 12f; Ghost.Integrity -= 8f;
            Ghost.AbilityCooldown = 10f;
            if (Net.InMatch) { Net.Announce("A binding seal was torn apart. Repair it before resuming the chant."); Net.Emit("rend", target, -1); }
            else { Log("Seal shattered. It cost 12 energy and 8 integrity. Rend recovers in 20 seconds."); HouseSoundscape.OneShot(shriek, target + Vector3.up * 0.2f, 0.5f, 14f, 1f); }
        }

        private void FrightenFinale() {
            // Needs a living, unhidden investigator within 4 m of the ghost, in clear sight,
            // standing within 1.5 m of the finale target, while chant or seal work is in progress.
            if (Team.Exists(a => a.Alive && a.Hiding < 0 && Vector3.Distance(a.Position, GhostPosition) < 4f && ClearSight(GhostPosition, a.Position) && Vector3.Distance(a.Position, FinaleTarget) < 1.5f) && (Finale.Chant > 0f || Finale.SealWork > 0f)) {
                Finale.Frighten();
                if (Net.InMatch) Net.Announce("Manifestation broke the ritualists' concentration!"); else Log("Concentration broken: four seconds lost.");
            }
        }

        public void TickFinale(float dt, Investigator worker, bool holding, int rite)
        {
            // The worker needs the ritual kit, must stand within 1.4 m of the target, and must be
            // alive, unhidden and not possessed. The investigation must be ready with at least two
            // findings, outside the safe period and hunts.
            bool ready = Investigation.Ready && Found.Count >= 2 && worker != null && worker.Alive && worker.Hiding < 0 && worker.PeerId != Possession.Victim && OwnsTool(worker.PeerId, Tool.RitualKit) &&
                holding && !Ghost.Safe && Phase != Phase.Hunt && Vector3.Distance(worker.Position, FinaleTarget) < 1.4f;
            // The rite index is compared to the ghost kind's enum value. A wrong rite is only
            // counted while no disruption is running.
            bool correctRite = rite == (int)Ghost.Profile.Kind; bool wrong = ready && !correctRite && Finale.Disrupted <= 0f;
            if (wrong) {
                Finale.SealWork += dt;
                // After SealSeconds of a wrong rite, the seals are rejected, ritual progress is
                // zeroed and the ghost is notified of the failed rite.
                if (Finale.SealWork >= FinaleState.SealSeconds) { Finale.Reject(); RitualProgress = 0f; Ghost.FailedRite();
                    if (Net.InMatch) Net.Announce("WRONG RITE / Seals collapsed and the entity gained power."); else Log("WRONG RITE / The entity is empowered. Check your journal."); }
                // Returning here keeps a wrong rite from ever advancing the real seal or chant
                // progress.
                return;
            }
            // Passes the next seal index while preparing, or -1, and a chant flag once prepared.
            Finale.Tick(dt, ready && !Finale.Prepared ? Finale.NextSeal : -1, ready && Finale.Prepared, Phase == Phase.Hunt);
            RitualProgress = Finale.Chant;
            if (Finale.Complete) Finish(false, "Three binding seals held while investigators completed the banishment chant.");
        }

        /// <summary>
        /// Hints follow a fixed priority: house use, aimed door, slam door, ghost role hints, then
        /// investigator states from possession down to wardrobes.
        /// </summary>
        public string EncounterHint
        {
            get
            {
                var target = AimedDoor; var slam = AimedSlamDoor;
                if (HouseUseHint != "") return HouseUseHint;
                if (target != null) return "E / " + (target.IsOpen ? "Close " : "Open ") + target.Label + (GhostRole && target.IsOpen && !Possession.Active ? " · F slam [4 energy]" : "");
                if (slam != null) return "F / Slam " + slam.Label + " [4 energy] · Keep the threshold clear";
                if (GhostRole)
                {
                    if (Possession.Active) return "POSSESSING / " + Mathf.CeilToInt(Possession.Left) + "s · 5 release · Holy water can expel you.";
                    var quarry = Team.Find(a => a.PeerId == Quarry);
                    return (Ghost.Profile.Kind == GhostKind.Banshee ? "4 mark [6 energy] · QUARRY: " + (quarry != null ? quarry.Name : "none") + "  " : "") + (
                        HuntWarning ? "WARNING / Investigators have four seconds to escape." :
                        Ghost.HuntLeft > 0f ? (Chase.HasSight ? "PURSUIT / Visible target: chase speed. E searches wardrobes." : "SEARCH / Sight lost: moving slowly. E searches wardrobes.") :
                        Finale.Seals != 0 ? "G hold at a lit seal to rend [12 energy / 8 integrity] · E search" : "E searches wardrobes · Hold G at a prepared seal to rend.");
                }
                if (LocalPossessed) return "THE HOURGLASS IS DRAINING / Your teammates can free you with holy water.";
                if (PlayerDead) return Hint;
                if (ObjectiveHint != "") return ObjectiveHint;
                // Outside the house, the camp hint takes precedence over the hiding and finale
                // hints below.
                if (!House.Inside(PlayerPosition)) return "FIELD CAMP / 1–6 select tools · Enter the front door · The ghost cannot leave the house.";
                if (LocalHiding >= 0) return "HIDDEN / " + (flashlight.enabled ? "Light is leaking! F switches it off." : "Stay dark and listen.") + " E leaves; the ghost can search.";
                if (HuntWarning) return "HUNT WARNING / Break sight. E at a wardrobe to hide; F switches off your light.";
                if (Investigation.Ready) return Finale.Prepared ? "FINAL CHANT / Tool 5 + hold R at the central altar. Manifestations can interrupt." :
                    "PREPARE SEAL " + (Finale.NextSeal + 1) + " / Tool 5 + hold R at the numbered glowing seal.";
                if (AimedEquipment != null) return "E take " + ((Tool)AimedEquipment.tool).ToString() + " · " + CarriedCount(LocalEquipmentMask) + " / 3 carried · Q drop selected tool";
                if (NearestHiding(PlayerPosition) != null) return "E hides in this wardrobe · Switch your light off once inside.";
                return Hint;
            }
        }
    }
}
