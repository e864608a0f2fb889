/*
 * Runs the cooperative ward objectives, body possession and holy water, ghost scares, and the
 * ghost's heat sight and door phasing. Only the host, or an offline game, advances objectives or
 * casts scares: TickObjectives uses ObjectiveStation and CooperativeHeld to decide who is working,
 * then raises or drains the survey and keepsake meters and pays out through CompleteObjective.
 * Possession runs BeginPossession, then TickPossession each frame, then EndPossession, which
 * UseHolyWater can trigger early with expelled set. CastScare checks placement with ScareSpace and
 * ScarePath, spends energy, starts both cooldowns, then either emits the cue over the network or
 * hands it to PlayScare.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Hauntfall
{
    public sealed partial class HauntGame : MonoBehaviour
    {
        /// <summary>
        /// Holds the last cue that passed every check in CastScare; ResetScares sets it back to
        /// null.
        /// </summary>
        public ScareCue LastScare { get; private set; }

        /// <summary>
        /// With no rig this is the world origin, so station and hint lookups then test the origin.
        /// </summary>
        public Vector3 PlayerPosition { get { return rig != null ? rig.transform.position : Vector3.zero; } }

        /// <summary>
        /// Returns the first of the four stations that the point is at, or -1. A point counts when
        /// it is within 0.45 vertically, so on the same floor, and within 1.25m, and a line from
        /// 1.4m above it to a spot 0.75 forward and 1.1 up from the station is not blocked. Layers
        /// 2 and 27 and triggers are ignored. Example: 1m away with a 0.1 height gap gives a
        /// distance of about 1.005, so it qualifies if the line is clear.
        /// </summary>
        public int ObjectiveStation(Vector3 point)
        {
            for (int i = 0; i < 4; i++)
                if (Mathf.Abs(point.y - ObjectivePositions[i].y) < 0.45f && Vector3.Distance(point, ObjectivePositions[i]) < 1.25f &&
                    !Physics.Linecast(point + Vector3.up * 1.4f, ObjectivePositions[i] + Vector3.forward * 0.75f + Vector3.up * 1.1f, ~(1 << 2 | 1 << 27), QueryTriggerInteraction.Ignore)) return i;
            return -1;
        }

        /// <summary>
        /// An actor who is dead, hiding, or the possession victim never counts as holding the
        /// action. In a match the flag only counts if the host saw it refreshed within the last
        /// 0.5s of real time, so a held flag lapses when updates stop. Offline, AI actors use their
        /// Cooperating flag and the local player uses the live input.
        /// </summary>
        bool CooperativeHeld(Investigator actor)
        {
            if (!actor.Alive || actor.Hiding >= 0 || (Possession.Active && actor.PeerId == Possession.Victim)) return false;
            if (Net.InMatch)
            {
                // Find returns null when no member has this id, and the next line then treats the
                // actor as not holding.
                NetMember member = Net.Members.Find(delegate(NetMember m) { return m.id == actor.PeerId; });
                return member != null && member.cooperating && Time.realtimeSinceStartup - member.cooperateAt < 0.5f;
            }
            if (actor != LocalActor) return actor.Cooperating;
            return ObjectiveInputHeld;
        }

        /// <summary>Accrue shared ward work. Only the round owner ticks.</summary>
        public void TickObjectives(float dt)
        {
            // Clients in a match return here. Clamping dt means a long frame stall adds at most
            // one second of progress.
            if (!Playing || Phase == Phase.Finished || (Net.InMatch && !Net.IsHost)) return;
            dt = Mathf.Clamp(dt, 0, 1);
            // The relay and ground timers count down on every owner tick, even when the early
            // return below blocks progress.
            Objectives.relayLeft = Mathf.Max(0, Objectives.relayLeft - dt);
            Objectives.groundLeft = Mathf.Max(0, Objectives.groundLeft - dt);
            // The live flags are rebuilt from nothing each tick. If the next line returns, they
            // stay false and the meters neither grow nor decay.
            Objectives.campLive = Objectives.fieldLive = Objectives.lowerLive = Objectives.upperLive = false;
            if (Ghost.Safe || Ghost.HuntLeft > 0 || Found.Count < 1) return;
            foreach (Investigator actor in Team)
            {
                if (!CooperativeHeld(actor)) continue;
                int station = ObjectiveStation(actor.Position);
                // Camp needs no tool. The field and upper stations need an EMF meter, and the
                // lower one needs a ritual kit. Station 2 needs anchor flame 0 lit and station 3
                // needs flame 1. The |= lets any one qualifying actor set a flag.
                if (station == 0) Objectives.campLive = true;
                else if (station == 1) Objectives.fieldLive |= OwnsTool(actor.PeerId, Tool.EMFMeter);
                else if (station == 2) Objectives.lowerLive |= OwnsTool(actor.PeerId, Tool.RitualKit) && FlameLit(House.AnchorFlames[0]);
                else if (station == 3) Objectives.upperLive |= OwnsTool(actor.PeerId, Tool.EMFMeter) && FlameLit(House.AnchorFlames[1]);
            }
            // A lone investigator arms a substitute partner by holding at camp or at the lower
            // station for 4 unbroken seconds. This sets a 75s relay or a 45s ground timer. Letting
            // go resets the charge to 0. While the hold continues, the timer is set back to its
            // full value every tick.
            if (LoneInvestigator)
            {
                Objectives.relayCharge = Objectives.campLive ? Mathf.Min(4, Objectives.relayCharge + dt) : 0;
                Objectives.groundCharge = Objectives.lowerLive ? Mathf.Min(4, Objectives.groundCharge + dt) : 0;
                if (Objectives.relayCharge >= 4) Objectives.relayLeft = 75;
                if (Objectives.groundCharge >= 4) Objectives.groundLeft = 45;
            }
            else Objectives.relayCharge = Objectives.groundCharge = Objectives.relayLeft = Objectives.groundLeft = 0;
            // The survey needs someone at the field station with EMF, plus a partner at camp or an
            // armed relay. The meter gains dt when live and loses 2·dt otherwise, within
            // 0..ObjectiveSeconds. Example: after 6s of progress, a 2s lapse leaves 2s.
            if (!Objectives.surveyDone)
            {
                bool live = Objectives.fieldLive && (Objectives.campLive || (LoneInvestigator && Objectives.relayLeft > 0));
                Objectives.survey = Mathf.Clamp(Objectives.survey + (live ? dt : -dt * 2), 0, ObjectiveSeconds);
                // The done flag is set before CompleteObjective, so the credit is paid only once.
                if (Objectives.survey >= ObjectiveSeconds) { Objectives.surveyDone = true; CompleteObjective("Resonance survey recorded"); }
            }
            // The binding needs two clues and both candles. Flame 1 is already part of upperLive,
            // and flame 0 is checked here as well as in lowerLive.
            if (!Objectives.bindingDone && Found.Count >= 2)
            {
                bool live = Objectives.upperLive && FlameLit(House.AnchorFlames[0]) && (Objectives.lowerLive || (LoneInvestigator && Objectives.groundLeft > 0));
                Objectives.binding = Mathf.Clamp(Objectives.binding + (live ? dt : -dt * 2), 0, ObjectiveSeconds);
                if (Objectives.binding >= ObjectiveSeconds) { Objectives.bindingDone = true; CompleteObjective("Paired keepsake study completed"); }
            }
        }

        /// <summary>
        /// Gives the ward credit, then picks where to signal by the name prefix: a "Resonance" name
        /// uses station 1, any other name uses station 3. In a match it announces and emits the
        /// event and returns; offline it logs and plays the radio clip 0.9m above the station.
        /// </summary>
        void CompleteObjective(string name)
        {
            Investigation.Credit(ObjectiveWardCredit);
            string text = name + " / 60 seconds of ward preparation gained.";
            if (Net.InMatch)
            {
                Net.Announce(text);
                Net.Emit("objectiveComplete", ObjectivePositions[name.StartsWith("Resonance") ? 1 : 3], -1);
                return;
            }
            Log(text);
            HouseSoundscape.OneShot(HouseSoundscape.Clip("Radio"), ObjectivePositions[name.StartsWith("Resonance") ? 1 : 3] + Vector3.up * 0.9f, 0.16f, 10, 1.15f);
        }
        public string ObjectiveSummary
        {
            get
            {
                // Percentages are floored, so a meter 99.9% full still reads 99% until the done
                // flag is set.
                string survey = Objectives.surveyDone ? "RECORDED" : Mathf.FloorToInt(Objectives.survey / ObjectiveSeconds * 100) + "%";
                string keepsake = Objectives.bindingDone ? "COMPLETE" : Mathf.FloorToInt(Objectives.binding / ObjectiveSeconds * 100) + "%";
                return "SURVEY " + survey + "   KEEPSAKES " + keepsake;
            }
        }
        public string ObjectiveHint
        {
            get
            {
                // Ghost players, dead, possessed or hiding players, and anyone away from a station
                // get an empty hint.
                if (GhostRole || PlayerDead || LocalPossessed || LocalHiding >= 0) return "";
                int station = ObjectiveStation(PlayerPosition);
                if (station < 0) return "";
                // The checks run in order: protection period, candle, clue count, completion, then
                // the instructions for that station.
                if (Ghost.Safe) return ObjectiveNames[station] + " / Protected during the first minute.";
                // Station 2 maps to anchor flame 0 and station 3 to flame 1.
                if (station >= 2 && !FlameLit(House.AnchorFlames[station - 2])) return "Relight the keepsake candle with E before studying it.";
                // One clue for stations 0 and 1 and two for stations 2 and 3, the same thresholds
                // TickObjectives uses.
                if (Found.Count < (station < 2 ? 1 : 2)) return ObjectiveNames[station] + " / First record " + (station < 2 ? "one clue." : "two clues.");
                if ((station < 2 && Objectives.surveyDone) || (station >= 2 && Objectives.bindingDone)) return ObjectiveNames[station] + " / COMPLETE · 60s ward credit earned";
                string action;
                switch (station)
                {
                    case 0: action = LoneInvestigator ? "Hold C for 4s to arm a 75s recording relay; then visit the library." : "Hold C while your teammate reads the library array with an EMF meter."; break;
                    case 1: action = "Carry EMF · Hold C for 12s while the camp relay is active."; break;
                    case 2: action = LoneInvestigator ? "Carry ritual kit · Hold C for 4s to seal the family letters; study the nursery music box within 45s." : "Carry ritual kit · Hold C to seal the family letters while a teammate studies the nursery music box with EMF."; break;
                    default: action = "Carry EMF · Hold C for 12s while a teammate seals the family letters. Keep both candles lit."; break;
                }
                return ObjectiveNames[station] + " / " + action;
            }
        }

        /// <summary>
        /// Runs only offline while the local player is the ghost, so AI investigators can work the
        /// objectives. Cooperating is cleared first, so any false return also stops the actor
        /// holding. Only the first two living investigators in Team order get a station.
        /// </summary>
        public bool AIObjectiveAssignment(Investigator actor, out Vector3 target)
        {
            target = Vector3.zero;
            actor.Cooperating = false;
            if (Net.InMatch || !GhostRole || Found.Count < 1 || Ghost.Safe || Ghost.HuntLeft > 0 || Team.FindAll(delegate(Investigator a) { return a.Alive; }).Count < 2) return false;
            // The slot is the actor's index among living investigators, so it shifts when an
            // earlier teammate dies.
            int slot = Team.FindAll(delegate(Investigator a) { return a.Alive; }).IndexOf(actor);
            if (slot < 0 || slot > 1) return false;
            // While the survey is open, slot 0 goes to the field (1) and slot 1 to camp (0). After
            // that, with two clues, slot 0 goes to the lower station (2) and slot 1 to the upper
            // (3). Example: survey done and two clues, so slot 1 gets station 3.
            int station = !Objectives.surveyDone ? (slot == 0 ? 1 : 0) : (!Objectives.bindingDone && Found.Count >= 2 ? (slot == 0 ? 2 : 3) : -1);
            if (station < 0) return false;
            target = ObjectivePositions[station];
            // The actor only holds once ObjectiveStation resolves its own position to the assigned
            // station.
            actor.Cooperating = ObjectiveStation(actor.Position) == station;
            return true;
        }

        public bool LocalPossessed { get { return Possession.Active && LocalActor != null && LocalActor.PeerId == Possession.Victim; } }
        /// <summary>
        /// Returns 0 when there is no local actor.
        /// </summary>
        public int LocalWater { get { Investigator a = LocalActor; return a != null ? a.HolyWater : 0; } }
        /// <summary>
        /// Picks the nearest investigator strictly within 4m who is in sight, not hiding, and has
        /// no escape grace left. It spends power and energy, cancels manifestation, and sets a 5s
        /// ability cooldown. The start point is kept so EndPossession can return the ghost there.
        /// </summary>
        public void BeginPossession()
        {
            if (!Possession.CanBegin(Ghost)) { Log("Possession: Wraith/Revenant, 55 power, 30 energy, clear sight within 4m, and no hunt."); return; }
            Investigator target = null; float best = 4;
            foreach (Investigator actor in Team) if (Sees(actor, 4) && actor.Hiding < 0 && actor.EscapeGrace <= 0 && Vector3.Distance(actor.Position, GhostPosition) < best) { target = actor; best = Vector3.Distance(actor.Position, GhostPosition); }
            if (target == null) { Log("Face an exposed investigator within 4m to possess them."); return; }
            Ghost.Power -= PossessionState.PowerCost; Ghost.Energy -= PossessionState.EnergyCost; Ghost.ManifestLeft = 0; Ghost.AbilityCooldown = 5;
            Possession.Origin = GhostPosition; Possession.Victim = target.PeerId; Possession.Left = PossessionState.Duration;
            target.Sprinting = false; target.Hiding = -1;
            // The ghost's position jumps into the victim's body. In a match the ghost and victim
            // action flags are cleared, and the ghost's position is corrected on the network.
            GhostPosition = target.Position;
            if (Net.InMatch)
            {
                NetMember ghostMember = Net.Members.Find(delegate(NetMember m) { return m.id == Net.GhostId; });
                ghostMember.position = target.Position; ghostMember.credit = 0; ghostMember.holding = ghostMember.rending = false;
                NetMember victimMember = Net.Members.Find(delegate(NetMember m) { return m.id == target.PeerId; });
                victimMember.holding = victimMember.rending = victimMember.sprinting = false;
                Net.Correct(Net.GhostId, ghostMember.position); Net.Notice(target.PeerId, "Your body is possessed. Watch the television; the hourglass measures your return.");
            }
            else if (GhostRole) SetLocalNetworkPosition(target.Position);
            Log("Possession begun. Move their body; 5 releases it. Holy water can expel you.");
        }
        /// <summary>
        /// The early return needs both no active possession and no recorded victim, so leftover
        /// victim state is still cleaned up. The victim gets 2s of escape grace, which
        /// BeginPossession checks to stop an instant re-possession.
        /// </summary>
        public void EndPossession(bool expelled = false)
        {
            if (!Possession.Active && Possession.Victim < 0) return;
            Investigator target = Team.Find(delegate(Investigator a) { return a.PeerId == Possession.Victim; });
            if (target != null) { target.EscapeGrace = 2; target.Sprinting = false; if (target.Body != null) target.Body.SetActive(true); }
            Possession.Victim = -1; Possession.Left = 0; Possession.Cooldown = PossessionState.Recovery;
            // The ghost goes back to its clamped start point. Expulsion also costs 15 energy,
            // floored at 0, and doubles the ability cooldown to 10s.
            GhostPosition = House.ClampPosition(Possession.Origin, true);
            Ghost.AbilityCooldown = expelled ? 10 : 5; if (expelled) Ghost.Energy = Mathf.Max(0, Ghost.Energy - 15);
            if (Net.InMatch)
            {
                NetMember ghostMember = Net.Members.Find(delegate(NetMember m) { return m.id == Net.GhostId; });
                ghostMember.position = GhostPosition; ghostMember.credit = 0; Net.Correct(ghostMember.id, GhostPosition);
                if (target != null) Net.Correct(target.PeerId, target.Position);
                Net.Announce(expelled ? "Holy water expelled the possessing entity." : "The possession broke. Their body is their own again.");
                // The match branch returns here, so the local Log below runs offline only.
                return;
            }
            else if (GhostRole) SetLocalNetworkPosition(GhostPosition);
            else if (target == LocalActor) SetLocalNetworkPosition(target.Position);
            Log(expelled ? "Holy water expelled the possessing entity." : "The hourglass emptied. Control restored.");
        }
        /// <summary>
        /// The cooldown ticks and holy water refills run every call, even with no possession.
        /// Anyone outside the house is set back to 3 doses.
        /// </summary>
        void TickPossession(float dt)
        {
            Possession.Cooldown = Mathf.Max(0, Possession.Cooldown - dt);
            foreach (Investigator actor in Team) if (!House.Inside(actor.Position)) actor.HolyWater = 3;
            if (!Possession.Active) return;
            Investigator target = Team.Find(delegate(Investigator a) { return a.PeerId == Possession.Victim; });
            // Ends the possession if the victim is gone or dead, or the round has finished.
            if (target == null || !target.Alive || Phase == Phase.Finished) { EndPossession(); return; }
            if (Net.InMatch)
            {
                NetMember ghostMember = Net.Members.Find(delegate(NetMember m) { return m.id == Net.GhostId; });
                NetMember targetMember = Net.Members.Find(delegate(NetMember m) { return m.id == target.PeerId; });
                // In a match the victim's body copies the ghost member's clamped position, crouch,
                // yaw and pitch.
                target.Position = House.ClampPosition(ghostMember.position, true);
                targetMember.crouching = ghostMember.crouching; target.Crouching = ghostMember.crouching;
                targetMember.position = target.Position; targetMember.yaw = ghostMember.yaw; targetMember.pitch = ghostMember.pitch;
                targetMember.sprinting = targetMember.holding = targetMember.rending = false;
            }
            else if (GhostRole)
            {
                // With an offline ghost player, the body follows the local rig.
                target.Crouching = LocalCrouching;
                target.Position = House.ClampPosition(PlayerPosition, true);
            }
            else
            {
                // Otherwise the body walks toward the room after HauntRoom at 2.8, wrapping over 8
                // rooms (room 7 leads to room 0), and the ghost position follows it.
                target.Position = House.ClampPosition(Navigate(target.Position, House.Rooms[(HauntRoom + 1) % 8].Center, 2.8f, dt), true);
                GhostPosition = target.Position; SetLocalNetworkPosition(target.Position);
            }
            // The body is hidden for the ghost player, who is steering it.
            if (target.Body != null) { target.Body.transform.position = target.Position; target.Body.SetActive(!GhostRole); }
            // Time is taken off after movement, and EndPossession runs once Left reaches 0.
            Possession.Left -= dt; if (Possession.Left <= 0) EndPossession();
        }
        /// <summary>
        /// Spawns 12 thin spheres within 0.4m of a point 1m up and removes their colliders. Each
        /// sphere is destroyed after 0.3s and the shared material after 0.4s, so the material
        /// outlives them.
        /// </summary>
        public void WaterSplash(Vector3 position)
        {
            Material mat = House.Mat("Blessed water droplets", new Color(0.4f, 0.8f, 0.9f), 0.3f);
            for (int i = 0; i < 12; i++)
            {
                GameObject drop = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                drop.transform.position = position + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.4f;
                drop.transform.localScale = new Vector3(0.018f, 0.07f, 0.018f); drop.GetComponent<Collider>().enabled = false;
                UnityEngine.Object.Destroy(drop.GetComponent<Collider>()); drop.GetComponent<Renderer>().sharedMaterial = mat; UnityEngine.Object.Destroy(drop, 0.3f);
            }
            UnityEngine.Object.Destroy(mat, 0.4f);
            if (audioSource != null) audioSource.PlayOneShot(hum, 0.35f);
        }
        /// <summary>
        /// Returns true when something happened, a refill or a splash. Outside the house it refills
        /// instead of splashing.
        /// </summary>
        public bool UseHolyWater(Investigator user, Vector3 facing)
        {
            if (user == null || !user.Alive || user.Hiding >= 0 || user.PeerId == Possession.Victim) return false;
            if (!House.Inside(user.Position)) { user.HolyWater = 3; NoticeActor(user, "Holy water refilled: 3 doses. Select 6 and E to splash."); return true; }
            if (user.WaterCooldown > 0) return false;
            if (user.HolyWater <= 0) { NoticeActor(user, "Holy water empty. Refill at the field camp."); return false; }
            // A dose is spent and the 2s cooldown starts even if nothing is expelled.
            user.HolyWater--; user.WaterCooldown = 2;
            Investigator target = Team.Find(delegate(Investigator a) { return a.PeerId == Possession.Victim; });
            // A direct hit needs an active possession, the victim within 3m, a facing dot above
            // 0.65 (about 49 degrees), and clear sight.
            bool direct = Possession.Active && target != null && Vector3.Distance(user.Position, target.Position) < 3 && Vector3.Dot(facing.normalized, (target.Position - user.Position).normalized) > 0.65f && ClearSight(user.Position, target.Position);
            if (Net.InMatch) Net.Emit("water", user.Position + facing, -1);
            else WaterSplash(user.Position + facing);
            if (direct) EndPossession(true);
            else NoticeActor(user, "Holy water splashed. No entity expelled.");
            return true;
        }
        public string ScareDescription
        {
            get
            {
                // The indices match the kinds in CastScare: 0 doorway watcher, 1 crossing, 2
                // presence behind a target, 3 knocking, 4 fading lights, 5 levitating prop.
                return SelectedScare == 0 ? "Face a nearby doorway; an apparition watches from its threshold." :
                       SelectedScare == 1 ? "Face clear floor; an apparition walks across your aim." :
                       SelectedScare == 2 ? "Face an exposed investigator; only they see a presence behind them." :
                       SelectedScare == 3 ? "Face a nearby door; a deliberate knocking pattern answers." :
                       SelectedScare == 4 ? "Face a room; its lights fade before a breath in the dark." :
                       "Face a loose object; it rises, turns, then falls.";
            }
        }
        void ResetScares()
        {
            // Clears all six repeat timers as well as the shared cooldown.
            ScareCooldown = 0; SelectedScare = 0; LastScare = null; Array.Clear(ScareRepeats, 0, 6);
            ScarePresentation.Clear();
            foreach (Prop p in House.Props) p.ResetHaunt();
        }
        void TickScares(float dt)
        {
            ScareCooldown = Mathf.Max(0, ScareCooldown - dt);
            for (int i = 0; i < 6; i++) ScareRepeats[i] = Mathf.Max(0, ScareRepeats[i] - dt);
        }
        void ScareInput(bool network)
        {
            // Adding 5 modulo 6 steps back one without going negative, so 0 becomes 5.
            if (Input.GetKeyDown(KeyCode.Alpha8)) SelectedScare = (SelectedScare + 5) % 6;
            if (Input.GetKeyDown(KeyCode.Alpha9)) SelectedScare = (SelectedScare + 1) % 6;
            if (Input.GetKeyDown(KeyCode.T))
            {
                // In a match the choice goes to the host as an action rather than being cast here.
                if (network) Net.SendAction("scare", SelectedScare); else CastScare(SelectedScare);
            }
        }

        /// <summary>
        /// The point must be inside the house and have floor between 0.3 above and 0.3 below it.
        /// That floor must lie within 0.1 of the storey height, and a 0.27m capsule from 0.35 to
        /// 1.65m up must be empty. Layers 2, 27 and 28 and triggers are ignored.
        /// </summary>
        public bool ScareSpace(Vector3 point)
        {
            RaycastHit floor;
            return House.Inside(point) && Physics.Raycast(point + Vector3.up * 0.3f, Vector3.down, out floor, 0.6f, ~(1 << 2 | 1 << 27 | 1 << 28), QueryTriggerInteraction.Ignore) &&
                Mathf.Abs(floor.point.y - House.FloorHeight(point.y)) < 0.1f && !Physics.CheckCapsule(point + Vector3.up * 0.35f, point + Vector3.up * 1.65f, 0.27f, ~(1 << 2 | 1 << 27 | 1 << 28), QueryTriggerInteraction.Ignore);
        }
        bool ScarePath(Vector3 from, Vector3 to)
        {
            // Both ends must be valid scare spaces, and the same capsule swept from one to the
            // other must hit nothing.
            return ScareSpace(from) && ScareSpace(to) && !Physics.CapsuleCast(from + Vector3.up * 0.35f, from + Vector3.up * 1.65f, 0.27f, (to - from).normalized, (to - from).magnitude, ~(1 << 2 | 1 << 27 | 1 << 28), QueryTriggerInteraction.Ignore);
        }

        public bool CastScare(int kind)
        {
            if (kind < 0 || kind >= 6) return false;
            // Only the host, or an offline game, casts. Clients send the action instead.
            if (!Playing || Phase == Phase.Finished || (Net.InMatch && !Net.IsHost)) return false;
            if (Ghost.Safe || Ghost.HuntLeft > 0 || Possession.Active || Ghost.Power < 18 || ScareCooldown > 0 || ScareRepeats[kind] > 0)
            { Log("Scares need 18 power, no hunt or possession, and recovered 24s / 90s cooldowns."); return false; }
            Vector3 facing = GhostFacing.normalized, origin = GhostPosition + Vector3.up * 1.4f;
            // The tiny forward nudge keeps the LookRotation argument non-zero.
            ScareCue cue = new ScareCue { kind = kind, appearance = (int)Appearance, yaw = Quaternion.LookRotation(facing + Vector3.forward * 0.001f).eulerAngles.y };
            RaycastHit hit; Vector3 nearPoint = GhostPosition + facing * 4;
            // The default spot is 4m ahead. If something is hit first, the spot is pulled 0.65
            // back from it. Example: a wall at 2.5m gives 1.85m.
            if (Physics.Raycast(origin, facing, out hit, 4, ~(1 << 2 | 1 << 27), QueryTriggerInteraction.Ignore)) nearPoint = hit.point - facing * 0.65f;
            // The spot is snapped to the ghost's storey floor plus 0.05.
            nearPoint.y = House.FloorHeight(GhostPosition.y) + 0.05f;
            if (kind == 0 || kind == 3)
            {
                HouseDoor door = null; float nearest = 6;
                foreach (HouseDoor candidate in House.Doors)
                {
                    Vector3 delta = candidate.Threshold - GhostPosition; float distance = delta.magnitude;
                    // A door counts when it is on the same storey (a gap under 0.5), between 0.1
                    // and 6m away, within a 0.6 dot of the facing, and either unobstructed or
                    // blocked only by that door itself.
                    if (Mathf.Abs(delta.y) < 0.5f && distance < nearest && distance > 0.1f && Vector3.Dot(facing, delta.normalized) > 0.6f &&
                        (!Physics.Linecast(origin, candidate.Threshold + Vector3.up * 1.4f, out hit, ~(1 << 2 | 1 << 27), QueryTriggerInteraction.Ignore) || hit.collider.GetComponentInParent<HouseDoor>() == candidate)) { door = candidate; nearest = distance; }
                }
                if (door == null) { Log("Face a doorway on this floor within 6m."); return false; }
                // The side sign keeps the cue on the ghost's side of the threshold: 0.75m out for
                // a watcher, 0.18m for knocking.
                float side = Vector3.Dot(GhostPosition - door.Threshold, door.transform.forward) >= 0 ? 1 : -1;
                cue.from = door.Threshold + Vector3.up * 0.05f + door.transform.forward * side * (kind == 0 ? 0.75f : 0.18f); cue.to = cue.from;
                if (kind == 0)
                {
                    if (!ScareSpace(cue.from)) { Log("This doorway has no clear indoor space for a watcher."); return false; }
                    // The watcher is turned to face the ghost.
                    cue.yaw = Quaternion.LookRotation(Horizontal(GhostPosition - cue.from) + Vector3.forward * 0.001f).eulerAngles.y;
                }
            }
            else if (kind == 2)
            {
                Investigator target = null; float nearest = 8;
                foreach (Investigator actor in Team) if (Sees(actor, 8) && Vector3.Distance(actor.Position, GhostPosition) < nearest) { target = actor; nearest = Vector3.Distance(actor.Position, GhostPosition); }
                if (target == null) { Log("Face an exposed investigator within 8m. Hidden players cannot be targeted."); return false; }
                NetMember member = Net.InMatch ? Net.Members.Find(delegate(NetMember m) { return m.id == target.PeerId; }) : null;
                // The target's yaw comes from its network member in a match, from the rig if it is
                // the local actor, and otherwise from the actor itself.
                float yaw = Net.InMatch ? (member != null ? member.yaw : target.Yaw) : (target == LocalActor ? rig.transform.eulerAngles.y : target.Yaw);
                Vector3 behind = Quaternion.Euler(0, yaw, 0) * Vector3.back;
                // The presence stands 1.35m behind the target, snapped to the target's floor.
                cue.from = target.Position + behind * 1.35f; cue.from.y = House.FloorHeight(target.Position.y) + 0.05f; cue.to = cue.from;
                if (!ScarePath(target.Position, cue.from)) { Log("There is no clear space behind that investigator."); return false; }
                // Setting target makes PlayScare show this cue only to that peer.
                cue.target = target.PeerId; cue.yaw = yaw;
            }
            else if (kind == 5)
            {
                float nearest = 5.5f;
                foreach (Prop prop in House.Props)
                {
                    Vector3 delta = prop.Origin - GhostPosition; float distance = delta.magnitude;
                    // A prop counts within 5.5m and 2m of height, within a 0.65 dot of the facing
                    // horizontally, in sight, with 0.55m of headroom free above it. The nearest
                    // one wins.
                    if (distance < nearest && Mathf.Abs(delta.y) < 2 && Vector3.Dot(facing, Horizontal(delta).normalized) > 0.65f && !Physics.Linecast(origin, prop.Origin + Vector3.up * 0.12f, ~(1 << 2 | 1 << 27), QueryTriggerInteraction.Ignore) &&
                        !Physics.SphereCast(prop.Origin + Vector3.up * 0.2f, 0.15f, Vector3.up, out hit, 0.55f, ~(1 << 2 | 1 << 27), QueryTriggerInteraction.Ignore))
                    { cue.prop = House.Props.IndexOf(prop); cue.from = prop.Origin; nearest = distance; }
                }
                if (cue.prop < 0) { Log("Face a loose object within 5m with room above it."); return false; }
                cue.to = cue.from;
            }
            else
            {
                // Kinds 1 and 4 use the aimed floor spot. The crossing spans 1.9m across the
                // facing.
                if (!House.Inside(nearPoint)) { Log("Aim inside a room. Scares cannot reach the field camp."); return false; }
                cue.to = cue.from = nearPoint;
                if (kind == 1)
                {
                    Vector3 across = Vector3.Cross(Vector3.up, facing).normalized; cue.from = nearPoint - across * 0.95f; cue.to = nearPoint + across * 0.95f;
                    if (!ScarePath(cue.from, cue.to)) { Log("The crossing needs 2m of clear floor. Aim away from furniture and walls."); return false; }
                }
            }
            if (!House.Inside(cue.from) || !House.Inside(cue.to)) { Log("Scares stay inside the house."); return false; }
            cue.room = House.RoomAt(cue.from);
            // Energy is spent only after every placement check, so a failed placement costs
            // nothing.
            if (!Ghost.Spend(ScareCosts[kind])) { Log("This scare needs " + ScareCosts[kind] + " energy and an available ability cooldown."); return false; }
            // Both cooldowns start only on success.
            ScareCooldown = ScareRecovery; ScareRepeats[kind] = ScareRepeatRecovery; LastScare = cue;
            if (Net.InMatch) Net.EmitScare(cue); else PlayScare(cue);
            // The reward is paid when an exposed investigator indoors is within 1.5m of height and
            // 7m of the cue's start.
            if (Team.Exists(delegate(Investigator a) { return a.Alive && a.Hiding < 0 && House.Inside(a.Position) && Mathf.Abs(a.Position.y - cue.from.y) < 1.5f && Vector3.Distance(a.Position, cue.from) < 7; }))
                RewardInteraction(0, 2, InteractionKind.Disturbance);
            Log(ScareNames[kind] + " cast. Recovery 24s; repeat recovery 90s.");
            return true;
        }
        public bool BeginHeatSeek()
        {
            // Power is checked here but not spent.
            if (!CanHeatSeek || Ghost.Safe || Possession.Active || HeatCooldown > 0 || Ghost.Power < 45 || Ghost.Energy < 12 || Ghost.AbilityCooldown > 0)
            { Log("Heat sight: Revenant or Banshee, 45 power, 12 energy, and a recovered cooldown. Banshee sees only its marked quarry."); return false; }
            // The Banshee also needs an active mark on its quarry.
            if (Ghost.Profile.Kind == GhostKind.Banshee && (Quarry < 0 || MarkLeft <= 0)) { Log("Mark a quarry with 4 before using Banshee heat sight."); return false; }
            // Lasts 6s, with a 35s recovery and a 10s shared ability cooldown.
            Ghost.Energy -= 12; Ghost.AbilityCooldown = 10; HeatLeft = 6; HeatCooldown = 35;
            Log("HEAT SIGHT / Six seconds. Heat reveals direction through walls, but cannot grant chase speed or contact kills through cover.");
            return true;
        }
        public Vector3[] HeatContacts()
        {
            List<Vector3> clues = new List<Vector3>();
            if (HeatLeft <= 0 || !CanHeatSeek || Ghost.Safe || Possession.Active) return clues.ToArray();
            foreach (Investigator actor in Team)
            {
                // Only living, indoor investigators within 12m are listed. A Banshee sees only its
                // quarry.
                if (!actor.Alive || !House.Inside(actor.Position) || Vector3.Distance(actor.Position, GhostPosition) >= 12f || (Ghost.Profile.Kind == GhostKind.Banshee && actor.PeerId != Quarry)) continue;
                // A hidden investigator is shown at the entry of their hiding place, not at their
                // true position.
                clues.Add(actor.Hiding >= 0 ? House.HidingPlaces[actor.Hiding].Entry : actor.Position);
            }
            return clues.ToArray();
        }
        public bool CanPhaseDoors { get { return Ghost != null && Ghost.Profile.Kind == GhostKind.Wraith && !Possession.Active; } }
        public bool CanHeatSeek { get { return Ghost != null && (Ghost.Profile.Kind == GhostKind.Revenant || Ghost.Profile.Kind == GhostKind.Banshee); } }
        public void UpdateDoorPhasing()
        {
            bool phase = Playing && GhostRole && CanPhaseDoors;
            // The nullable cache reruns IgnoreCollision only when the wanted state changes.
            // Setting it to null, as ResetSpectralSenses does, forces one more pass.
            if (phasedDoors.HasValue && phasedDoors.Value == phase) return;
            phasedDoors = phase;
            foreach (HouseDoor door in House.Doors) Physics.IgnoreCollision(motor, door.LeafCollider, phase);
        }

        void ResetSpectralSenses() { NightVision = false; HeatLeft = HeatCooldown = 0; NetworkHeatContacts = new Vector3[0]; phasedDoors = null; UpdateDoorPhasing(); }
        void TickSpectralSenses(float dt) { HeatLeft = Mathf.Max(0, HeatLeft - dt); HeatCooldown = Mathf.Max(0, HeatCooldown - dt); }
        public void PlayScare(ScareCue cue)
        {
            if (cue == null || cue.kind < 0 || cue.kind >= 6) return;
            // A targeted cue plays only for its target peer, and always for the ghost player. When
            // there is no local actor offline, -999 is used as the id.
            if (cue.target >= 0 && !GhostRole)
            {
                int localId = Net.InMatch ? Net.LocalId : (LocalActor == null ? -999 : LocalActor.PeerId);
                if (localId != cue.target) return;
            }
            // The prop index is range-checked before Levitate is called.
            if (cue.kind == 5 && cue.prop >= 0 && cue.prop < House.Props.Count) House.Props[cue.prop].Levitate();
            ScarePresentation.Play(cue);
        }

        public string HuntStatusText
        {
            get
            {
                // The warning text takes priority. Investigators never see the remaining time,
                // while the ghost sees it rounded up, so 12.2 shows as 13s.
                if (Phase != Phase.Hunt) return "";
                if (HuntWarning) return "HUNT WARNING";
                if (!GhostRole) return "HUNT / STAY QUIET";
                return "HUNT / " + Mathf.CeilToInt(Ghost.HuntLeft) + "s";
            }
        }
    }
}
