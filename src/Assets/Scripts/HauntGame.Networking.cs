/*
 * Keeps the host's simulation and each peer's view of it in step. On the host, peer poses pass
 * through movement checks into `Net.Members`. Ghost requests run as local abilities and come back
 * as notices and events. Each server tick copies member state into the `Team` investigators,
 * advances ghost, hunt, evidence and finale, then writes stamina and readings back to the members.
 * `CaptureNetworkSnapshot` builds a separate snapshot for each viewer, blanking ghost-only fields
 * for investigators and hidden investigators for the ghost. Peers replace their state from that
 * snapshot in `ApplyNetworkSnapshot`, smooth bodies every frame in `NetworkVisualTick`, and play
 * emitted events through `PlayNetworkEvent`.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hauntfall
{
    public sealed partial class HauntGame
    {
        /// <summary>Host-side movement validation: allow asynchronous play but reject impossible jumps and void positions.</summary>
        public void AcceptNetworkPose(NetMember member, NetMessage pose)
        {
            // The host runs the canonical body, so discard stale peer movement
            // while possessing instead of rubber-banding every few packets.
            if (Possession.Active && member.id == Possession.Victim) return;
            // Hiding blocks movement, crouching, and tools; only the
            // flashlight state is taken from the pose.
            if (member.hiding >= 0)
            {
                // While hiding, the method returns before position, credit or `lastPose` change.
                // When hiding ends, the whole hidden interval counts toward credit on the next
                // pose, but the 1.5 cap still applies.
                member.crouching = false;
                member.repairHeld = false;
                member.cooperating = false;
                member.flashlight = pose.flashlight;
                member.holding = false;
                member.sprinting = false;
                return;
            }
            Vector3 position = pose.position;
            // Real time since startup is used, so the movement budget does not depend on time
            // scale.
            float now = Time.realtimeSinceStartup;
            // Dead members (echoes) never crouch, whatever the pose asks.
            bool crouching = pose.crouching && member.alive; // living team members may crouch
            // Possession uses the living victim's capabilities without giving
            // the ghost that player's crouch entitlement back.
            if (member.id == Net.GhostId && !Possession.Active) crouching = false;
            // The stand-up check uses the last accepted position, not the new one, so a player
            // under a low ceiling stays crouched until an accepted move takes them clear.
            if (!crouching && member.crouching && !CanStandAt(member.position))
                crouching = true; // never release a low collider into a low ceiling
            // Allowed speed in m/s is chosen in this order: crouching 1.4; ghost `GhostMoveSpeed`
            // + 0.3; a living member who sprints with stamina left and is not exhausted 4.3; a
            // living member otherwise 2.8; an echo 4.5.
            float speed = crouching ? 1.4f : member.id == Net.GhostId ? GhostMoveSpeed + 0.3f : member.alive ? (pose.sprinting && member.sprintStamina > 0f && !member.exhausted ? 4.3f : 2.8f) : 4.5f;
            // Credit is a distance budget in metres, refilled at speed × elapsed time and capped
            // at 1.5. For example, walking at 2.8 for 0.1 s adds 0.28 m. However long the gap
            // between poses, one jump can never exceed 1.5 m.
            member.credit = Mathf.Min(1.5f, member.credit + Mathf.Max(0f, now - member.lastPose) * speed);
            member.lastPose = now;
            // All coordinates and angles must be finite, and the house must accept the position,
            // with the ghost flag passed for ghost members.
            bool valid = Finite(position.x) && Finite(position.y) && Finite(position.z) && Finite(pose.yaw) && Finite(pose.pitch) && House.ValidPosition(position, member.id == Net.GhostId);
            float distance = Vector3.Distance(position, member.position);
            // There is 0.03 m of slack. With 0.28 credit, a 0.30 m move passes (0.30 ≤ 0.31) and a
            // 0.32 m move is rejected.
            if (valid && distance > member.credit + 0.03f) valid = false;
            // The mask excludes layers 2 and 27. It also excludes the door layer when the ghost
            // member can phase doors, so such a ghost may pass through doors.
            int validationMask = ~((1 << 2) | (1 << 27) | (member.id == Net.GhostId && CanPhaseDoors ? 1 << HouseDoor.Layer : 0));
            // The line runs at 0.9 m height from the old position to the new one. A hit on a
            // surface whose normal has y below 0.6 (wall-like) rejects the move, while hits on
            // flatter surfaces are allowed.
            if (valid && Physics.Linecast(member.position + Vector3.up * 0.9f, position + Vector3.up * 0.9f, out RaycastHit wall,
                validationMask, QueryTriggerInteraction.Ignore) && wall.normal.y < 0.6f) valid = false;
            // Ground must lie within 0.8 m below the new position: the ray starts 0.4 m above it
            // and runs 1.2 m down. `~4` clears bit 2, so layer 2 is ignored.
            if (valid && !Physics.Raycast(position + Vector3.up * 0.4f, Vector3.down, 1.2f, ~4, QueryTriggerInteraction.Ignore)) valid = false;
            // On rejection the peer is sent back its last accepted position, and nothing else from
            // the pose is applied. Credit keeps the refill it already received.
            if (!valid) { Net.Correct(member.id, member.position); return; }
            member.crouching = crouching;
            member.repairHeld = pose.repairHeld;
            member.cooperating = pose.cooperating;
            // Each accepted pose stamps `cooperateAt`, whether or not the member is cooperating.
            member.cooperateAt = now;
            // Only the distance actually moved is spent; the budget never goes below zero.
            member.credit = Mathf.Max(0f, member.credit - distance);
            member.position = position;
            // Yaw is wrapped into [0, 360) and pitch limited to ±80°, so stored angles stay in
            // range whatever the peer sends.
            member.yaw = Mathf.Repeat(pose.yaw, 360f);
            member.pitch = Mathf.Clamp(pose.pitch, -80f, 80f);
            // The tool index is bounded to 0–5 and the rite to 0–3. Later casts to `Tool` and
            // inventory bit shifts depend on these bounds.
            member.tool = Mathf.Clamp(pose.tool, 0, 5); member.rite = Mathf.Clamp(pose.rite, 0, 3);
            // Sprinting is refused while crouched, even if the pose requests it.
            member.holding = pose.held; member.flashlight = pose.flashlight; member.sprinting = pose.sprinting && !crouching; member.rending = pose.rending;
        }

        /// <summary>
        /// Does nothing while equipment is disabled. Views are synced before devices are refreshed.
        /// </summary>
        private void RefreshNetworkDevices()
        {
            if (!EquipmentEnabled) return;
            SyncEquipmentViews();
            RefreshEquipmentDevices();
        }

        /// <summary>Executes a ghost action requested over the network and reports its status to the sender.</summary>
        public void ExecuteNetworkGhost(string action, int sender, int selection = -1)
        {
            // While a body is possessed, only the request that ends the
            // possession is accepted.
            if (Possession.Active && action != "possess") return;
            // Device state is refreshed first so the ability sees current equipment.
            RefreshNetworkDevices();
            // Existing events are set aside and the list emptied, so only events produced by this
            // action are inspected below.
            string[] previousEvents = Events.ToArray(); Events.Clear();
            // Cooldown and hunt timer are recorded to detect afterwards whether the ability
            // actually fired.
            float previousCooldown = Ghost.AbilityCooldown;
            float previousHunt = Ghost.HuntLeft;
            // Finds the prop nearest the ghost within 4 m. If none is closer than 4 m,
            // `nearestProp` stays -1.
            int nearestProp = -1; float close = 4f;
            for (int i = 0; i < House.Props.Count; i++) { float d = Vector3.Distance(House.Props[i].Origin, GhostPosition); if (d < close) { close = d; nearestProp = i; } }
            // An unrecognised action string matches no case and changes nothing.
            switch (action)
            {
                case "blowFuse": BlowFuse(); break;
                case "scare": CastScare(selection); break;
                case "heat": BeginHeatSeek(); break;
                case "deceive": Deceive(); break;
                case "whisper": Whisper(); break;
                // Because of the early return above, this is the only request that can run during
                // a possession, and there it ends the possession.
                case "possess": if (Possession.Active) EndPossession(false); else BeginPossession(); break;
                case "manifest": Manifest(); break;
                case "disturb": Disturb(); break;
                case "device": InteractDevice(); break;
                case "hunt": BeginHunt(); break;
                case "mark": MarkQuarry(); break;
                // The hiding-place search is tried first; device interaction happens only when the
                // search reports false.
                case "searchOrDevice": if (!SearchHidingPlace()) InteractDevice(); break;
            }
            // Only the first event of the action becomes the sender's notice. All of the action's
            // events are then dropped and the earlier events put back, so none of them stay in
            // `Events`.
            string status = Events.Count > 0 ? Events[0] : "";
            Events.Clear(); Events.AddRange(previousEvents);
            if (!string.IsNullOrEmpty(status)) Net.Notice(sender, status);
            // An action counts as performed only if it raised the ability cooldown or the hunt
            // timer.
            bool acted = Ghost.AbilityCooldown > previousCooldown || Ghost.HuntLeft > previousHunt;
            // The origin is the nearest prop for disturb, the registered device position for
            // device when `CompulsionTool` has one, and otherwise the ghost's position.
            Vector3 origin = action == "disturb" && nearestProp >= 0 ? House.Props[nearestProp].Origin
                : action == "device" && Devices.TryGetValue(CompulsionTool, out Vector3 device) ? device : GhostPosition;
            // Only possess, manifest, device, hunt, mark and searchOrDevice can be broadcast from
            // here, and only when they acted.
            if (acted && action != "disturb" && action != "blowFuse" && action != "scare" && action != "whisper" && action != "deceive" && action != "heat")
                Net.Emit(action, origin, action == "disturb" ? nearestProp : -1);
        }

        /// <summary>
        /// The ghost cannot deploy equipment. A member without a matching investigator is ignored.
        /// The tool is placed facing the member's yaw on the horizontal plane.
        /// </summary>
        public void DeployNetworkDevice(NetMember member)
        {
            if (member.id == Net.GhostId) return;
            Investigator who = Team.Find(item => item.PeerId == member.id);
            if (who != null) PlaceEquipment(who, (Tool)member.tool, Quaternion.Euler(0f, member.yaw, 0f) * Vector3.forward, true);
        }

        public void NetworkEcho(NetMember member)
        {
            // Only dead members whose echo timer has run out may act. The 12 s set below is
            // counted down by `NetworkServerTick`.
            if (member.alive || member.echo > 0f) return;
            // Also rewards the ghost, broadcasts a disturb at the echo's position and tells that
            // member.
            member.echo = 12f; Ghost.Reward(8f, 1f, InteractionKind.Echo);
            Net.Emit("disturb", member.position, -1); Net.Notice(member.id, "Your echo disturbed the house and fed the entity.");
        }

        /// <summary>Authoritative peer host: advances entity and per-player evidence from input snapshots.</summary>
        public void NetworkServerTick(float dT)
        {
            // Once finished, nothing advances, including timers.
            if (Phase == Phase.Finished) return;
            RadioVoiceLeft = Mathf.Max(0f, RadioVoiceLeft - dT);
            TickEquipment();
            TickElectrical(dT);
            // Match time, equipment and electrics advance even when no ghost member exists;
            // everything after the next check does not.
            MatchTime += dT;
            NetMember ghostMember = Net.Members.Find(m => m.id == Net.GhostId);
            if (ghostMember == null) return;
            // The previous ghost position feeds the movement test in `Ghost.Tick`: more than 0.002
            // m counts as moving.
            Vector3 oldGhost = GhostPosition;
            GhostPosition = ghostMember.position;
            RefreshNetworkDevices();
            // Member state is copied into the investigators so the rest of the tick can work on
            // `Team`. Investigators without a member keep their old values, and each member's
            // inventory mask is rebuilt here.
            foreach (Investigator actor in Team)
            {
                NetMember member = Net.Members.Find(item => item.id == actor.PeerId);
                if (member == null) continue;
                actor.Crouching = member.crouching; actor.Position = member.position; actor.Alive = member.alive;
                actor.Hiding = member.hiding; actor.Sprinting = member.sprinting; actor.SprintStamina = member.sprintStamina; actor.Exhausted = member.exhausted; actor.Yaw = member.yaw;
                member.inventory = EquipmentMask(member.id);
            }
            // The ghost is in its haunt room when its flattened position is within 4.2 m of that
            // room's centre.
            bool safeRoom = Vector3.Distance(Flat(GhostPosition), House.Rooms[HauntRoom].Center) < 4.2f;
            Ghost.Tick(dT, safeRoom, Vector3.Distance(oldGhost, GhostPosition) > 0.002f, HasCompulsionDevice());
            if (Ghost.Integrity <= 0f) { Finish(false, "The entity dissolved after ignoring its compulsions."); return; }
            // Phase is recomputed every tick from ghost state: safe gives Preparation, a running
            // hunt timer gives Hunt, otherwise Investigation.
            Phase = Ghost.Safe ? Phase.Preparation : Ghost.HuntLeft > 0f ? Phase.Hunt : Phase.Investigation;
            TickEncounter(dT);
            TickSabotage(dT, ghostMember.rending);

            // Stamina and exhaustion are copied back from the investigators after the ghost and
            // encounter ticks, so host-side changes reach the member records that snapshots send.
            foreach (Investigator actor in Team)
            {
                NetMember member = Net.Members.Find(item => item.id == actor.PeerId);
                if (member != null) { member.sprintStamina = actor.SprintStamina; member.exhausted = actor.Exhausted; }
            }
            if (Phase == Phase.Hunt)
            {
                // Hunt grace only counts down while the phase is Hunt. Every catchable
                // investigator is killed in the same tick.
                huntGrace -= dT;
                foreach (Investigator actor in Team) if (CanCatch(actor)) NetworkKill(actor);
            }
            // `TrueForAll` is true for an empty team, so a match with no investigators finishes
            // here.
            if (Team.TrueForAll(item => !item.Alive)) { Finish(true, "The ghost claimed every investigator. Only echoes remain."); return; }
            // Any deployed device standing inside the haunt room counts, whoever placed it.
            bool deviceInHauntRoom = Net.Devices.Exists(item => House.Inside(item.position) && House.RoomAt(item.position) == HauntRoom);
            Investigation.Tick(dT, Found.Count, deviceInHauntRoom,
                Team.Exists(item => item.Alive && House.Inside(item.Position) && House.RoomAt(item.Position) == HauntRoom),
                Phase == Phase.Hunt, Ghost.Safe);
            SignalTime = Mathf.Max(0f, SignalTime - dT);
            // Ritual progress is rebuilt each tick as the highest ritual value among non-ghost
            // members.
            RitualProgress = 0f;
            foreach (NetMember member in Net.Members)
            {
                if (member.id == Net.GhostId) continue;
                member.echo = Mathf.Max(0f, member.echo - dT);
                SampleNetworkInvestigator(member, dT);
                RitualProgress = Mathf.Max(RitualProgress, member.ritual);
                // A sample may finish the match; the remaining members are then skipped.
                if (Phase == Phase.Finished) break;
            }
            TickObjectives(dT);

            // Only the first qualifying member is used: alive, not hiding, holding the ritual kit,
            // and within 1.4 m of the finale target.
            NetMember worker = Net.Members.Find(item => item.id != Net.GhostId && item.alive && item.hiding < 0 && item.holding && item.tool == (int)Tool.RitualKit
                && Vector3.Distance(item.position, FinaleTarget) < 1.4f);
            // If the worker has no matching investigator, null is passed while the working flag
            // stays true.
            TickFinale(dT, worker == null ? null : Team.Find(item => item.PeerId == worker.id), worker != null, worker != null ? worker.rite : 0);

            NetMember localMember = Net.LocalMember;
            // On the host, the local investigator's reading comes from its own member record.
            if (localMember != null && !GhostRole) Reading = localMember.reading;
            Hint = GhostRole ? (Ghost.Safe ? "SAFE PERIOD / Observe. Abilities unlock after 60 seconds."
                : safeRoom ? "HAUNT ROOM / Stamina restoring. Vary witnessed interactions to build power."
                : "Return to your haunt to recover stamina; build power near investigators.")
                : PlayerDead ? "ECHO / E disturbs the house and feeds the ghost."
                : "Evidence is shared. E deploy · Tab journal · Hold R with tool 5 when the ward is ready.";
        }

        /// <summary>
        /// Sets the member's reading and drives evidence confirmation. The checks run in a fixed
        /// order, and each earlier branch returns, so later rules apply only to members that pass
        /// them.
        /// </summary>
        private void SampleNetworkInvestigator(NetMember member, float dT)
        {
            // A player may temporarily carry any catalogued tool, but only an
            // adjacent matching device can authenticate that tool's reading.
            if (member.id == Possession.Victim)
            {
                // A possessed medium controls the victim's body and HUD, but never receives
                // or broadcasts held-equipment evidence through the ghost's meter.
                member.reading = "YOUR BODY IS NOT YOUR OWN"; member.holding = false;
                return;
            }
            // Dropping or lacking the tool resets scan progress to zero, so confirmation must
            // restart.
            if (!CanReadEquipment(member.id, (Tool)member.tool, member.position)) { member.scan = 0f; member.holding = false; member.reading = "Not carrying this tool / E take · Q drop"; return; }
            if (member.tool == (int)Tool.HolyWater)
            {
                // Doses come from the matching investigator, or 0 if there is none.
                int doses = Team.Find(item => item.PeerId == member.id)?.HolyWater ?? 0;
                member.reading = "Holy water / " + doses + " doses · E splash"; return;
            }
            // Because this check follows the tool check, a dead member without the tool sees the
            // not-carrying text instead.
            if (!member.alive) { member.reading = "ECHO / E to disturb"; member.ritual = 0f; return; }
            Tool tool = (Tool)member.tool;
            bool inHauntRoom = House.Inside(member.position) && House.RoomAt(member.position) == HauntRoom;
            // Any tool other than EMF meter, thermometer or spirit box maps to Writing, including
            // the journal and ritual kit.
            Evidence kind = tool == Tool.EMFMeter ? Evidence.EMF : tool == Tool.Thermometer ? Evidence.Freezing : tool == Tool.SpiritBox ? Evidence.SpiritVoice : Evidence.Writing;
            bool matchingDeviceNearby = Net.Devices.Exists(item => item.tool == member.tool && Vector3.Distance(item.position, member.position) < 3f);
            float ghostDistance = Vector3.Distance(member.position, GhostPosition);
            // Detection is active during a signal or while the ghost is visible. Spirit voice is
            // also active while the radio voice timer runs.
            bool active = SignalTime > 0f || Ghost.Visible
                || kind == Evidence.SpiritVoice && RadioVoiceLeft > 0f;
            // Every kind needs the member inside the house, the ghost out of its safe period, and
            // the ghost's profile including that evidence. Writing also needs a matching device
            // within 3 m, the haunt room and activity. Freezing needs only the haunt room. Other
            // kinds need a matching device, the EMF meter itself, or radio voice for spirit voice,
            // plus the haunt room, the ghost within 5 m, and activity.
            bool detect = House.Inside(member.position) && !Ghost.Safe && Ghost.Profile.Has(kind)
                && (kind == Evidence.Writing ? matchingDeviceNearby && inHauntRoom && active
                    : kind == Evidence.Freezing ? inHauntRoom
                    : (matchingDeviceNearby || tool == Tool.EMFMeter || kind == Evidence.SpiritVoice && RadioVoiceLeft > 0f) && inHauntRoom && ghostDistance < 5f && active);
            // The thermometer shows one of three fixed values: detected, in the haunt room, or
            // elsewhere. The EMF meter shows a level-2 fluctuation near the ghost in the haunt
            // room even without detection.
            member.reading = tool == Tool.Journal ? (detect ? "IT KNOWS YOUR NAME" : "No writing detected")
                : tool == Tool.SpiritBox ? (detect ? "... LET ME IN ..." : "Sweeping 87.5–108 MHz")
                : tool == Tool.Thermometer ? ((detect ? "-6.4" : inHauntRoom ? "8.2" : "17.6") + " °C")
                : tool == Tool.RitualKit ? (Investigation.Ready ? "Hold R to perform selected rite" : "Ward " + Mathf.FloorToInt(Investigation.Progress * 100f) + "% / monitor the haunt")
                : detect ? "EMF 5 / ANOMALOUS" : ghostDistance < 5f && inHauntRoom ? "EMF 2 / fluctuation" : "EMF 1 / baseline";
            // Detection must hold for 2 s in a row; for example 20 ticks of 0.1 s. `Found.Add` is
            // false for known evidence, so each kind is announced once.
            if (tool != Tool.RitualKit && detect) { member.scan += dT; if (member.scan >= 2f && Found.Add(kind)) Net.Announce(member.name + " confirmed " + kind + ". Recorded for the team."); }
            else member.scan = 0f;
            // Hiding overrides the reading last, while the scan result computed above still
            // stands.
            if (member.hiding >= 0) member.reading = member.flashlight ? "HIDDEN / Your flashlight is leaking!" : "HIDDEN / Keep quiet; E to leave";
        }

        private void NetworkKill(Investigator actor)
        {
            // Equipment is dropped at the death position before the body is marked dead.
            DropAllEquipment(actor.PeerId, actor.Position);
            // The investigator and its member record are both updated so the next copy step and
            // the snapshots agree.
            actor.Alive = false; actor.Hiding = -1; EndQuarryHunt(actor.PeerId);
            NetMember member = Net.Members.Find(item => item.id == actor.PeerId);
            if (member != null) { member.alive = false; member.hiding = -1; member.ritual = 0f; member.holding = false; }
            // The kill rewards the ghost, turns the body into an echo, and is announced and
            // broadcast.
            Ghost.Reward(20f, 3f, InteractionKind.Kill);
            if (actor.Body != null) CharacterModels.Echo(actor.Body, ghostMaterial);
            Net.Announce(actor.Name + " was taken and returned as an echo.");
            Net.Emit("death", actor.Position, -1);
        }

        public NetSnapshot CaptureNetworkSnapshot(NetMember viewer)
        {
            bool viewerIsGhost = viewer.id == Net.GhostId;
            // Dead viewers see the ghost even when it is not visible; nobody sees it during a
            // possession.
            bool ghostVisible = !Possession.Active && (Ghost.Visible || !viewer.alive);
            bool finished = Phase == Phase.Finished;
            List<NetMember> members = new List<NetMember>();
            foreach (NetMember member in Net.Members)
            {
                // A fresh record is built for each member so viewer-specific values can be hidden.
                // The ghost gets no breath, interference or position for hiding members, and their
                // hiding slot is sent as -2. Investigators get a zero ghost position while it is
                // unseen. Rite, holy water and stamina are sent only for the viewer's own entry.
                members.Add(new NetMember { id = member.id, name = member.name, ready = member.ready, alive = member.alive,
                    bodyIndex = member.bodyIndex, crouching = member.crouching, inventory = EquipmentMask(member.id),
                    breath = (!viewerIsGhost || member.hiding < 0) && BreathAt(member.position, member.alive, member.id),
                    interference = (!viewerIsGhost || member.hiding < 0) ? InterferenceAt(member.position, member.alive, member.id) : 0f,
                    position = (member.id == Net.GhostId && !viewerIsGhost && !ghostVisible) || (viewerIsGhost && member.hiding >= 0) ? Vector3.zero : member.position, yaw = member.yaw, pitch = member.pitch, tool = member.tool,
                    rite = member.id == viewer.id ? member.rite : 0, flashlight = member.flashlight, hiding = viewerIsGhost && member.hiding >= 0 ? -2 : member.hiding,
                    water = member.id == viewer.id ? (Team.Find(item => item.PeerId == member.id)?.HolyWater ?? 0) : 0,
                    sprintStamina = member.id == viewer.id ? member.sprintStamina : 0f, exhausted = member.exhausted, sprinting = member.sprinting,
                });
            }

            // Each found evidence kind sets the bit at its enum value.
            int evidenceMask = 0;
            foreach (Evidence evidence in Found) evidenceMask |= 1 << (int)evidence;
            // Ghost-only fields are zero, empty or -1 for investigator viewers. For investigators,
            // hunt collapses to 1 or 0. Profile and haunt room are shown to investigators only
            // once the match is finished. The scare-repeat array is cloned so the snapshot does
            // not share the live array.
            return new NetSnapshot
            {
                electrical = Electrical, objectives = Objectives,
                scareCooldown = viewerIsGhost ? ScareCooldown : 0f, scareRepeats = viewerIsGhost ? (float[])ScareRepeats.Clone() : new float[0],
                huntWarning = HuntWarning, equipment = Equipment.ToArray(), heat = viewerIsGhost ? HeatContacts() : new Vector3[0], heatLeft = viewerIsGhost ? HeatLeft : 0f, heatCooldown = viewerIsGhost ? HeatCooldown : 0f,
                decoy = DecoyPosition, decoyLeft = DecoyLeft, deceptionCooldown = viewerIsGhost ? DeceptionCooldown : 0f,
                lightInterference = PresenceLightLevels(), doors = House.DoorMask, doorReverse = House.DoorReverseMask, possessed = Possession.Victim, possessLeft = Possession.Left, possessCooldown = viewerIsGhost ? Possession.Cooldown : 0f,
                appearance = viewerIsGhost || ghostVisible || finished || DecoyLeft > 0f ? (int)Appearance : -1,
                phase = (int)Phase, profile = viewerIsGhost || finished ? (int)Ghost.Profile.Kind : -1, haunt = viewerIsGhost || finished ? HauntRoom : -1,
                time = MatchTime, energy = viewerIsGhost ? Ghost.Energy : 0f, power = viewerIsGhost ? Ghost.Power : 0f, stamina = viewerIsGhost ? Ghost.Stamina : 0f, integrity = viewerIsGhost ? Ghost.Integrity : 0f,
                compulsion = viewerIsGhost ? Ghost.CompulsionLeft : 0f, hunt = viewerIsGhost ? Ghost.HuntLeft : Ghost.HuntLeft > 0f ? 1 : 0, manifest = viewerIsGhost ? Ghost.ManifestLeft : 0f, cooldown = viewerIsGhost ? Ghost.HuntCooldown : 0f,
                rewardCooldown = viewerIsGhost ? Ghost.RewardCooldown : 0f, signal = viewerIsGhost ? SignalTime : 0f,
                ward = Investigation.WardWork, seals = Finale.Seals, sealWork = Finale.SealWork, chant = Finale.Chant, disrupted = Finale.Disrupted,
                rendWork = viewerIsGhost ? Finale.RendWork : 0f, rendRecovery = viewerIsGhost ? Finale.Recovery : 0f,
                finaleRoom = Investigation.Ready ? HauntRoom : -1,
                quarry = viewerIsGhost || viewer.id == Quarry ? Quarry : -1, markLeft = MarkLeft,
                markCooldown = viewerIsGhost ? MarkCooldown : 0f, chaseSight = viewerIsGhost && Chase.HasSight, sightTime = viewerIsGhost ? Chase.SightTime : 0f,
                chaseMemory = viewerIsGhost ? Chase.Memory : 0f, chaseTarget = viewerIsGhost ? Chase.Target : -1, lastKnown = viewerIsGhost ? Chase.LastKnown : Vector3.zero,
                noiseLeft = viewerIsGhost ? NoiseLeft : 0f, noise = viewerIsGhost ? NoisePoint : Vector3.zero,
                ritual = Finale.Chant, evidence = evidenceMask, visible = ghostVisible,
                dead = !viewer.alive, ghost = viewerIsGhost || ghostVisible ? GhostPosition : Vector3.zero,
                ghostYaw = Net.Members.Find(m => m.id == Net.GhostId).yaw, result = Result, reading = viewer.reading,
                hint = viewerIsGhost ? Hint : "Shared evidence · E deploy · Tab journal · R banish when ward is ready",
                members = members.ToArray(), devices = Net.Devices.ToArray()
            };
        }

        public void ApplyNetworkSnapshot(NetSnapshot snapshot)
        {
            // Strictly bound peer data before it can create animators, devices, or evidence rows.
            if (snapshot == null || snapshot.members == null || snapshot.members.Length > MultiplayerSession.MaxPlayers
                || snapshot.devices == null || snapshot.devices.Length > 12) throw new System.Exception("Invalid state snapshot");
            // Appearance is applied only for values 0–3; -1 keeps the current look.
            if (snapshot.appearance >= 0 && snapshot.appearance < 4)
                SetGhostAppearance((GhostKind)snapshot.appearance);
            // Missing electrical or objective state is replaced with fresh defaults instead of
            // null.
            Electrical = snapshot.electrical ?? new ElectricalState();
            Objectives = snapshot.objectives ?? new CooperativeState();
            NetworkHuntWarning = snapshot.huntWarning;
            ScareCooldown = snapshot.scareCooldown;
            // Always fills six slots. Investigators receive an empty array, so all six slots
            // become zero.
            for (int i = 0; i < 6; i++) ScareRepeats[i] = snapshot.scareRepeats != null && i < snapshot.scareRepeats.Length ? snapshot.scareRepeats[i] : 0f;
            NetworkHeatContacts = snapshot.heat ?? new Vector3[0]; HeatLeft = snapshot.heatLeft; HeatCooldown = snapshot.heatCooldown;
            DecoyPosition = snapshot.decoy; DecoyLeft = snapshot.decoyLeft; DeceptionCooldown = snapshot.deceptionCooldown;
            RestoreEquipment(snapshot.equipment);
            House.RestoreDoors(snapshot.doors, snapshot.doorReverse);
            NetworkLightInterference = snapshot.lightInterference;
            Possession.Victim = snapshot.possessed; Possession.Left = snapshot.possessLeft; Possession.Cooldown = snapshot.possessCooldown;
            // The old phase is kept so the cursor is updated only when the phase changes.
            Phase previousPhase = Phase; Phase = (Phase)snapshot.phase; MatchTime = snapshot.time; Ghost.Age = snapshot.time;
            // -1 from an investigator snapshot fails these range checks, leaving the local profile
            // and haunt room as they were.
            if (snapshot.profile >= 0 && snapshot.profile < 4) Ghost.Profile = GhostProfile.All[snapshot.profile];
            if (snapshot.haunt >= 0 && snapshot.haunt < House.Rooms.Length) HauntRoom = snapshot.haunt;
            Ghost.Energy = snapshot.energy; Ghost.Power = snapshot.power; Ghost.Stamina = snapshot.stamina; Ghost.Integrity = snapshot.integrity;
            Ghost.CompulsionLeft = snapshot.compulsion; Ghost.HuntLeft = snapshot.hunt; Ghost.ManifestLeft = snapshot.manifest; Ghost.HuntCooldown = snapshot.cooldown;
            Ghost.RewardCooldown = snapshot.rewardCooldown;
            Finale.Seals = snapshot.seals; Finale.SealWork = snapshot.sealWork; Finale.Chant = snapshot.chant; Finale.Disrupted = snapshot.disrupted; Finale.Recovery = snapshot.rendRecovery; Finale.RendWork = snapshot.rendWork;
            Quarry = snapshot.quarry; MarkLeft = snapshot.markLeft; MarkCooldown = snapshot.markCooldown;
            Chase.HasSight = snapshot.chaseSight; Chase.SightTime = snapshot.sightTime; Chase.Memory = snapshot.chaseMemory; Chase.Target = snapshot.chaseTarget; Chase.LastKnown = snapshot.lastKnown;
            NoiseLeft = snapshot.noiseLeft; NoisePoint = snapshot.noise;
            // Once the ward is ready, the finale room overrides the haunt room, which is how
            // investigators learn it.
            if (snapshot.finaleRoom >= 0) HauntRoom = snapshot.finaleRoom;
            SignalTime = snapshot.signal; Investigation.RestoreSnapshot(snapshot.ward);
            RitualProgress = snapshot.ritual; Result = snapshot.result; Reading = snapshot.reading; Hint = snapshot.hint;
            GhostPosition = snapshot.ghost;
            // Evidence is rebuilt from scratch, one bit per enum value.
            Found.Clear();
            foreach (Evidence evidence in System.Enum.GetValues(typeof(Evidence)))
                if ((snapshot.evidence & (1 << (int)evidence)) != 0) Found.Add(evidence);
            // Member and device lists are replaced wholesale by the snapshot's arrays.
            Net.Members.Clear(); Net.Members.AddRange(snapshot.members);
            Net.Devices.Clear(); Net.Devices.AddRange(snapshot.devices);
            RefreshNetworkDevices();
            foreach (Investigator actor in Team)
            {
                NetMember member = Net.Members.Find(item => item.id == actor.PeerId);
                if (member == null) continue;
                // Checked before `Alive` is overwritten, so the echo effect runs only on the
                // alive-to-dead change.
                if (actor.Alive && !member.alive && actor.Body != null) CharacterModels.Echo(actor.Body, ghostMaterial);
                actor.Crouching = member.crouching; actor.Breath = member.breath; actor.Interference = member.interference; actor.HolyWater = member.water;
                actor.Alive = member.alive; actor.Position = member.position;
                bool hidingChanged = actor.Hiding != member.hiding; actor.Hiding = member.hiding;
                actor.SprintStamina = member.sprintStamina; actor.Exhausted = member.exhausted;
                // If the host reports the local player crouched and they cannot stand here, a
                // local crouch is forced.
                if (member.id == Net.LocalId && member.crouching && !localCrouching && !CanStandAt(PlayerPosition))
                    SetCrouched(true, true);
                // A packet's position and hiding change belong together, so the
                // local player moves to the packet's position at once.
                if (member.id == Net.LocalId && hidingChanged) SetLocalNetworkPosition(member.position);
                // Authority can legitimately teleport a player. Snap large jumps
                // instead of blending them.
                if (member.id == Net.LocalId && Vector3.Distance(PlayerPosition, member.position) > 1.6f)
                    SetLocalNetworkPosition(member.position);
            }
            // The ghost body is visible only if there is no possession, the local player is not
            // the ghost, and the snapshot marks it visible.
            ghostBody.SetActive(!Possession.Active && !GhostRole && snapshot.visible);
            ghostBody.transform.position = GhostPosition + Vector3.up * GhostVisualLift(false);
            ghostBody.transform.rotation = Quaternion.Euler(0f, snapshot.ghostYaw, 0f);
            // The cursor is reset only when the phase changed.
            if (previousPhase != Phase) SetCursor();
        }

        public void NetworkVisualTick(float dT)
        {
            foreach (Investigator actor in Team)
            {
                NetMember member = Net.Members.Find(item => item.id == actor.PeerId);
                if (member == null || actor.Body == null) continue;
                // Hidden investigators have no body. The ghost player does not see the body it is
                // possessing.
                actor.Body.SetActive(member.hiding == -1 && (!GhostRole || !Possession.Active || Possession.Victim != actor.PeerId));
                // Smoothing uses a frame-rate-independent factor of 1 − e^(−14·dT). At 60 fps that
                // is about 0.21 of the remaining gap per frame.
                actor.Body.transform.position = Vector3.Lerp(actor.Body.transform.position, actor.Position, 1f - Mathf.Exp(-dT * 14f));
                actor.Body.transform.rotation = Quaternion.Slerp(actor.Body.transform.rotation, Quaternion.Euler(0f, member.yaw, 0f), 1f - Mathf.Exp(-dT * 14f));
                InvestigatorAnimator animator = actor.Body.GetComponent<InvestigatorAnimator>();
                if (animator != null)
                {
                    animator.Crouching = member.crouching; animator.Possessed = Possession.Active && Possession.Victim == actor.PeerId; animator.ViewPitch = member.pitch;
                    // The tool shows as held only if the inventory mask has the bit for the
                    // selected tool.
                    animator.Tool = (Tool)member.tool; animator.HasTool = (member.inventory & (1 << member.tool)) != 0;
                    // The host computes interference from live state; peers use the snapshot
                    // value.
                    animator.Interference = Net.IsHost ? InterferenceAt(member.position, member.alive, member.id) : member.interference;
                    animator.Flashlight = member.flashlight; animator.Echo = !member.alive;
                }
            }
            // The host places the ghost body from its own authoritative state.
            if (Net.IsHost)
            {
                // On the host, a visible ghost or a dead local player shows the ghost body.
                ghostBody.SetActive(!Possession.Active && !GhostRole && (Ghost.Visible || PlayerDead));
                ghostBody.transform.position = GhostPosition + Vector3.up * GhostVisualLift(false);
                ghostBody.transform.rotation = Quaternion.Euler(0f, Net.Members.Find(m => m.id == Net.GhostId).yaw, 0f);
            }
            // An echo carries neither a tool nor a flashlight.
            if (!GhostRole && PlayerDead) { toolBody.SetActive(false); flashlight.enabled = false; }
        }

        /// <summary>Plays the local sound and prop effect of a network event.</summary>
        public void PlayNetworkEvent(string action, Vector3 position, int prop)
        {
            // A hunt event has no local effect.
            if (action == "hunt") return;
            // Electrical events play their own sound and stop here.
            if (action == "switch" || action == "snuff" || action == "lightCandle" || action == "fuseBlow" || action == "powerRestore") { ElectricalPresentation.PlaySound(action, position); return; }
            if (action == "objectiveComplete") { HouseSoundscape.OneShot(HouseSoundscape.Clip("Radio"), position + Vector3.up, 0.16f, 10f, 1.15f); return; }
            // Every peer hears entity-created deceit regardless of who initiated it;
            // the ghost and its possessed body get no local warning.
            if (action == "falseSteps") { DeceptionAudio.Steps(position); return; }
            if (action == "falseCall") { if (!GhostRole && !PlayerDead && !LocalPossessed) DeceptionAudio.Call(position); return; }
            // The prop index is bounds-checked before use; invalid indices still play the knock.
            if (action == "storm") { if (prop >= 0 && prop < House.Props.Count) House.Props[prop].Disturb(); HouseSoundscape.OneShot(knock, position + Vector3.up * 0.3f, 0.5f, 14f, 1f); return; }
            if (action == "whisper") { if (!GhostRole && !PlayerDead && !LocalPossessed) HauntingPresence.PlayWhisper(prop); return; }
            if (action == "doorSlam") { if (prop >= 0 && prop < House.Doors.Count) House.Doors[prop].Slam(); return; }
            if (action == "water") { WaterSplash(position); return; }
            // Search and disturb first animate their prop, then fall through to the positional
            // sound below.
            if (action == "search" && prop >= 0 && prop < House.HidingPlaces.Count) House.HidingPlaces[prop].Open();
            if (action == "disturb" && prop >= 0 && prop < House.Props.Count) House.Props[prop].Disturb();
            // Sounds more than 9 m from the local player are skipped.
            if (action != "hunt" && Vector3.Distance(PlayerPosition, position) > 9f) return;
            // The clip follows the action: knock for disturb, hum for device, door opening for
            // search, and shriek for anything else.
            HouseSoundscape.OneShot(action == "disturb" ? knock : action == "device" ? hum : action == "search" ? DoorAudio.OpenClip : shriek,
                position + Vector3.up * 0.8f, action == "device" ? 0.35f : 0.5f, 14f, 1f);
        }

        /// <summary>
        /// True only when exactly one investigator is alive.
        /// </summary>
        public bool LoneInvestigator { get { return Team.FindAll(item => item.Alive).Count == 1; } }
        /// <summary>
        /// Held only when the local player is unlocked, an investigator, alive, not possessed and
        /// not hiding, and either the C key or the development hook is holding the input.
        /// </summary>
        private bool ObjectiveInputHeld { get { bool held = Input.GetKey(KeyCode.C) || objectiveHeldForDevelopment; return !Locked && !GhostRole && !PlayerDead && !LocalPossessed && LocalHiding < 0 && held; } }
        /// <summary>Development hook that holds the objective input without the key;
        /// normal play leaves it false.</summary>
        public void HoldObjectiveForDevelopment(bool held) { objectiveHeldForDevelopment = held; }
        /// <summary>
        /// Clears objective state and every investigator's cooperating flag together.
        /// </summary>
        private void ResetObjectives() { Objectives = new CooperativeState(); foreach (Investigator actor in Team) actor.Cooperating = false; }
    }
}
