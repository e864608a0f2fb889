/*
 * Runs a scripted self-test when the game starts with the -hauntfall-milestone-test argument. The
 * Start coroutine drives HauntGame through a fixed sequence: pickup, inventory limits, drops,
 * falling, teammate retrieval and device placement, then first-person hands, deception for four
 * ghost kinds, Revenant heat sight and Wraith door phasing. Later steps depend on the state
 * earlier ones leave behind, so their order matters. Need counts each check; the first failure
 * logs, exits with code 1 and throws to end the coroutine. Full success logs the count and exits
 * with code 0.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Hauntfall
{
    /// <summary>Deterministic executable assertions for equipment, deception and ghost senses.</summary>
    public sealed class MilestoneChecks : MonoBehaviour
    {
        /// <summary>
        /// Counts every Need reached, the failing one included.
        /// </summary>
        int count;
        HauntGame g;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            foreach (var a in Environment.GetCommandLineArgs())
                if (a == "-hauntfall-milestone-test")
                {
                    new GameObject("Equipment deception and senses checks").AddComponent<MilestoneChecks>();
                    return;
                }
        }

        /// <summary>
        /// Throwing halts the coroutine even where Application.Quit does not stop execution at
        /// once, as in the editor.
        /// </summary>
        void Need(bool ok, string message)
        {
            count++;
            if (ok) return;
            Debug.LogError("MILESTONE_FAILED / " + message);
            Application.Quit(1);
            throw new Exception(message);
        }

        /// <summary>
        /// Sets both the network position and the actor position so later checks see one agreed
        /// location.
        /// </summary>
        void Position(Vector3 point)
        {
            g.SetLocalNetworkPosition(point);
            g.LocalActor.Position = point;
        }

        /// <summary>
        /// First sends every other free item within 2 m back to its camp spot, so the pickup can
        /// only hit this item. ids 1–6 map to group 0 and 7–12 to group 1. The item is then placed
        /// 0.75 m ahead, the cooldown cleared, and the aim taken from 1.6 m eye height.
        /// </summary>
        bool Take(WorldEquipment item, int peer = -1)
        {
            var holder = peer < 0 ? g.LocalActor : g.Team.Find(a => a.PeerId == peer);
            foreach (var other in g.Equipment)
                if (other != item && other.holder < 0 && Vector3.Distance(other.position, holder.Position) < 2)
                    g.SetItemForDevelopment(other, HauntGame.CampToolPosition(other.tool, (other.id - 1) / 6));
            g.SetItemForDevelopment(item, holder.Position + new Vector3(0, .02f, .75f));
            g.ClearEquipmentCooldownForDevelopment(holder.PeerId);
            return g.PickupEquipment(holder, item.id,
                (item.position - (holder.Position + Vector3.up * 1.6f)).normalized);
        }

        IEnumerator Start()
        {
            // Mutes all audio for the run.
            AudioListener.volume = 0;
            yield return null;
            yield return null;
            g = HauntGame.Instance;
            g.StartMatch(false);
            // Each StartMatch is followed by pausing. The drop check later calls TickEquipment
            // directly to move the item.
            g.Paused = true;
            yield return null;

            Position(new Vector3(-5, .08f, -16));
            // 24 items form four camp groups of six under the id grouping used by Take.
            Need(g.Equipment.Count == 24 && g.LocalEquipmentMask == 0,
                "Round starts with finite camp stock and empty hands");
            var emf = g.Equipment.Find(i => i.tool == (int)Tool.EMFMeter);
            Need(Take(emf) && emf.holder == g.LocalActor.PeerId, "Aimed physical pickup transfers ownership");
            // The meter is already claimed, so the same id fails; the aim direction does not
            // matter here.
            Need(!g.PickupEquipment(g.LocalActor, emf.id, Vector3.forward),
                "A claimed item cannot be picked up twice");
            var same = g.Equipment.Find(i => i.tool == (int)Tool.EMFMeter && i.holder < 0);
            // A second EMF meter is refused while one is held.
            Need(!Take(same), "Duplicate tool types cannot occupy inventory slots");
            Need(Take(g.Equipment.Find(i => i.tool == (int)Tool.Thermometer)) && Take(g.Equipment.Find(i => i.tool == (int)Tool.Journal)),
                "Three distinct tools fit in carried inventory");
            var fourth = g.Equipment.Find(i => i.tool == (int)Tool.SpiritBox);
            Need(!Take(fourth) && HauntGame.CarriedCount(g.LocalEquipmentMask) == 3,
                "Fourth pickup is rejected without consuming the item");

            g.ClearEquipmentCooldownForDevelopment(g.LocalActor.PeerId);
            // Each placement clears the cooldown first so that only the rule under test can reject
            // it.
            Need(!g.PlaceEquipment(g.LocalActor, Tool.EMFMeter, Vector3.forward, true) && emf.holder == g.LocalActor.PeerId,
                "Camp items cannot be marked as active evidence devices");

            g.ClearEquipmentCooldownForDevelopment(g.LocalActor.PeerId);
            Need(g.PlaceEquipment(g.LocalActor, Tool.Thermometer, Vector3.forward, false),
                "Q-style drop releases a carried tool");
            // Relies on every other free thermometer lying at z -19 or below, leaving the one just
            // dropped near z -16.
            WorldEquipment dropped = g.Equipment.Find(i => i.tool == (int)Tool.Thermometer && i.holder < 0 && i.position.z > -19);
            float height = dropped.position.y;
            // Waits 0.8 s for physics to drop the item, then TickEquipment reads where it came to
            // rest.
            yield return new WaitForSeconds(.8f);
            g.TickEquipment();
            Need(dropped.position.y < height && dropped.position.y > -.2f,
                "Dropped tools fall onto the real ground");
            // Peer 55 stands 0.6 m to the right; the thermometer is moved in front of it before
            // the pickup.
            var teammate = new Investigator { PeerId = 55, Name = "TEST TEAMMATE",
                Position = g.LocalActor.Position + Vector3.right * .6f };
            g.Team.Add(teammate);
            g.SetItemForDevelopment(dropped, teammate.Position + new Vector3(0, .02f, .75f));
            Need(g.PickupEquipment(teammate, dropped.id, (dropped.position - teammate.Position - Vector3.up * 1.6f).normalized)
                && g.OwnsTool(55, Tool.Thermometer), "A teammate can retrieve a dropped item without cloning it");

            Position(new Vector3(-5, .08f, -3));
            g.ClearEquipmentCooldownForDevelopment(g.LocalActor.PeerId);
            // The player now holds the EMF meter and the journal; the thermometer went to the
            // teammate.
            Need(g.PlaceEquipment(g.LocalActor, Tool.EMFMeter, Vector3.forward, true)
                && emf.deployed && g.Devices.ContainsKey(Tool.EMFMeter), "Placed owned meter becomes a working device");
            g.ClearEquipmentCooldownForDevelopment(g.LocalActor.PeerId);
            Need(g.PickupEquipment(g.LocalActor, emf.id, (emf.position - g.LocalActor.Position - Vector3.up * 1.6f).normalized)
                && !g.Devices.ContainsKey(Tool.EMFMeter), "Picking up a device removes its remote signal source");
            // Drops the meter and journal at once; the mask must end at 0.
            g.DropAllEquipment(g.LocalActor.PeerId, g.LocalActor.Position);
            Need(g.LocalEquipmentMask == 0, "Death-style drop releases every carried item");

            var hands = g.ViewCamera.GetComponent<FirstPersonHands>();
            Need(hands != null && hands.RightHand != null && hands.LeftHand != null
                && hands.Animator.runtimeAnimatorController.animationClips.Length >= 4,
                "Textured first person hands retain the authored animation controller");
            // Two frames let the hand rig follow the supplied tool before measuring. The
            // instrument must sit 0.3–0.9 m from the camera.
            g.SupplyToolForDevelopment(g.LocalActor.PeerId, Tool.EMFMeter);
            g.Tool = Tool.EMFMeter;
            yield return null;
            yield return null;
            var instrument = g.ViewCamera.GetComponentInChildren<EquipmentRack>(true);
            Need(Vector3.Distance(instrument.transform.position, g.ViewCamera.transform.position) > .3f
                && Vector3.Distance(instrument.transform.position, g.ViewCamera.transform.position) < .9f,
                "Instrument is attached at a plausible animated hand distance");
            // One Need per renderer, so the final count grows with the number of hand renderers.
            foreach (var r in hands.GetComponentsInChildren<Renderer>(true))
                Need(r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.Off,
                    "First person geometry cannot obstruct the flashlight");

            // Each kind restarts the match with the local player and the ghost both at (-5, 0.08,
            // 3.5). The first Deceive must fail at Age 0; setting Age to 61 is what lets the later
            // one pass.
            foreach (GhostKind kind in new[] { GhostKind.Wraith, GhostKind.Revenant,
                GhostKind.Poltergeist, GhostKind.Banshee })
            {
                g.FeaturedGhost = (int)kind;
                g.StartMatch(true);
                g.Paused = true;
                yield return null;
                g.GhostPosition = new Vector3(-5, .08f, 3.5f);
                g.SetLocalNetworkPosition(g.GhostPosition);
                g.FaceForDevelopment(0);
                g.Ghost.Power = 30; g.Ghost.Energy = 40;
                Need(!g.Deceive() && g.Ghost.Energy == 40, "Safe period blocks deception / " + kind);
                g.Ghost.Age = 61; g.Ghost.RewardCooldown = 1;
                // Poltergeist stands 3 m south of the first prop. Banshee gets a quarry 2 m ahead
                // with a 45 mark.
                if (kind == GhostKind.Poltergeist)
                {
                    Vector3 toy = g.House.Props[0].Origin;
                    g.GhostPosition = new Vector3(toy.x, .08f, toy.z - 3);
                    g.SetLocalNetworkPosition(g.GhostPosition);
                }
                if (kind == GhostKind.Banshee)
                {
                    var target = g.Team[0];
                    target.Position = g.GhostPosition + Vector3.forward * 2;
                    g.Quarry = target.PeerId;
                    g.MarkLeft = 45;
                }
                // One deception costs 10 energy (40 to 30) and sets a 30 s cooldown, so the second
                // attempt in the same frame fails.
                Need(g.Deceive() && g.Ghost.Energy == 30 && g.DeceptionCooldown == 30, "Distinct deception spends energy with a recovery gate / " + kind);
                Need(g.Ghost.ManifestLeft == 0 && g.Ghost.HuntLeft == 0 && g.SignalTime == 0 && g.Found.Count == 0,
                    "False cues cannot manifest, kill, or fabricate evidence / " + kind);
                Need(!g.Deceive() && g.Ghost.Energy == 30, "Deception cannot be spammed / " + kind);
            }

            g.FeaturedGhost = (int)GhostKind.Revenant;
            g.StartMatch(true);
            g.Paused = true;
            yield return null;
            g.Ghost.Age = 61;
            g.Ghost.Power = 44; g.Ghost.Energy = 30;
            // 44 power fails and 45 passes. The pulse also needs a hunt, and it costs 12 energy
            // (30 to 18) with 6 s of heat and a 35 s cooldown.
            Need(!g.BeginHeatSeek() && g.Ghost.Energy == 30, "Heat sight requires accumulated power");
            g.Ghost.Power = 45; g.Ghost.HuntLeft = 10;
            Need(g.BeginHeatSeek() && g.Ghost.Energy == 18 && g.HeatLeft == 6 && g.HeatCooldown == 35,
                "Revenant can spend energy for a brief heat pulse during a hunt");
            g.GhostPosition = new Vector3(-4, .08f, -5);
            g.Team[0].Position = new Vector3(-5, .08f, -5); // indoors, same floor, behind a wall
            g.Team[1].Position = new Vector3(-5, 4.08f, -5); // same horizontal position above a floor
            g.Team[2].Position = House.Spawn(0); // exterior
            // Team[0] and Team[1] count and the exterior Team[2] does not, so the result is 2.
            Need(g.HeatContacts().Length == 2, "Heat can cross walls and floors but cannot expose outdoor investigators");
            g.Team[0].Hiding = 0;
            Need(g.HeatContacts().Length == 2, "Revenant pulse can detect a hiding investigator");
            // The profile is swapped in place without restarting the match. Banshee sees only
            // Team[1], its quarry.
            g.Ghost.Profile = GhostProfile.All[(int)GhostKind.Banshee];
            g.Quarry = g.Team[1].PeerId; g.MarkLeft = 45;
            Need(g.HeatContacts().Length == 1, "Banshee heat sight is restricted to its quarry");
            g.Ghost.Profile = GhostProfile.All[(int)GhostKind.Poltergeist];
            Need(g.HeatContacts().Length == 0 && !g.BeginHeatSeek(), "Poltergeist cannot acquire another ghost's senses");

            var door = g.House.Doors[1];
            door.SetState(false, false, true);
            g.Ghost.Profile = GhostProfile.All[(int)GhostKind.Wraith];
            var normal = door.transform.forward;
            // Starts 1.1 m behind the closed door. Phasing is updated and transforms synced so
            // colliders match before moving.
            g.SetLocalNetworkPosition(door.Threshold - normal * 1.1f + Vector3.up * .08f);
            g.UpdateDoorPhasing();
            Physics.SyncTransforms();
            // 50 steps of 0.052 m along the door normal total 2.6 m, plus a downward component. An
            // unblocked path ends 1.5 m past the threshold, above the 0.5 m bar.
            for (int i = 0; i < 50; i++) g.MoveForDevelopment((normal * 2.6f + Vector3.down * 3) * .02f);
            Need(Vector3.Dot(g.PlayerPosition - door.Threshold, normal) > .5f && !door.IsOpen,
                "Wraith passes through a closed door without opening it");
            g.Ghost.Profile = GhostProfile.All[(int)GhostKind.Revenant];
            g.SetLocalNetworkPosition(door.Threshold - normal * 1.1f + Vector3.up * .08f);
            g.UpdateDoorPhasing();
            Physics.SyncTransforms();
            for (int i = 0; i < 50; i++) g.MoveForDevelopment((normal * 2.6f + Vector3.down * 3) * .02f);
            // A Revenant must end on the near side, with a negative dot product, and the door must
            // stay closed.
            Need(Vector3.Dot(g.PlayerPosition - door.Threshold, normal) < 0 && !door.IsOpen,
                "Other ghost types still collide with closed doors");
            // Leaves to the menu before reporting the count and exiting with code 0.
            g.Menu();
            Debug.Log("HAUNTFALL_MILESTONE_OK / " + count + " checks passed");
            Application.Quit(0);
        }
    }
}
