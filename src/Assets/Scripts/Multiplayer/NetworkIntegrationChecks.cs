/*
 * Runs an end-to-end multiplayer check, but only when the process is launched with the host or
 * client test flag. The host process opens a loopback session and waits for two clients. It then
 * drives the match through staged scenarios, signalling each stage to clients by setting MatchTime
 * to 1000, 1100, 1200 or 1300; client processes wait for those markers and act their part. Every
 * assertion goes through Need, which counts it and, on failure, logs and quits with code 1. Wait
 * polls a condition each frame up to a real-time deadline before asserting it. Success logs a
 * marker line with the check count and quits with code 0.
 */
using UnityEngine;

namespace Hauntfall
{
    public sealed class NetworkIntegrationChecks : MonoBehaviour
    {
        /// <summary>
        /// Both references are filled in Start, two frames after startup, and are read by every
        /// later step and by SupplyPickupStage.
        /// </summary>
        private HauntGame game;
        private MultiplayerSession net;
        /// <summary>
        /// host selects which branch of Start runs. remoteGhost makes the host give the ghost role
        /// to a client instead of keeping it, and flips the host's own role checks.
        /// </summary>
        private bool host, remoteGhost;
        /// <summary>
        /// Incremented by every Need call, including those made inside the game's Check* methods
        /// that receive Need as a callback; it is reported in the final success log.
        /// </summary>
        private int checks;
        /// <summary>
        /// Matches a whole command-line argument exactly, so a flag that only contains the text
        /// does not count.
        /// </summary>
        private static bool Has(string flag) { return System.Array.IndexOf(System.Environment.GetCommandLineArgs(), flag) >= 0; }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Only the host and client flags create the runner; the remote-ghost flag on its own
            // starts nothing.
            if (Has("-hauntfall-net-host-test") || Has("-hauntfall-net-client-test"))
                new GameObject("Network integration checks").AddComponent<NetworkIntegrationChecks>();
        }
        /// <summary>
        /// Application.Quit does not stop the current frame, so the throw is what ends the
        /// coroutine and keeps any later step from running after a failure.
        /// </summary>
        private void Need(bool condition, string label) { checks++; if (!condition) { Debug.LogError("NET_TEST_FAILED / " + label); Application.Quit(1); throw new System.Exception(label); } }
        private System.Collections.IEnumerator Wait(System.Func<bool> predicate, float seconds, string label)
        {
            // Uses real time so the timeout ignores Time.timeScale; with seconds 5 the loop yields
            // one frame at a time for at most about 5 seconds.
            float end = Time.realtimeSinceStartup + seconds;
            while (!predicate() && Time.realtimeSinceStartup < end) yield return null;
            // The predicate is evaluated once more after the loop, so a condition that becomes
            // true exactly at the deadline still passes.
            Need(predicate(), label);
        }
        private void SupplyPickupStage()
        {
            // Uses the same predicate as whisperTarget in Start, so the meter supplied here is the
            // one the host later looks up by whisperTarget.id.
            NetMember remote = net.Members.Find(m => m.id != net.LocalId && m.id != net.GhostId);
            game.SupplyToolForDevelopment(remote.id, Tool.EMFMeter);
            net.Equip(remote.id, Tool.EMFMeter);
            // MatchTime 1300 is the marker the client waits for before starting its drop and
            // pickup sequence.
            game.MatchTime = 1300f;
        }
        private System.Collections.IEnumerator Start()
        {
            AudioListener.volume = 0;
            yield return null;
            yield return null;
            game = HauntGame.Instance;
            net = game.Net;
            host = Has("-hauntfall-net-host-test");
            remoteGhost = Has("-hauntfall-net-remote-ghost-test");
            net.PortInput = "17877";
            game.Voice.Volume = 0f;
            if (host)
            {
                net.NameInput = "TEST HOST"; net.Host(true, "TEST04");
                Need(net.Active && net.IsHost, "Loopback listener starts");
                // A count of 3 means the host plus two joined clients, and CanStart must also
                // report that everyone is ready.
                yield return Wait(() => net.Members.Count == 3 && net.CanStart, 18, "Two clients join and ready up");
                // With the remote-ghost flag, the ghost role goes to the first member that is not
                // the host.
                if (remoteGhost) net.AssignGhost(net.Members.Find(m => m.id != net.LocalId).id);
                net.StartRound();
                Need(net.Members.FindAll(m => m.id != net.GhostId).TrueForAll(m => !House.Inside(m.position)),
                    "Every investigator starts at camp");
                int spawn = 0;
                foreach (NetMember member in net.Members)
                {
                    if (member.id == net.GhostId) continue;
                    // Lines the non-ghost members up along x from -4.5 in steps of 1.2 (-4.5,
                    // -3.3, ...) at z -6.5. The ghost is skipped without advancing spawn.
                    member.position = new Vector3(-4.5f + spawn++ * 1.2f, .08f, -6.5f);
                    // The avatar, the network correction and, for the host's own member, the local
                    // position are all updated, so every view agrees on the new spot.
                    game.Team.Find(a => a.PeerId == member.id).Position = member.position;
                    net.Correct(member.id, member.position);
                    if (member.id == net.LocalId) game.SetLocalNetworkPosition(member.position);
                    game.SupplyToolForDevelopment(member.id, Tool.EMFMeter);
                }
                // When a client is the ghost, the host is an investigator and deploys its own
                // device. That keeps the expected device count at 2 in both role layouts.
                if (remoteGhost) net.SendAction("deploy", -1);
                Need(net.InMatch && game.Team.Count == 2 && game.GhostRole != remoteGhost,
                    "One ghost host and two human investigators");
                // MatchTime 7 gives client movement time to replicate before positions are
                // compared below.
                yield return Wait(() => net.Devices.Count == 2 && game.MatchTime >= 7f, 12, "Both remote investigators deploy devices");
                // Each remote investigator must end more than 0.3 units past the z of House.Spawn
                // at its index among the non-ghost members. The host's own member is exempt.
                Need(net.Members.FindAll(m => m.id != net.GhostId).TrueForAll(m => m.id == net.LocalId ||
                    m.position.z > House.Spawn(net.Members.FindAll(n => n.id != net.GhostId).IndexOf(m)).z + .3f),
                    "Remote movement is accepted and replicated");
                NetMember investigator = net.Members.Find(m => m.id != net.GhostId);
                // Taken for the first non-ghost member, which is the host itself when the host is
                // an investigator. -1 and Vector3.zero mark hidden ghost fields.
                NetSnapshot guarded = game.CaptureNetworkSnapshot(investigator);
                Need(guarded.appearance == -1 && guarded.profile == -1 && guarded.haunt == -1 &&
                     guarded.ghost == Vector3.zero, "Invisible ghost secrets are omitted from investigator snapshots");
                Need(System.Array.Find(guarded.members, m => m.id == net.GhostId).position == Vector3.zero,
                     "Roster does not leak invisible ghost position");
                net.SendAction("hunt", -1);
                // MatchTime is still low here, so a hunt request must leave HuntLeft at 0.
                Need(game.Ghost.HuntLeft == 0, "Host ghost cannot hunt during safe period");
                // Give the ghost ample resources: direct investigator
                // commands remain non-authoritative either way.
                game.Ghost.Age = 61; game.MatchTime = 61; game.Ghost.Power = 90; game.Ghost.Energy = 100;
                if (!game.GhostRole)
                {
                    // One concurrent frame per remote client proves the host
                    // treats each network identity as a distinct voice source.
                    net.SubmitVoice(VoiceChecks.Tone(), 1);
                    net.SubmitVoice(VoiceChecks.Tone(), 2);
                }
                // During these 2 seconds, investigator clients send their own hunt requests. The
                // ghost client waits 2.7 seconds before sending its request, so it falls outside
                // this window.
                yield return new WaitForSecondsRealtime(2f);
                Need(game.Ghost.HuntLeft == 0f,
                     "Investigator commands cannot invoke ghost abilities even with resources available");
                Vector3 hunter = investigator.position;
                // The ghost is placed directly above the investigator at y 4.08; the client later
                // checks that GhostPosition.y is at least 4.
                hunter.y = 4.08f; game.GhostPosition = hunter; // upstairs manifestation
                if (remoteGhost)
                {
                    net.Members.Find(m => m.id == net.GhostId).position = hunter;
                    net.Correct(net.GhostId, hunter);
                    // The hunt comes from the ghost client's delayed request, so the host only
                    // moves the ghost's member and waits.
                    yield return Wait(() => game.Ghost.HuntLeft > 0, 5, "Remote ghost invokes authoritative hunt");
                }
                else
                {
                    game.SetLocalNetworkPosition(hunter);
                    net.SendAction("hunt", -1);
                }
                // Starting from Power 90, a hunt must leave it in the range 60 to just under 61.
                Need(game.Ghost.HuntLeft > 0 && game.Ghost.Power >= 60 && game.Ghost.Power < 61,
                     "Authoritative ghost hunt consumes resources");
                yield return new WaitForSecondsRealtime(6f);
                // The ghost stays upstairs for the 6-second wait, so nobody on the ground floor
                // may die.
                Need(game.Team.TrueForAll(a => a.Alive), "An upstairs ghost cannot kill investigators through the floor");
                game.CheckNetworkSenses(Need);
                game.CheckNetworkPresence(Need);
                game.CheckNetworkEncounter(Need);
                game.CheckVoiceNetwork(Need);
                game.CheckNetworkTension(Need);

                // Exercise the exterior action replication edge from a known
                // closed door with synced colliders before the action arrives.
                game.House.Doors[0].SetState(false, false, true);
                Physics.SyncTransforms();
                // The client picks the same peer with the same predicate, written against id 1
                // instead of the host's LocalId.
                NetMember doorOperator = net.Members.Find(m => m.id != net.LocalId && m.id != net.GhostId);
                // z -11.4 is past the -11 the client waits for before it faces the door.
                doorOperator.position = new Vector3(-5, .08f, -11.4f); doorOperator.yaw = doorOperator.pitch = 0;
                // MatchTime 1000 tells clients the door stage has begun.
                net.Correct(doorOperator.id, doorOperator.position); game.MatchTime = 1000;
                yield return Wait(() => game.House.Doors[0].IsOpen, 5, "Remote investigator opens a door with a validated action packet");

                // Deterministic supernatural ability acceptance: an observer's
                // packets carry no authority to slam or whisper, while an
                // actual ghost peer must spend resources via authoritative
                // actions.
                yield return new WaitForSecondsRealtime(1f);
                NetMember ghost = net.Members.Find(m => m.id == net.GhostId);
                // Places the ghost inside at z -8.65 facing yaw 180, toward the door.
                ghost.position = new Vector3(-5, .08f, -8.65f); ghost.yaw = 180f; ghost.pitch = 0;
                game.GhostPosition = ghost.position;
                net.Correct(ghost.id, ghost.position);
                if (game.GhostRole) game.SetLocalNetworkPosition(ghost.position);
                game.Ghost.Energy = 40; game.Ghost.AbilityCooldown = 0;
                game.Ghost.RewardCooldown = 0; game.Ghost.HuntLeft = 0;
                // The slam count is recorded first, so the wait below sees only new impacts.
                game.Ghost.Age = 61; game.MatchTime = 1100; int slams = game.House.Doors[0].Audio.Slams;
                // Investigator clients send doorSlam as soon as they see MatchTime 1100, so the
                // door must still be open after this pause.
                yield return new WaitForSecondsRealtime(.45f);
                Need(game.House.Doors[0].IsOpen, "Investigator cannot invoke the ghost door slam");
                if (game.GhostRole) { game.FaceForDevelopment(180); net.SendAction("doorSlam", 0); }
                yield return Wait(() => game.House.Doors[0].Audio.Slams > slams, 5,
                                  "Ghost slam action closes the door and produces an authoritative impact");
                Need(!game.House.Doors[0].IsOpen && game.Ghost.AbilityCooldown > 0,
                     "Authoritative slam applies closure and shared cooldown");
                yield return new WaitForSecondsRealtime(1f);
                NetMember whisperTarget = net.Members.Find(m => m.id != net.LocalId && m.id != net.GhostId);
                // The ghost is set at z -4 facing yaw 0, with the target 1.5 units ahead at z
                // -2.5.
                ghost.position = new Vector3(-5, .08f, -4f); ghost.yaw = 0; net.Correct(ghost.id, ghost.position);
                if (game.GhostRole)
                {
                    game.SetLocalNetworkPosition(ghost.position); game.FaceForDevelopment(0);
                }
                foreach (NetMember member in net.Members)
                {
                    if (member.id == net.GhostId) continue;
                    // Everyone except the target is moved to House.Spawn(1), and hiding is
                    // cleared, so only the target stands in front of the ghost.
                    member.position = member == whisperTarget ? new Vector3(-5, .08f, -2.5f)
                        : House.Spawn(1); member.hiding = -1; net.Correct(member.id, member.position);
                    if (member.id == net.LocalId) game.SetLocalNetworkPosition(member.position);
                }
                game.GhostPosition = ghost.position; game.Ghost.Energy = 30;
                game.Ghost.AbilityCooldown = 0; game.Ghost.RewardCooldown = 0; game.Ghost.HuntLeft = 0;
                // MatchTime 1200 tells clients the whisper stage has begun.
                game.Ghost.Age = 61; game.MatchTime = 1200;
                yield return new WaitForSecondsRealtime(.4f);
                // Investigator clients send their whisper packets on seeing MatchTime 1200, so
                // nothing may have played yet.
                Need(HauntingPresence.Instance.WhispersPlayed == 0,
                     "Investigator whisper packets cannot invoke the ability");
                if (game.GhostRole) net.SendAction("whisper", -1);
                yield return Wait(() => game.Ghost.AbilityCooldown > 0, 4,
                                  "Authoritative whisper action spends resources");
                yield return new WaitForSecondsRealtime(.8f);
                // The host is either the ghost or an investigator who is never the target, so it
                // must hear nothing.
                Need(HauntingPresence.Instance.WhispersPlayed == 0,
                     "Private whisper is never played for the host observer or sender");
                SupplyPickupStage();
                // The item is looked up once, before the client drops it. Both waits then read its
                // holder: first it must go below zero, then return to the target.
                WorldEquipment gearItem = game.Equipment.Find(i => i.holder == whisperTarget.id && i.tool == (int)Tool.EMFMeter);
                yield return Wait(() => gearItem.holder < 0, 5, "Remote drop releases an owned physical item");
                yield return Wait(() => gearItem.holder == whisperTarget.id, 7,
                                  "Remote pickup reclaims the same authoritative item instance");
                game.Finish(false, "Network integration test completed.");
                // A member count of 1 means both clients quit after seeing the finished phase.
                yield return Wait(() => net.Members.Count == 1, 12, "Clients finish and disconnect cleanly");
                Need(!net.InMatch, "Remaining host returns to lobby after a disconnect");
                Debug.Log("HAUNTFALL_NET_HOST_OK / " + checks + " checks passed");
                net.Leave("Left the session."); Application.Quit(0);
            }
            else
            {
                // Host address, port and code must match the host branch for the handshake to
                // succeed.
                net.NameInput = "TEST CLIENT"; net.CodeInput = "TEST04"; net.AddressInput = "127.0.0.1"; net.Join();
                yield return Wait(() => net.LocalMember != null, 10, "Client handshake accepted");
                net.SetReady();
                yield return Wait(() => net.InMatch, 15, "Host starts contract");
                Need(game.Team.Count == 2, "Two human investigator avatars");
                // Only the ghost client sees its profile and haunt during the match; investigators
                // get -1 for both.
                Need(game.GhostRole ? net.LastSnapshot.profile >= 0 && net.LastSnapshot.haunt >= 0 :
                     net.LastSnapshot.profile == -1 && net.LastSnapshot.haunt == -1, "Role-appropriate ghost identity visibility");
                if (!game.GhostRole)
                {
                    yield return Wait(() => House.Inside(game.PlayerPosition), 5, "Test investigators enter the house from camp");
                    net.SendAction("deploy", -1);
                    // The device must come back in host state owned by this client, proving the
                    // deploy action was applied.
                    yield return Wait(() => net.Devices.Exists(d => d.owner == net.LocalId), 5, "Owned device is replicated back from host");
                }
                // Relative movement must be accepted while the wider group
                // is awaiting their input.
                Vector3 before = game.PlayerPosition;
                float moveUntil = Time.realtimeSinceStartup + 1;
                // Moves along (0, -2, 0.8) per second for one second, about 0.8 units of z,
                // comfortably past the 0.3 threshold checked below.
                while (Time.realtimeSinceStartup < moveUntil) { game.MoveForDevelopment(new Vector3(0, -2, .8f) * Time.deltaTime); yield return null; }
                yield return new WaitForSecondsRealtime(.4f);
                Need(net.LocalMember.position.z > before.z + .3f, "Server acknowledges client movement");
                // Waits for the host's MatchTime 61 step, before any hunt has started.
                yield return Wait(() => game.MatchTime >= 61 && game.Phase != Phase.Hunt, 10, "Host supplies mature resource state");
                // Prove voice frames cross the packet transport
                // and the host-side capture/playback path before audition.
                if (!game.GhostRole)
                {
                    net.SubmitVoice(VoiceChecks.Tone(), 1);
                    net.SubmitVoice(VoiceChecks.Tone(), 2);
                }
                if (game.GhostRole)
                {
                    // The 2.7-second delay keeps the ghost's hunt outside the host's 2-second
                    // window for rejected investigator requests.
                    yield return new WaitForSecondsRealtime(2.7f);
                    net.SendAction("hunt", -1);
                }
                else
                {
                    net.SendAction("hunt", -1);
                    yield return new WaitForSecondsRealtime(.5f);
                    // The host ignores this request, so no hunt phase may arrive within half a
                    // second.
                    Need(game.Phase != Phase.Hunt, "Investigator cannot start a hunt");
                }
                yield return Wait(() => game.Phase == Phase.Hunt, 8, "Authoritative hunt reaches client");
                Need(net.LastSnapshot.appearance == (int)game.Appearance && net.LastSnapshot.visible &&
                     game.GhostPosition.y >= 4, "Ghost manifestation replicates on the upper floor");
                Need(game.GhostRole || net.LastSnapshot.profile == -1, "Hunting does not reveal hidden ghost type to investigators");

                yield return Wait(() => game.MatchTime >= 1000, 12, "Host begins door replication check");
                // The same peer the host moved to the front door; the other clients only watch for
                // the result.
                if (!game.GhostRole && net.LocalId == net.Members.Find(m => m.id != 1 && m.id != net.GhostId).id)
                {
                    yield return Wait(() => game.PlayerPosition.z < -11, 3, "Remote door operator reaches the front approach");
                    game.FaceForDevelopment(0); yield return new WaitForSecondsRealtime(.65f);
                    net.SendAction("door", 0);
                }
                // Bit 0 of the snapshot's door mask is door 0, and it must agree with the local
                // door object.
                yield return Wait(() => net.LastSnapshot != null && (net.LastSnapshot.doors & 1) != 0 &&
                    game.House.Doors[0].IsOpen, 5, "Open door state reaches remote client");

                yield return Wait(() => game.MatchTime >= 1100, 5, "Host begins slam replication check");
                if (game.GhostRole) { game.FaceForDevelopment(180); yield return new WaitForSecondsRealtime(.7f); }
                // Every client sends the slam, but the host acts only on the ghost's request.
                net.SendAction("doorSlam", 0);
                yield return Wait(() => game.House.Doors[0].Audio.Slams > 0 && !game.House.Doors[0].IsOpen, 5,
                                  "Door slam animation and single impact reach remote client");
                // Exactly one impact must play even though later snapshots keep reporting the door
                // as closed.
                Need(game.House.Doors[0].Audio.Slams == 1, "State updates do not duplicate the slam impact");
                yield return Wait(() => game.MatchTime >= 1200, 6, "Host begins private whisper replication check");
                if (game.GhostRole) { game.FaceForDevelopment(0); yield return new WaitForSecondsRealtime(.7f); }
                net.SendAction("whisper", -1);
                // Matches the host's whisperTarget choice, so only that investigator expects to
                // hear anything.
                bool recipient = !game.GhostRole && net.LocalId ==
                    net.Members.Find(m => m.id != 1 && m.id != net.GhostId).id;
                if (recipient)
                {
                    yield return Wait(() => HauntingPresence.Instance.WhispersPlayed == 1, 5,
                                      "Only the targeted investigator receives the whisper");
                    // A pan magnitude above 0.9 means the whisper plays almost entirely in one
                    // ear.
                    Need(Mathf.Abs(HauntingPresence.Instance.WhisperSource.panStereo) > .9f,
                         "Whisper arrives panned to one ear");
                }
                yield return Wait(() => game.MatchTime >= 1300f, 7, "Host begins physical equipment replication check");
                if (recipient)
                {
                    yield return Wait(() => net.LastSnapshot.equipment != null &&
                        System.Array.Exists(net.LastSnapshot.equipment, i => i.holder == net.LocalId && i.tool == (int)Tool.EMFMeter), 3,
                        "Remote investigator receives an owned meter");
                    // Exercise the drop and pickup path from a supplied equipment
                    // state: drop, then pick up while aiming at the exact
                    // authoritative item instance above.
                    var item = System.Array.Find(net.LastSnapshot.equipment, i => i.holder == net.LocalId && i.tool == (int)Tool.EMFMeter);
                    // The id is kept so the drop and pickup checks follow this exact item instead
                    // of any meter.
                    int itemId = item.id;
                    game.Tool = Tool.EMFMeter;
                    yield return new WaitForSecondsRealtime(.2f);
                    net.SendAction("drop", -1);
                    yield return Wait(() => System.Array.Exists(net.LastSnapshot.equipment, i => i.id == itemId && i.holder < 0), 4,
                        "Dropped meter instance is replicated to its former holder");
                    yield return new WaitForSecondsRealtime(1f);
                    item = System.Array.Find(net.LastSnapshot.equipment, i => i.id == itemId);
                    // The client aims at the dropped item's replicated position before requesting
                    // pickup by its id.
                    game.AimForDevelopment(item.position);
                    yield return new WaitForSecondsRealtime(.2f);
                    net.SendAction("pickup", itemId);
                    yield return Wait(() => System.Array.Exists(net.LastSnapshot.equipment, i => i.id == itemId && i.holder == net.LocalId), 4,
                        "Aimed pickup transfers that exact item back through the transport");
                }
                yield return Wait(() => game.Phase == Phase.Finished, 12, "Authoritative outcome reaches client");
                // Checked after the match has finished, so no whisper may have arrived late at any
                // client.
                Need(HauntingPresence.Instance.WhispersPlayed == (recipient ? 1 : 0),
                     "Non-recipients never receive private whisper audio");
                if (!game.GhostRole) Need(game.Voice.ReceivedFrames >= 2,
                    "Remote speech traverses transport and reaches audio playback");
                // Once the match ends, ghost identity fields are revealed to every client.
                Need(net.LastSnapshot.profile >= 0 && net.LastSnapshot.haunt >= 0, "Outcome reveals ghost identity and haunt");
                Debug.Log("HAUNTFALL_NET_CLIENT_OK / " + checks + " checks passed");
                Application.Quit(0);
            }
        }
    }
}
