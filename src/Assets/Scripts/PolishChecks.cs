/*
 * Three test behaviours each start only when their own command-line flag is present, drive the
 * running scene's HauntGame through scripted steps, and then quit the application. PolishChecks
 * runs in one process with HauntGame's own updates disabled, so state changes only through direct
 * calls such as TickElectrical. It covers stance, candles, switches, fuses, match reset and the
 * voice DSP. PolishNetworkChecks runs as a host or client on loopback, and the host steps everyone
 * through stages by writing MatchTime values that the clients poll for. PolishPreview poses the
 * player seven times and saves a screenshot of each pose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Hauntfall {
	public sealed class PolishChecks : MonoBehaviour {
		/// <summary>
		/// Filled in Start once two frames have passed; every helper below reads it.
		/// </summary>
		HauntGame g;
		/// <summary>
		/// Counts every Need call, passed or failed, and is printed in the success log.
		/// </summary>
		int checks;

		/// <summary>
		/// Runs after the first scene loads, so HauntGame.Instance can exist by the time Start
		/// reads it.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Boot() {
			if (Array.IndexOf(Environment.GetCommandLineArgs(), "-hauntfall-polish-test") >= 0)
				new GameObject("Atmosphere, electrical, stance and voice checks").AddComponent<PolishChecks>();
		}
		/// <summary>
		/// Counts the check before testing it. On failure it logs, requests exit code 1 and throws,
		/// and the throw ends the calling coroutine so no later step runs.
		/// </summary>
		void Need(bool ok, string label) {
			checks++;
			if (ok) return;
			Debug.LogError("POLISH_FAILED / " + label);
			Application.Quit(1);
			throw new Exception(label);
		}
		HouseInteractable Item(HouseUse kind, int id) {
			// Scans every HouseInteractable in the scene on each call and returns null if none
			// matches, so a missing item fails at the caller's first member access.
			return Array.Find(FindObjectsByType<HouseInteractable>(FindObjectsSortMode.None), i => i.Kind == kind && i.Id == id);
		}
		void Place(Vector3 feet) {
			g.SetLocalNetworkPosition(feet);
			g.Team[0].Position = feet;
			// Flushes the moved transforms into physics now, so overlap tests such as CanStandAt
			// see the new position in the same frame without waiting for a simulation step.
			Physics.SyncTransforms();
		}
		bool Use(HouseInteractable item, Vector3 feet) {
			Place(feet);
			// Aims 0.04 above the object's pivot for fuses, 0.04 below it for candles, and at the
			// pivot for everything else.
			float lift = item.Kind == HouseUse.Fuse ? 0.040f : item.Kind == HouseUse.Candle ? -0.040f : 0f;
			// The ray starts at the first team actor's eye height above the given feet, so the aim
			// depends on the current stance.
			Vector3 from = feet + Vector3.up * HauntGame.ActorEyeHeight(g.Team[0]);
			Vector3 aim = ((item.transform.position + Vector3.up * lift) - from).normalized;
			return g.UseHouse(g.Team[0].PeerId, item, aim);
		}
		IEnumerator Start() {
			// Mutes output and waits two frames before looking up HauntGame.
			AudioListener.volume = 0f;
			yield return null; yield return null;
			g = HauntGame.Instance;
			g.StartMatch(false);
			// Disabling HauntGame stops its per-frame logic, so electrical and stance state change
			// only through the explicit calls below.
			g.enabled = false;
			g.Paused = false;
			// An age of 180 is past the early-match guard that the fuse section later tests with
			// age 30.
			g.Ghost.Age = 180f;

			Need(g.House.Props.Count >= 60 && g.House.Flames.Count == 18, "Domestic dressing provides many separate objects and eighteen working wick flames");
			Need(g.Electrical.fuses.Length == 3 && g.House.SwitchLevers.Count == 8 && g.House.CircuitRooms.Count == 8, "Three spare fuses and a switched ceiling circuit in every room");
			foreach (var prop in g.House.Props)
				Need(prop.GetComponentInChildren<BoxCollider>() != null, "Loose household object can be targeted / " + prop.name);
			// LocalEyeHeight is compared exactly against 1.04f.
			Need(g.SetCrouched(true, false) && g.LocalEyeHeight == 1.04f && g.LocalActor.Crouching, "Crouching changes the controller stance and camera target");
			CharacterController controller = g.ViewCamera.GetComponentInParent<CharacterController>();
			Need(Mathf.Abs(controller.height - 1.2f) < 0.001f, "Crouch lowers the physical capsule");
			// A temporary slab is placed over the x 3, z -20 spot that the next Place call moves
			// the player to.
			GameObject temporaryOverhead = House.Box("Temporary test headroom", new Vector3(3, 1.56f, -20), new Vector3(1, 0.25f, 1), g.House.Wood, true);
			Place(new Vector3(3, 0.08f, -20));
			Need(!HauntGame.CanStandAt(g.PlayerPosition) && !g.SetCrouched(false, false) && g.LocalCrouching, "Low headroom keeps the player crouched");
			// Destroy takes effect at the end of the frame, so the yield is needed before the
			// headroom is really gone for the stand-up check.
			UnityEngine.Object.Destroy(temporaryOverhead);
			yield return null;
			Need(g.SetCrouched(false, false) && controller.height == 1.8f, "Standing restores the full capsule when clear");
			// Both flags are forced on together; CheckStanceForDevelopment must then clear
			// Sprinting.
			g.LocalActor.Crouching = true; g.LocalActor.Sprinting = true;
			g.CheckStanceForDevelopment();
			Need(!g.LocalActor.Sprinting, "Crouching cannot drain sprint or generate sprint noise");
			g.SetCrouched(false, true);

			// Rig indices 0 to 3 are each built, checked for head, calf and foot bones, and
			// destroyed.
			for (int i = 0; i < 4; i++) {
				GameObject body = InvestigatorModel.Create("Crouch rig check", i);
				body.transform.position = new Vector3(3, 0, -20);
				InvestigatorAnimator motion = body.GetComponent<InvestigatorAnimator>();
				Transform head = InvestigatorModel.Find(body.transform, "Bip01 Head"), foot = InvestigatorModel.Find(body.transform, "Bip01 L Foot");
				Need(head && foot && InvestigatorModel.Find(body.transform, "Bip01 L Calf"), "Imported body has a complete crouch leg chain / " + i);
				// One frame lets the animator produce a standing pose before its head and foot
				// heights are recorded.
				yield return null;
				float standing = motion.VisualHeadHeight, ground = motion.VisualFootHeight;
				motion.Crouching = true;
				// 0.3 s lets the crouch blend progress. The head must then drop more than 0.32
				// while the foot moves less than 0.13.
				yield return new WaitForSeconds(0.30f);
				Need(motion.VisualHeadHeight < standing - 0.32f && Mathf.Abs(motion.VisualFootHeight - ground) < 0.13f, "Crouch bends the authored model while keeping feet grounded / " + i + " / head " + standing + " -> " + motion.VisualHeadHeight + " / foot " + ground + " -> " + motion.VisualFootHeight);
				UnityEngine.Object.Destroy(body);
			}

			HouseInteractable candle = Item(HouseUse.Candle, 1);
			int candleId = candle.Id;
			// The interactable's Id is used directly as an index into Flames.
			NaturalFlame flame = g.House.Flames[candleId];
			Vector3 candleFeet = new Vector3(candle.transform.position.x - 0.5f, 0.08f, candle.transform.position.z - 0.7f);
			// Use toggles the wick, so the first call puts it out and the second relights it. Each
			// toggle is followed by a frame so the light component can update.
			Need(Use(candle, candleFeet) && !g.FlameLit(candleId), "Investigator can extinguish a reachable wick");
			yield return null;
			Need(!flame.Lit && !flame.Glow.enabled, "Extinguished candle has neither flame nor light");
			Need(Use(candle, candleFeet) && g.FlameLit(candleId), "Investigator can relight a candle");
			yield return null;
			Need(flame.Lit && flame.Glow.enabled && flame.Glow.intensity > 0f, "A lit wick emits warm point light");

			HouseInteractable sw = Item(HouseUse.Switch, 0);
			Vector3 swFeet = sw.transform.position + Vector3.left * 0.8f; swFeet.y = 0.08f;
			// Switch 0 toggles room circuit 0, first off and then back on while mains power is
			// still intact.
			Need(Use(sw, swFeet) && !g.RoomLightOn(0), "Room switch extinguishes its actual ceiling circuit");
			Need(Use(sw, swFeet) && g.RoomLightOn(0), "Room switch restores its circuit when mains is available");

			HouseInteractable spare = Item(HouseUse.Fuse, 0);
			Vector3 spareFeet = spare.transform.position - Vector3.forward * 0.9f; spareFeet.y = 0.08f;
			// CarriedFuse returns the index of the pocketed spare, 0 here, and a negative value
			// when nothing is carried.
			Need(Use(spare, spareFeet) && g.CarriedFuse(g.LocalActor.PeerId) == 0, "A real, aimed spare fuse can be pocketed");
			// Using the same spare again must fail. Below, a second spare is also refused while
			// one is already held.
			Need(!Use(spare, spareFeet), "An owned spare cannot be picked up twice");
			HouseInteractable secondSpare = Item(HouseUse.Fuse, 1);
			Vector3 secondFeet = secondSpare.transform.position - Vector3.forward * 0.9f; secondFeet.y = 0.08f;
			Need(!Use(secondSpare, secondFeet), "Only one spare can be pocketed at once");

			HouseInteractable panel = Item(HouseUse.Panel, 0);
			Vector3 repairFeet = HauntGame.FusePanelPosition + Vector3.right * 0.95f; repairFeet.y = 0.08f;
			// Ghost power 45, energy 100, no cooldown and age 30. Only age blocks the first
			// attempt, and only power 44 blocks the second.
			g.GhostPosition = repairFeet; g.Ghost.Power = 45; g.Ghost.Energy = 100;
			g.Ghost.AbilityCooldown = 0; g.Ghost.Age = 30;
			Need(!g.BlowFuse() && g.HousePower, "First-minute protection prevents a blown fuse");
			g.Ghost.Age = 180; g.Ghost.Power = 44;
			Need(!g.BlowFuse(), "Fuse attack requires developed spectral power");
			g.Ghost.Power = 45;
			// At power 45 and age 180 the attack succeeds; energy going from 100 to 82 checks an
			// 18-point cost.
			Need(g.BlowFuse() && g.Electrical.blown && !g.HousePower && g.Ghost.Energy == 82, "Ghost burns the main fuse at its panel and pays eighteen energy");
			yield return null;
			// MoveNext confirms CircuitRooms is not empty, so the foreach below cannot pass with
			// zero iterations.
			Need(flame.Lit && flame.Glow.enabled && g.House.CircuitRooms.Keys.GetEnumerator().MoveNext(), "Power failure leaves independent candlelight burning");
			foreach (Light light in g.House.CircuitRooms.Keys)
				Need(g.CircuitLevel(light) == 0, "Blown mains disables every switched ceiling light");
			// Repair is held through RepairForDevelopment and advanced by TickElectrical. One
			// second leaves repair at 1 with the fuse still blown.
			Need(Use(panel, repairFeet), "Investigator with a spare starts replacing the main fuse");
			g.RepairForDevelopment(true);
			g.TickElectrical(1.00f);
			Need(g.Electrical.repair == 1 && g.Electrical.blown, "Repair takes held time rather than one click");
			// Releasing and ticking 0.1 s must clear repairPeer to -1 while the spare stays
			// carried.
			g.RepairForDevelopment(false); g.TickElectrical(0.1f);
			Need(g.Electrical.repairPeer == -1 && g.CarriedFuse(g.LocalActor.PeerId) == 0, "Releasing repair cancels without consuming the spare");
			Need(Use(panel, repairFeet), "Cancelled repair can be restarted");
			g.RepairForDevelopment(true);
			// After the restart, three one-second ticks finish the repair. Fuse owner -2 marks a
			// consumed spare, while -1 marks one lying free in the house.
			for (int i = 0; i < 3; i++) g.TickElectrical(1);
			g.RepairForDevelopment(false);
			Need(g.HousePower && !g.Electrical.blown && g.Electrical.fuses[0].owner == -2 && g.CarriedFuse(g.LocalActor.PeerId) < 0, "Three held seconds consume exactly one fuse and restore mains");
			// The cooldown is zeroed, so any refusal here must come from a separate post-repair
			// restriction.
			g.Ghost.AbilityCooldown = 0;
			Need(!g.BlowFuse(), "Fuse attack has a three-minute recovery after repair");
			Need(Use(secondSpare, secondFeet), "A replacement spare can be carried after consumption");
			// Dropping equipment must return spare 1 to the world with owner -1.
			g.DropAllEquipment(g.LocalActor.PeerId, g.PlayerPosition);
			Need(g.Electrical.fuses[1].owner == -1 && g.CarriedFuse(g.LocalActor.PeerId) < 0, "Death drops the carried spare instead of deleting it");

			// Clears the bit for the first anchor flame in the flames bitmask, so the following
			// StartMatch has a lit state it must restore.
			g.Electrical.flames &= ~(1 << g.House.AnchorFlames[0]);
			g.StartMatch(false); g.enabled = false;
			Need(g.HousePower && !g.Electrical.blown && g.Electrical.fuses[0].owner == -1 && g.FlameLit(g.House.AnchorFlames[0]) && !g.LocalCrouching, "Fresh contract resets mains, spare ownership, candle states and crouch");

			for (int profile = 0; profile < 5; profile++) {
				BodyVoiceDsp voice = new BodyVoiceDsp(); voice.SetProfile(profile);
				int crossings = 0; float previous = 0; double sum = 0, distortion = 0;
				bool finite = true;
				// 16000 samples of a 330 Hz sine at amplitude 0.25, taken as one second at 16000
				// samples per second.
				for (int i = 0; i < 16000; i++) {
					float x = 0.25f * Mathf.Sin(i * 2 * Mathf.PI * 330 / 16000);
					float y = voice.Process(x);
					finite &= !float.IsNaN(y) && !float.IsInfinity(y) && Mathf.Abs(y) <= 0.92f;
					// The first 4000 samples are skipped to let the DSP settle. The remaining
					// 12000 are 0.75 s, which is why the crossing count is divided by 0.75.
					if (i >= 4000) {
						if (previous <= 0 && y > 0) crossings++;
						// An unprocessed 0.25 sine adds about 0.03125 per sample, or 375 over
						// 12000 samples, so sum > 50 needs roughly 13 percent of that energy.
						sum += y * y; distortion += Math.Abs(y - x);
					}
					previous = y;
				}
				Need(finite, "Voice profile stays finite and bounded / " + profile);
				float measuredHz = crossings / 0.75f;
				Need(sum > 50 && distortion > 100, "Body voice changes audible timbre without muting speech / " + profile);
				// Profiles 1 and 2 must measure 335 to 385 Hz and the rest 240 to 320 Hz. For
				// example, 270 upward crossings in 0.75 s measure 360 Hz.
				Need(profile == 1 || profile == 2 ? measuredHz > 335f && measuredHz < 385f : measuredHz > 240f && measuredHz < 320f, "Streaming body profile shifts pitch in its intended direction / " + profile + " / " + measuredHz);
			}
			VoiceBuffer buffer = new VoiceBuffer(); buffer.Configure(2, false);
			float[] block = new float[640]; for (int i = 0; i < block.Length; i++) block[i] = 0.2f;
			// Two 640-sample blocks are queued under body 2; reconfiguring to body 1 must leave
			// the queue empty.
			buffer.Push(block); buffer.Push(block); buffer.Configure(1, false);
			Need(buffer.Queued == 0, "Changing occupied body flushes the old processed voice queue");

			Debug.Log("HAUNTFALL_POLISH_OK / " + checks + " checks passed");
			Application.Quit();
		}
	}

	/// <summary>
	/// Host and client halves of a three-player loopback test, chosen by command-line flags, that
	/// exchange fuse, crouch and voice state over the session.
	/// </summary>
	public sealed class PolishNetworkChecks : MonoBehaviour {
		HauntGame g; MultiplayerSession net; int checks; bool host;
		/// <summary>
		/// Reports whether an exact argument appears on the command line.
		/// </summary>
		static bool Has(string f) { return Array.IndexOf(Environment.GetCommandLineArgs(), f) >= 0; }
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Boot() {
			if (Has("-hauntfall-polish-net-host") || Has("-hauntfall-polish-net-client")) new GameObject("Electrical, crouch and body voice transport checks").AddComponent<PolishNetworkChecks>();
		}
		/// <summary>
		/// Same failure contract as the single-process Need: count, log, request exit 1, throw.
		/// </summary>
		void Need(bool ok, string label) {
			checks++;
			if (ok) return;
			Debug.LogError("POLISH_NET_FAILED / " + label);
			Application.Quit(1);
			throw new Exception(label);
		}
		/// <summary>
		/// Polls every frame against real time, so time scale has no effect. It then evaluates the
		/// condition once more through Need, so a condition that became true on the final frame
		/// still passes.
		/// </summary>
		IEnumerator Until(Func<bool> condition, float seconds, string label) {
			float end = Time.realtimeSinceStartup + seconds;
			while (!condition() && Time.realtimeSinceStartup < end) yield return null;
			Need(condition(), label);
		}
		void Place(NetMember member, Vector3 feet, Vector3 aim) {
			member.position = feet;
			// Pitch is taken from an eye 1.6 above the feet and is positive when the target is
			// lower. Yaw uses atan2 of x over z, so a target straight along +z gives 0.
			member.pitch = -Mathf.Asin((aim - feet - Vector3.up * 1.6f).normalized.y) * Mathf.Rad2Deg;
			member.yaw = Mathf.Atan2(aim.x - feet.x, aim.z - feet.z) * Mathf.Rad2Deg;
			// Corrects the position on the session and moves the matching Investigator if one
			// exists. For the local member it also sets the local position and aim.
			net.Correct(member.id, feet);
			Investigator body = g.Team.Find(a => a.PeerId == member.id); if (body != null) body.Position = feet;
			if (member.id == net.LocalId) { g.SetLocalNetworkPosition(feet); g.AimForDevelopment(aim); }
		}
		IEnumerator Start() {
			AudioListener.volume = 0f;
			yield return null; yield return null;
			g = HauntGame.Instance; net = g.Net; g.enabled = false;
			// Every process uses the same port and code, so clients join the host started here.
			net.PortInput = "17879"; net.CodeInput = "POLISH06";
			host = Has("-hauntfall-polish-net-host");
			g.Voice.Volume = 0;
			if (host) {
				net.Host(true, "POLISH06");
				yield return Until(() => net.Members.Count == 3 && net.CanStart, 15, "Three players ready for new systems");
				// With the remote flag, the ghost role goes to a member other than the host.
				if (Has("-hauntfall-polish-net-remote")) net.AssignGhost(net.Members.Find(m => m.id != net.LocalId).id);
				net.StartRound();
				NetMember ghost = net.Members.Find(m => m.id == net.GhostId);
				// The reader is the non-local investigator. The observer is any remaining
				// non-ghost member, which can be the host itself.
				NetMember reader = net.Members.Find(m => m.id != net.LocalId && m.id != net.GhostId);
				NetMember observer = net.Members.Find(m => m.id != net.GhostId && m.id != reader.id);
				g.Ghost.Age = 180; g.Ghost.Power = 45; g.Ghost.Energy = 100; g.Ghost.AbilityCooldown = 0;
				SpareFuse spare = g.Electrical.fuses[0];
				Vector3 pocketFeet = spare.position - Vector3.forward * 0.9f; pocketFeet.y = 0.08f;
				Place(reader, pocketFeet, spare.position + Vector3.up * 0.04f); Place(observer, House.Spawn(0), Vector3.zero);
				Vector3 repairFeet = HauntGame.FusePanelPosition + Vector3.right * 0.95f; repairFeet.y = 0.08f;
				// MatchTime 2000 is the first stage marker that clients wait for. Later writes of
				// 2100, 2200, 2300 and 2400 release each following stage.
				Place(ghost, repairFeet, HauntGame.FusePanelPosition); g.GhostPosition = repairFeet; g.MatchTime = 2000;
				yield return Until(() => g.CarriedFuse(reader.id) == 0, 5, "Remote aimed pickup owns an authoritative spare");
				yield return Until(() => reader.crouching, 4, "Crouch pose arrives from a remote investigator");
				Need(g.Team.Find(a => a.PeerId == reader.id).Crouching && !reader.sprinting, "Authoritative stance quiets sprint and updates the body");
				// Clients that are not the ghost send blowFuse as soon as they see 2100, while the
				// ghost waits one second. After 0.7 s only investigator requests can have arrived,
				// and none may blow the fuse.
				g.MatchTime = 2100; yield return new WaitForSecondsRealtime(0.7f);
				Need(!g.Electrical.blown, "Investigator cannot invoke a fuse attack");
				// If the host holds the ghost role, it sends the attack itself.
				if (g.GhostRole) net.SendAction("blowFuse", -1);
				yield return Until(() => g.Electrical.blown, 5, "Ghost fuse attack is accepted over the action transport");
				Place(reader, repairFeet, HauntGame.FusePanelPosition); g.MatchTime = 2200;
				yield return Until(() => g.HousePower && !g.Electrical.blown, 7, "Remote held-E repair restores authoritative mains");
				Need(g.Electrical.fuses[0].owner == -2, "One replicated spare is consumed by repair");
				Place(reader, new Vector3(-4, 0.08f, -3), Vector3.forward); Place(observer, new Vector3(-4, 0.08f, -5), Vector3.forward); Place(ghost, reader.position, Vector3.forward);
				// Possession is set up directly on the host, with the ghost moved onto the
				// reader's position.
				g.Possession.Victim = reader.id; g.Possession.Left = 20; g.Possession.Origin = repairFeet; g.GhostPosition = reader.position; g.MatchTime = 2300;
				Need(net.BodyVoiceProfile(ghost) == reader.bodyIndex, "Possessing ghost inherits the occupied investigator body profile");
				yield return new WaitForSecondsRealtime(0.6f);
				if (g.GhostRole) {
					net.ForgedVoiceForDevelopment(100);
					net.ForgedVoiceForDevelopment(101);
				}
				// Passes at once when the host is the ghost, since the host then sends speech
				// instead of receiving it.
				yield return Until(() => g.Voice.LastReceivedSpeaker == ghost.id || g.GhostRole, 4, "Host observer receives possessed speech");
				yield return new WaitForSecondsRealtime(1.0f);
				if (!g.GhostRole) Need(g.Voice.LastReceivedBody == reader.bodyIndex && !g.Voice.LastReceivedRadio, "Possessed voice is proximal and uses the victim profile despite forged headers");
				g.EndPossession(false); g.MatchTime = 2400;
				// Only the host remaining means both clients reached their final Leave.
				yield return Until(() => net.Members.Count == 1, 7, "Clients acknowledge new state and leave cleanly");
				Debug.Log("HAUNTFALL_POLISH_NET_HOST_OK / " + checks + " checks passed");
				net.Leave("Left the session.");
				Application.Quit();
				yield break;
			}
			// The client joins the host on loopback, marks itself ready, and follows the host's
			// MatchTime stages.
			net.AddressInput = "127.0.0.1"; net.Join();
			yield return Until(() => net.LocalMember != null, 10, "Client handshake accepted");
			net.SetReady();
			yield return Until(() => net.InMatch, 15, "New contract begins");
			yield return Until(() => g.MatchTime >= 2000, 5, "Fuse and stance stage arrives");
			// The reader is taken as the member that is neither id 1 nor the ghost.
			int readerId = net.Members.Find(m => m.id != 1 && m.id != net.GhostId).id;
			bool isReader = net.LocalId == readerId;
			if (isReader) {
				// After aiming at spare 0 and waiting 0.3 s for the aim to be sent, the reader
				// issues the pickup action.
				g.AimForDevelopment(g.Electrical.fuses[0].position + Vector3.up * 0.04f);
				yield return new WaitForSecondsRealtime(0.3f);
				net.SendAction("houseUse", 200);
				yield return Until(() => g.CarriedFuse(net.LocalId) == 0, 4, "Pocketed spare returns in snapshot");
				g.SetCrouched(true, false);
			}
			yield return Until(() => g.MatchTime >= 2100, 6, "Ghost fuse stage begins");
			Need(net.Members.Find(m => m.id == readerId).crouching, "Crouched body stance is replicated to other peers");
			// The ghost client delays its attack past the host's 0.7 s rejection window, while
			// investigator clients send theirs immediately.
			if (g.GhostRole) { yield return new WaitForSecondsRealtime(1.0f); net.SendAction("blowFuse", -1); }
			else net.SendAction("blowFuse", -1);
			yield return Until(() => g.MatchTime >= 2200 && g.Electrical.blown, 6, "Power cut reaches the client");
			// Every flame must still be lit after the power cut reaches this peer.
			Need(!g.HousePower && g.House.Flames.TrueForAll(f => g.FlameLit(f.Id)), "Mains and candle states remain independent across the wire");
			if (isReader) {
				g.SetCrouched(false, true);
				// The reader stands, aims at the panel and holds repair before sending the panel
				// use.
				g.AimForDevelopment(HauntGame.FusePanelPosition);
				g.RepairForDevelopment(true);
				yield return new WaitForSecondsRealtime(0.35f);
				net.SendAction("houseUse", 300);
			}
			yield return Until(() => g.HousePower && !g.Electrical.blown, 6, "Restored power reaches every client");
			// Repair is released only after restored power has been seen.
			g.RepairForDevelopment(false);
			Need(g.Electrical.fuses[0].owner == -2, "Consumed fuse is removed on every peer");
			yield return Until(() => g.MatchTime >= 2300 && g.Possession.Active, 5, "Possession stage arrives");
			if (g.GhostRole) {
				// The ghost sends the two forged packets. The other clients check that the speech
				// arrives with the victim's body and without the radio flag.
				net.ForgedVoiceForDevelopment(100);
				net.ForgedVoiceForDevelopment(101);
			} else {
				yield return Until(() => g.Voice.LastReceivedSpeaker == net.GhostId, 5, "Possessed ghost speech reaches investigators");
				Need(g.Voice.LastReceivedBody == net.Members.Find(m => m.id == readerId).bodyIndex && !g.Voice.LastReceivedRadio, "Voice uses the victim's body profile and proximity path, ignoring forged packet identity");
			}
			yield return Until(() => g.MatchTime >= 2400 && !g.Possession.Active, 5, "Possession release returns to normal voice rules");
			Debug.Log("HAUNTFALL_POLISH_NET_CLIENT_OK / " + checks + " checks passed");
			net.Leave("Left the session.");
			Application.Quit();
		}
	}

	/// <summary>
	/// Stages seven fixed camera poses in a fresh match and writes one screenshot per pose to a
	/// Screenshots folder four levels above the data path.
	/// </summary>
	public sealed class PolishPreview : MonoBehaviour {
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Boot() {
			if (Array.IndexOf(Environment.GetCommandLineArgs(), "-hauntfall-polish-preview") >= 0) new GameObject("House atmosphere art review").AddComponent<PolishPreview>();
		}
		IEnumerator Start() {
			AudioListener.volume = 0; yield return null; yield return null;
			HauntGame g = HauntGame.Instance; HauntHUD hud = FindAnyObjectByType<HauntHUD>();
			// The folder is created if it does not already exist.
			string dir = Path.GetFullPath(Application.dataPath + "/../../../../Builds/Screenshots");
			Directory.CreateDirectory(dir);
			GameObject body = null;
			// One foot position per shot; shot 4 stands at y 4.08 instead of 0.08.
			Vector3[] feet = { new Vector3(-3.8f, 0.08f, -7.6f), new Vector3(-6.9f, 0.08f, -1.7f), new Vector3(-0.8f, 0.08f, 1.8f), new Vector3(-4.1f, 0.08f, 2.3f), new Vector3(-4.1f, 4.08f, 2.3f), new Vector3(-5f, 0.08f, -17.8f), new Vector3(-4.2f, 0.08f, -3.2f) };
			for (int shot = 0; shot < feet.Length; shot++) {
			// Each shot restarts the match with HauntGame updates off, then sets age, match time,
			// phase and ghost position.
			g.StartMatch(false); g.enabled = false; g.Paused = false; g.Ghost.Age = g.MatchTime = 180;
			g.Phase = Phase.Investigation; g.GhostPosition = new Vector3(6, 4.08f, 6);
			g.SetLocalNetworkPosition(feet[shot]); g.LocalActor.Position = feet[shot];
			// Shot 1 turns every room circuit off (rooms mask 0) and the flashlight off. Shot 5
			// keeps the room lights on but turns the flashlight off.
			g.Electrical.rooms = shot == 1 ? 0 : 255; g.PreviewFlashlight(shot != 1 && shot != 5);
			// Hides the HUD and removes layer 28 from the camera's culling mask.
			hud.enabled = false; g.ViewCamera.cullingMask &= ~(1 << 28);
			Vector3 target = shot == 0 ? new Vector3(-6, 1.2f, -4) : shot == 1 ? g.House.Flames[8].transform.position - Vector3.up * .10f : shot == 2 ? HauntGame.FusePanelPosition : shot == 3 ? HauntGame.ObjectivePositions[2] + new Vector3(0, .95f, .75f) : shot == 4 ? HauntGame.ObjectivePositions[3] + new Vector3(0, .95f, .75f) : shot == 5 ? new Vector3(-5f, 1.3f, -9.9f) : new Vector3(-4.2f, 1f, -5.3f);
			// Shot 6 places a crouched model with its flashlight off at the point the camera aims
			// at, turned to 155 degrees.
			if (shot == 6) {
				body = InvestigatorModel.Create("Crouched investigator", 1);
				body.transform.position = new Vector3(-4.2f, 0.08f, -5.3f);
				body.transform.rotation = Quaternion.Euler(0, 155, 0);
				InvestigatorAnimator motion = body.GetComponent<InvestigatorAnimator>(); motion.Crouching = true; motion.Flashlight = false;
			}
			g.AimForDevelopment(target);
			Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
			// Waits two seconds, then for the end of the frame, so the capture sees a fully
			// rendered frame.
			yield return new WaitForSeconds(2);
			yield return new WaitForEndOfFrame();
			// File names combine the application version and the shot index.
			ScreenCapture.CaptureScreenshot(dir + "/" + Application.version + "-house-" + shot + ".png");
			yield return null;
			// Only shot 6 creates a body, and it is removed once that shot's capture has been
			// requested.
			if (body != null) Destroy(body);
			}
			// One more second passes before quitting, leaving time for the last capture to be
			// written.
			yield return new WaitForSeconds(1); Application.Quit();
		}
	}
}
