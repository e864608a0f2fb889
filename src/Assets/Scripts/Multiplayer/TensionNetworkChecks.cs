/*
 * Runs a scripted three-peer multiplayer check when the game is launched with the host or client
 * flag. Boot adds this component after the scene loads, and Start runs as a coroutine down either
 * the host path or the client path. The host moves peers into place and raises g.MatchTime to
 * 1400, 1500, 1600, 1700 and 1800 to mark each stage. Clients wait for those values to learn which
 * stage has begun. Need counts each passed check, and on the first failure it logs, quits with
 * code 1 and throws, which ends the coroutine.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Hauntfall
{
    // Multi-peer unsupervised transport checks for cast presentation ownership,
    // shared investigation completion, and reward serialization.
    public sealed class TensionNetworkChecks : MonoBehaviour
    {
        HauntGame g;
        MultiplayerSession net;
        /// <summary>
        /// Counts every Need call; the final success log reports this number.
        /// </summary>
        int checks;
        bool host;
        /// <summary>
        /// With the remote flag, the host gives the ghost role to another peer and plays an
        /// investigator itself.
        /// </summary>
        bool remote;
        /// <summary>
        /// Matches whole arguments exactly, not prefixes.
        /// </summary>
        static bool Has(string flag) { return Array.IndexOf(Environment.GetCommandLineArgs(), flag) >= 0; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Without either flag no component is created, so normal launches never run these
            // checks.
            if (Has("-hauntfall-tension-net-host") || Has("-hauntfall-tension-net-client"))
                new GameObject("Haunting transport checks").AddComponent<TensionNetworkChecks>();
        }

        /// <summary>
        /// Records the check before testing it, so the count includes a failing check.
        /// </summary>
        void Need(bool ok, string label)
        {
            checks++;
            if (!ok) { Debug.LogError("TENSION_NET_FAILED / " + label); Application.Quit(1); throw new Exception(label); }
        }

        /// <summary>
        /// Polls once per frame against real time, so a changed timeScale does not stretch the
        /// timeout. The condition is tested again after the loop, so it still passes if it became
        /// true on the last frame.
        /// </summary>
        IEnumerator Until(Func<bool> condition, float timeout, string label)
        {
            float end = Time.realtimeSinceStartup + timeout;
            while (!condition() && Time.realtimeSinceStartup < end) yield return null;
            Need(condition(), label);
        }

        /// <summary>
        /// Writes the pose into the session member and sends a correction. It also updates the
        /// investigator body that has this peer id. For the local peer it moves and turns the local
        /// player too, so every view of the pose agrees.
        /// </summary>
        void Place(NetMember member, Vector3 point, float yaw)
        {
            member.position = point; member.yaw = yaw; member.pitch = 0;
            net.Correct(member.id, point);
            Investigator body = g.Team.Find(t => t.PeerId == member.id);
            if (body != null) { body.Position = point; body.Yaw = yaw; }
            if (member.id == net.LocalId) { g.SetLocalNetworkPosition(point); g.FaceForDevelopment(yaw); }
        }

        IEnumerator Start()
        {
            // The checks exercise transport, not listener volume.
            AudioListener.volume = 0;
            yield return null; yield return null;
            g = HauntGame.Instance; net = g.Net;
            host = Has("-hauntfall-tension-net-host"); remote = Has("-hauntfall-tension-net-remote");
            // Both paths set the same port and code, and the host passes the same code to Host.
            net.PortInput = "17878"; net.CodeInput = "TENSION05";

            if (host)
            {
                net.Host(true, "TENSION05");
                // Three members means the host plus two clients.
                yield return Until(() => net.Members.Count == 3 && net.CanStart, 15, "Three peers ready for haunting checks");
                if (remote) net.AssignGhost(net.Members.Find(m => m.id != net.LocalId).id);
                net.StartRound();

                // If the host is the ghost, the reader is one client and the operator is the
                // other. If not, the operator is the host, because it is neither the ghost nor the
                // reader.
                NetMember ghost = net.Members.Find(m => m.id == net.GhostId);
                NetMember reader = net.Members.Find(m => m.id != net.LocalId && m.id != net.GhostId);
                NetMember operatorMember = net.Members.Find(m => m.id != net.GhostId && m.id != reader.id);
                // Full energy and zero cooldown let the ghost afford both casts without waiting.
                g.Ghost.Age = 180; g.Ghost.Power = 45; g.Ghost.Energy = 100; g.Ghost.AbilityCooldown = 0;
                Place(ghost, new Vector3(-4.4f, .08f, -2.4f), 180);
                g.GhostPosition = ghost.position;
                Place(reader, new Vector3(-4.4f, .08f, -4f), 180);
                Place(operatorMember, House.Spawn(1), 0);
                g.MatchTime = 1400;
                yield return new WaitForSecondsRealtime(.4f);
                // Investigator clients send scare packets at this stage. This check proves they
                // were refused and spent no cooldown.
                Need(g.LastScare == null && g.ScareCooldown == 0, "Investigator scare packets are rejected before spending energy");
                // When the ghost is a client, its cast comes over the wire after a delay instead.
                if (g.GhostRole) net.SendAction("scare", 2);
                yield return Until(() => g.LastScare != null && g.LastScare.kind == 2, 4, "Ghost casts the private presence through an action packet");
                Need(g.LastScare.target == reader.id && g.Ghost.ManifestLeft == 0 && g.Found.Count == 0,
                    "Private encounter retains its recipient without creating evidence or manifesting the entity");
                yield return new WaitForSecondsRealtime(.7f);
                g.MatchTime = 1500;
                yield return new WaitForSecondsRealtime(.5f);
                // The casting ghost still sees its private apparition; an investigator host does
                // not, because it is not the target.
                Need(ScarePresentation.ActiveCount == (g.GhostRole ? 1 : 0), "Host sees a private encounter only when it is the casting ghost");

                Place(ghost, new Vector3(-4.5f, .08f, -6.3f), 0);
                g.GhostPosition = ghost.position; g.Ghost.AbilityCooldown = g.ScareCooldown = 0;
                g.MatchTime = 1600;
                if (g.GhostRole) net.SendAction("scare", 4);
                yield return Until(() => g.LastScare.kind == 4, 4, "Ghost casts a room blackout through the transport");
                yield return new WaitForSecondsRealtime(1);
                // A light multiplier under .2 at a point in the room shows the blackout has
                // darkened it.
                Need(ScarePresentation.LightMultiplier(new Vector3(-4, .05f, -3)) < .2f,
                    "Shared room encounter reaches the host");

                Place(reader, HauntGame.ObjectivePositions[1], 0);
                Place(operatorMember, HauntGame.ObjectivePositions[0], 0);
                g.Found.Add(Evidence.EMF);
                g.MatchTime = 1700;
                // The host holds the objective only as an investigator; a ghost host leaves it to
                // the clients.
                if (!g.GhostRole) g.HoldObjectiveForDevelopment(true);
                yield return new WaitForSecondsRealtime(1.5f);
                // No peer owns a meter yet, so survey progress must stay at zero.
                Need(g.Objectives.survey == 0, "Holding the remote array without an owned meter cannot advance the objective");
                // Giving the reader an EMF meter is what lets progress begin.
                g.SupplyToolForDevelopment(reader.id, Tool.EMFMeter);
                yield return Until(() => g.Objectives.survey > 1, 4, "Remote held-C poses advance the host-owned survey");
                yield return Until(() => g.Objectives.surveyDone, 15, "Separated peers complete the camp-linked survey together");
                // The tolerance is tight, so a ward reward applied twice would fail this check.
                Need(Mathf.Abs(g.Investigation.WardWork - 60) < .01f, "Cooperative completion applies one authoritative ward reward");

                g.MatchTime = 1800; g.HoldObjectiveForDevelopment(false);
                // Clients quit once they see MatchTime 1800, which leaves the host as the only
                // member.
                yield return Until(() => net.Members.Count == 1, 8, "Haunting clients acknowledge shared completion and leave");
                Debug.Log("HAUNTFALL_TENSION_NET_HOST_OK / " + checks + " checks passed");
                net.Leave("Left the session."); Application.Quit();
            }
            else
            {
                // Joins the host on the same machine.
                net.AddressInput = "127.0.0.1"; net.Join();
                yield return Until(() => net.LocalMember != null, 10, "Haunting client handshakes");
                net.SetReady();
                yield return Until(() => net.InMatch, 15, "Haunting contract starts");
                yield return Until(() => g.MatchTime >= 1400, 5, "Private encounter stage is replicated");
                g.FaceForDevelopment(180);
                // Investigator clients send at once, and those packets must be refused. The ghost
                // waits .75 s so its real cast lands after the host's .4 s rejection check.
                if (g.GhostRole) { yield return new WaitForSecondsRealtime(.75f); net.SendAction("scare", 2); }
                else net.SendAction("scare", 2);
                yield return Until(() => g.MatchTime >= 1500, 6, "Private encounter is cast");
                // Treats peer id 1 as the host and picks the reader the same way the host did.
                bool targeted = !g.GhostRole && net.LocalId == net.Members.Find(m => m.id != 1 && m.id != net.GhostId).id;
                Need(ScarePresentation.ActiveCount == ((g.GhostRole || targeted) ? 1 : 0),
                    "Only the casting ghost and intended investigator receive the private apparition");

                yield return Until(() => g.MatchTime >= 1600, 5, "Blackout stage is replicated");
                // The ghost turns to face 0 before the blackout cast, just as the host's ghost is
                // placed.
                if (g.GhostRole) { g.FaceForDevelopment(0); yield return new WaitForSecondsRealtime(.35f); net.SendAction("scare", 4); }
                yield return Until(() => ScarePresentation.LightMultiplier(new Vector3(-4, .05f, -3)) < .2f, 5,
                    "Room blackout reaches every client");

                yield return Until(() => g.MatchTime >= 1700, 5, "Cooperative survey stage starts");
                if (!g.GhostRole) g.HoldObjectiveForDevelopment(true);
                yield return Until(() => g.Objectives.survey > 1, 7, "Authoritative objective progress returns to clients");
                yield return Until(() => g.MatchTime >= 1800, 16, "Authoritative completion reaches clients");
                // Clients accept at least 60, because they only see the reward after snapshot
                // replication.
                Need(g.Objectives.surveyDone && g.Investigation.WardWork >= 60,
                    "Survey completion and reward survive snapshot replication");
                g.HoldObjectiveForDevelopment(false);
                Debug.Log("HAUNTFALL_TENSION_NET_CLIENT_OK / " + checks + " checks passed");
                net.Leave("Left the session."); Application.Quit();
            }
        }
    }
}
