/*
 * Keeps the world's tool items in step between data records and physics objects. The Equipment
 * list of WorldEquipment records holds the game state, and equipmentViews maps each record id to a
 * spawned model with a rigidbody. Pickup, place, drop and reset change a record's holder, deployed
 * flag and pose, then call SyncEquipmentViews so the models match the records. They then call
 * RefreshEquipmentDevices, which rebuilds the Devices map of deployed tools that the ghost logic
 * reads. On the host or in solo play, TickEquipment copies physics poses back into the records.
 * Per-frame encounter visuals, network match setup and the local network input and pose are also
 * handled here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Hauntfall {
public sealed partial class HauntGame : MonoBehaviour {
	void EncounterVisuals() {
		DeceptionVisuals();
		foreach (var p in House.HidingPlaces) p.Animate();
		// Footsteps for other team members who are alive and not hiding. The first time a member
		// is seen, only their position is stored. After that, a step plays once they have moved
		// more than 0.3 m from the stored position and the cooldown has passed. The stored
		// position only moves when a step fires, so slow movement builds up until it crosses 0.3
		// m.
		foreach (var i in Team) if (i.Alive && i.Hiding == -1 && i != LocalActor) {
			Vector3 old;
			if (!stepPositions.TryGetValue(i, out old)) { stepPositions[i] = i.Position; stepTimes[i] = 0; }
			else if (Vector3.Distance(old, i.Position) > 0.3f && Time.time >= stepTimes[i]) {
				// The sound is audible only within 9 m, but the position and cooldown below still
				// update outside that range. The variant index at 10.2 s for peer 2 is floor(30.6)
				// + 2 = 32. Volume is 0.065 when crouching, 0.32 when sprinting and 0.23 when
				// walking.
				if (Vector3.Distance(i.Position, PlayerPosition) < 9f)
					HouseSoundscape.OneShot(HouseSoundscape.Step(i.Position, Mathf.FloorToInt(Time.time * 3f) + i.PeerId),
						i.Position + Vector3.up * 0.15f, i.Crouching ? 0.065f : i.Sprinting ? 0.32f : 0.23f, 10f, 1);
				stepPositions[i] = i.Position; stepTimes[i] = Time.time + (i.Sprinting ? 0.33f : 0.55f);
			}
		}
		// Seals and the altar are built once, the first time the investigation is ready. After
		// that sealVisuals stays non-null, so later frames only toggle and recolour them.
		if (sealVisuals == null && Playing && Investigation.Ready) {
			sealVisuals = new GameObject[3];
			for (var i = 0; i < 3; i++) {
				// The collider is removed so the flat disc does not block movement or raycasts.
				var o = GameObject.CreatePrimitive(PrimitiveType.Cylinder); Destroy(o.GetComponent<Collider>());
				o.name = "Binding seal " + (i + 1);
				o.transform.localScale = new Vector3(0.9f, 0.012f, 0.9f);
				o.GetComponent<Renderer>().material = House.Mat("Seal glow", Color.cyan, 0.8f);
				sealVisuals[i] = o;
				var number = new GameObject("Seal number").AddComponent<TextMesh>();
				number.transform.SetParent(o.transform);
				// The parent cylinder is squashed to 0.012 in y, so a local y of 32 sits about
				// 0.38 m above the disc. The tall local y scale counters the squash so the digit
				// is not flattened.
				number.transform.localPosition = new Vector3(0, 32, 0);
				number.transform.localScale = new Vector3(0.06f, 4, 0.06f);
				number.text = (i + 1).ToString(); number.fontSize = 48; number.anchor = TextAnchor.MiddleCenter;
				WorldSign.Bind(number, false);
			}
			altarVisual = House.Box("Banishment altar", AltarPosition, new Vector3(0.9f, 0.08f, 0.9f),
				House.Mat("Altar glow", Color.cyan, 0.7f), false);
		}
		if (sealVisuals != null) {
			for (var i = 0; i < sealVisuals.Length; i++) {
				var o = sealVisuals[i];
				o.SetActive(Playing && Investigation.Ready);
				o.transform.position = SealPosition(i);
				// Bit i of Finale.Seals marks seal i as done (green). Otherwise the NextSeal index
				// is amber and the rest are dim. With Seals = 0b011 and NextSeal = 2, seals 1 and
				// 2 are green and seal 3 is amber.
				o.GetComponent<Renderer>().material.color = (Finale.Seals & (1 << i)) != 0 ? new Color(0.10f, 1, 0.50f) :
					i == Finale.NextSeal ? new Color(1, 0.65f, 0.15f) : new Color(0.16f, 0.23f, 0.24f);
			}
			altarVisual.SetActive(Playing && Investigation.Ready && Finale.Prepared);
			altarVisual.transform.position = AltarPosition;
		}
		// Exponential smoothing toward the standing eye height, or 1.15 while hiding. At 60 fps, 1
		// - exp(-12/60) moves about 18% of the remaining gap each frame.
		view.transform.localPosition = Vector3.Lerp(view.transform.localPosition,
			new Vector3(0, LocalHiding >= 0 ? 1.15f : LocalEyeHeight, 0), 1 - Mathf.Exp(-Time.deltaTime * 12));
	}
	public bool EquipmentEnabled { get; private set; }
	/// <summary>
	/// With no local actor outside a match, -999 matches no holder, so the mask is 0.
	/// </summary>
	public int LocalEquipmentMask => EquipmentMask(Net.InMatch ? Net.LocalId : LocalActor?.PeerId ?? -999);
	/// <summary>
	/// While equipment is disabled, every tool counts as carried.
	/// </summary>
	public bool LocalHasTool => !EquipmentEnabled || (LocalEquipmentMask & (1 << (int)Tool)) != 0;
	/// <summary>
	/// Counts the set bits among the six tool bits.
	/// </summary>
	public static int CarriedCount(int mask) { int c = 0; for (var i = 0; i < 6; i++) if ((mask & (1 << i)) != 0) c++; return c; }
	/// <summary>
	/// Each tool index sets bit 1 &lt;&lt; tool, so two copies of the same tool give one bit.
	/// </summary>
	public int EquipmentMask(int peer) { var m = 0; foreach (var i in Equipment) if (i.holder == peer) m |= 1 << i.tool; return m; }
	public bool OwnsTool(int peer, Tool tool) => !EquipmentEnabled || (EquipmentMask(peer) & (1 << (int)tool)) != 0;
	/// <summary>
	/// Tool 5 copies sit in a row 0.16 m apart. Other tools sit 0.7 m apart with their copies in a
	/// 2×2 grid. For example, tool 2 copy 3 lands at x = -8.35 + 1.4 + 0.3 = -6.65 and z = -20.08 -
	/// 0.45 = -20.53.
	/// </summary>
	public static Vector3 CampToolPosition(int tool, int copy = 0) => tool == 5 ? new Vector3(-3.4f + copy * 0.16f, 1.02f, -20.1f) :
		new Vector3(-8.35f + tool * 0.7f + (copy % 2) * 0.3f, 0.98f, -20.08f - (copy / 2) * 0.45f);
	/// <summary>
	/// Clearing also sets EquipmentEnabled to false, so ownership checks then pass for every tool.
	/// </summary>
	public void ClearEquipment() {
		foreach (var view in equipmentViews.Values) if (view != null) Destroy(view.gameObject);
		equipmentViews.Clear(); equipmentActionAt.Clear(); Equipment.Clear(); EquipmentEnabled = false;
	}
	public void ResetEquipment() {
		ClearEquipment(); EquipmentEnabled = true;
		// Layer 27 is the equipment layer set in SyncEquipmentViews, and layer 2 is the player
		// rig's layer. Items then collide with neither the player nor each other.
		Physics.IgnoreLayerCollision(27, 2, true);
		Physics.IgnoreLayerCollision(27, 27, true);
		// Creates ids 1 to 24, four copies of each of the six tools, laid out on the camp tables.
		var id = 1; for (var copy = 0; copy < 4; copy++) for (var tool = 0; tool < 6; tool++)
			Equipment.Add(new WorldEquipment { id = id++, tool = tool, position = CampToolPosition(tool, copy), rotation = Quaternion.Euler(90, 0, 0) });
		// In solo ghost play, each bot gets an unheld copy of the EMF meter, the compulsion tool
		// and the ritual kit. The OwnsTool check skips a tool already given, so when the
		// compulsion tool is the EMF meter only one copy is taken.
		if (GhostRole && !Net.InMatch) foreach (var person in Team) foreach (var tool in new[] { Hauntfall.Tool.EMFMeter, CompulsionTool, Hauntfall.Tool.RitualKit }) if (!OwnsTool(person.PeerId, tool)) { var item = Equipment.Find(i => i.holder < 0 && i.tool == (int)tool); if (item != null) item.holder = person.PeerId; }
		SyncEquipmentViews(); RefreshEquipmentDevices();
	}
	public void RestoreEquipment(WorldEquipment[] items) {
		// The whole snapshot is checked before any state changes, so a bad snapshot throws and
		// leaves the current equipment as it was. The cap of 24 matches the count ResetEquipment
		// creates.
		if (items == null || items.Length > 24) throw new Exception("Invalid equipment snapshot");
		var seen = new HashSet<int>();
		foreach (var i in items) if (i == null || i.id < 1 || !seen.Add(i.id) || i.tool < 0 || i.tool > 5 || !Finite(i.position.x) || !Finite(i.position.y) || !Finite(i.position.z)) throw new Exception("Invalid equipment item");
		EquipmentEnabled = true; Equipment.Clear(); Equipment.AddRange(items);
		Physics.IgnoreLayerCollision(27, 2, true); Physics.IgnoreLayerCollision(27, 27, true);
		SyncEquipmentViews();
	}
	/// <summary>
	/// Only the first collider within 2.65 m counts, so a wall in front hides an item behind it.
	/// Only unheld items are returned.
	/// </summary>
	public WorldEquipment FocusedEquipment(Vector3 eye, Vector3 facing) {
		if (!EquipmentEnabled) return null;
		if (!Physics.Raycast(eye, facing, out var hit, 2.65f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return null;
		var view = hit.collider.GetComponentInParent<EquipmentView>();
		return view == null ? null : Equipment.Find(i => i.id == view.Id && i.holder < 0);
	}
	/// <summary>
	/// Returns null while the local player is the ghost, dead, possessed or hiding.
	/// </summary>
	public WorldEquipment AimedEquipment => GhostRole || PlayerDead || LocalPossessed || LocalHiding >= 0 ? null : FocusedEquipment(view.transform.position, view.transform.forward);
	/// <summary>
	/// Returns true once an item is aimed at, even if the pickup is later refused. This stops E
	/// from also falling through to a door in NetworkLocalInput.
	/// </summary>
	bool TryEquipmentPickup() {
		var item = AimedEquipment; if (item == null) return false;
		if (Net.InMatch) Net.SendAction("pickup", item.id); else PickupEquipment(LocalActor, item.id, view.transform.forward);
		return true;
	}
	/// <summary>
	/// The aim raycast is re-run from the actor's own eye along the given facing. The request
	/// succeeds only if that ray finds this same unheld item.
	/// </summary>
	public bool PickupEquipment(Investigator actor, int id, Vector3 facing) {
		if (actor == null || !actor.Alive || actor.Hiding >= 0 || actor.PeerId == Possession.Victim || !EquipmentEnabled) return false;
		var item = Equipment.Find(i => i.id == id && i.holder < 0); if (item == null) return false;
		var eye = actor.Position + Vector3.up * ActorEyeHeight(actor);
		if (FocusedEquipment(eye, facing) != item) return false;
		var mask = EquipmentMask(actor.PeerId);
		if (CarriedCount(mask) >= CarryLimit) { NoticeActor(actor, "Hands full / carry three tools. Q drops the selected item."); return false; }
		if ((mask & (1 << item.tool)) != 0) { NoticeActor(actor, "You already carry that tool. Q drops it for a teammate."); return false; }
		// A 0.25 s cooldown per peer, shared with PlaceEquipment. It is stamped only after the
		// earlier checks pass.
		if (equipmentActionAt.TryGetValue(actor.PeerId, out var last) && Time.realtimeSinceStartup - last < 0.25) return false;
		equipmentActionAt[actor.PeerId] = Time.realtimeSinceStartup;
		item.holder = actor.PeerId; item.deployed = false;
		// The holy water amount stored on the item moves onto the actor.
		if (item.tool == (int)Hauntfall.Tool.HolyWater) actor.HolyWater = item.water;
		if (Net.InMatch) Net.Equip(actor.PeerId, (Tool)item.tool); else if (actor == LocalActor) Tool = (Tool)item.tool;
		SyncEquipmentViews(); RefreshEquipmentDevices();
		if (actor == LocalActor) ViewCamera.GetComponent<FirstPersonHands>()?.Interact();
		NoticeActor(actor, ((Tool)item.tool) + " picked up / " + CarriedCount(EquipmentMask(actor.PeerId)) + " / 3 carried."); return true;
	}
	/// <summary>
	/// With deploy false the tool is dropped. With deploy true it is placed on the floor as an
	/// active device, which is allowed only inside the house and never for the thermometer, ritual
	/// kit or holy water.
	/// </summary>
	public bool PlaceEquipment(Investigator actor, Tool tool, Vector3 facing, bool deploy) {
		if (actor == null || !actor.Alive || actor.Hiding >= 0 || actor.PeerId == Possession.Victim || !EquipmentEnabled) return false;
		var item = Equipment.Find(i => i.holder == actor.PeerId && i.tool == (int)tool); if (item == null) return false;
		if (deploy && (!House.Inside(actor.Position) || tool == Hauntfall.Tool.Thermometer || tool == Hauntfall.Tool.RitualKit || tool == Hauntfall.Tool.HolyWater)) return false;
		if (equipmentActionAt.TryGetValue(actor.PeerId, out var last) && Time.realtimeSinceStartup - last < 0.25) return false;
		equipmentActionAt[actor.PeerId] = Time.realtimeSinceStartup;
		var flatFacing = Horizontal(facing).normalized; var eye = actor.Position + Vector3.up * (actor.Crouching ? 0.8f : 1.15f);
		var placement = eye + flatFacing * 0.55f;
		// Layers 2 and 27 are excluded so the player and items don't block placement. If a wall
		// lies within the 0.55 m reach, the item is set 0.12 m out from the hit surface.
		if (Physics.Linecast(actor.Position + Vector3.up * (actor.Crouching ? 0.8f : 1.15f), placement, out var wall, ~((1 << 2) | (1 << 27)), QueryTriggerInteraction.Ignore)) placement = wall.point + wall.normal * 0.12f;
		if (deploy) {
			// Deploying needs floor within 2 m below the placement point, inside the house. The
			// cooldown has already been stamped, so a failure here still blocks a retry for 0.25
			// s.
			if (!Physics.Raycast(placement, Vector3.down, out var floor, 2f, ~((1 << 2) | (1 << 27)), QueryTriggerInteraction.Ignore) || !House.Inside(floor.point)) return false;
			placement = floor.point + Vector3.up * 0.035f;
		}
		item.water = tool == Hauntfall.Tool.HolyWater ? actor.HolyWater : item.water; item.holder = -1; item.placedBy = actor.PeerId; item.deployed = deploy; item.position = placement; item.rotation = Quaternion.Euler(90, actor.Yaw, 0);
		SyncEquipmentViews();
		// Commit the pose through the item's rigidbody.
		var body = equipmentViews[item.id].Body;
		body.position = placement; body.rotation = item.rotation;
		// A dropped item gets a small toss along the facing; a deployed one starts at rest.
		body.linearVelocity = deploy ? Vector3.zero : facing * 1.2f + Vector3.up * 0.15f;
		RefreshEquipmentDevices();
		if (actor == LocalActor) ViewCamera.GetComponent<FirstPersonHands>()?.Interact();
		NoticeActor(actor, tool + (deploy ? " placed and active. E picks it back up." : " dropped. Teammates can pick it up.")); return true;
	}
	public void DropAllEquipment(int peer, Vector3 position) {
		DropSpareFuse(peer, position);
		// Held items are spread sideways by tool index: tool 0 lands at -0.18 m and tool 5 at
		// +0.27 m, 0.25 m above the given point.
		foreach (var item in Equipment) if (item.holder == peer) { item.holder = -1; item.deployed = false; item.position = position + Vector3.up * 0.25f + Vector3.right * ((item.tool - 2) * 0.09f); item.rotation = Quaternion.Euler(90, 0, 0); }
		SyncEquipmentViews(); RefreshEquipmentDevices();
	}
	void SyncEquipmentViews() {
		// On a remote client, every body is kinematic and views snap to their record poses on each
		// sync. On the host or in solo play, physics runs freely, and a view is only moved to its
		// record pose when it was hidden, is new, or sits at the origin.
		var remoteClient = Net != null && Net.InMatch && !Net.IsHost;
		var seen = new HashSet<int>();
		foreach (var item in Equipment) {
			seen.Add(item.id);
			// A missing or destroyed view is rebuilt with its model, collider and rigidbody.
			if (!equipmentViews.TryGetValue(item.id, out var view) || view == null) {
				var model = EquipmentModel.Create((Tool)item.tool);
				model.name = "Physical equipment / " + item.id + " / " + (Tool)item.tool;
				model.layer = 27;
				view = model.AddComponent<EquipmentView>(); view.Id = item.id;
				var box = model.AddComponent<BoxCollider>();
				box.size = item.tool == 3 ? new Vector3(0.27f, 0.22f, 0.035f) : item.tool == 4 ? new Vector3(0.23f, 0.19f, 0.09f) : item.tool == 5 ? new Vector3(0.105f, 0.26f, 0.105f) : new Vector3(0.12f, 0.22f, 0.065f);
				box.center = item.tool == 5 ? Vector3.up * 0.02f : Vector3.zero;
				view.Body = model.AddComponent<Rigidbody>(); view.Body.mass = 0.35f; view.Body.linearDamping = 0.8f; view.Body.angularDamping = 2f;
				view.Body.interpolation = RigidbodyInterpolation.Interpolate;
				view.Body.collisionDetectionMode = CollisionDetectionMode.Discrete;
				equipmentViews[item.id] = view;
			}
			var wasVisible = view.gameObject.activeSelf;
			view.gameObject.SetActive(item.holder < 0);
			view.Body.isKinematic = remoteClient || item.holder >= 0;
			if (remoteClient || !wasVisible || view.transform.position == Vector3.zero) view.transform.SetPositionAndRotation(item.position, item.rotation);
		}
		// The keys are copied first so entries can be removed during the loop. Views whose ids are
		// no longer in Equipment are destroyed.
		foreach (var id in new List<int>(equipmentViews.Keys)) if (!seen.Contains(id)) { if (equipmentViews[id] != null) Destroy(equipmentViews[id].gameObject); equipmentViews.Remove(id); }
	}
	/// <summary>
	/// Rebuilds Devices from scratch using unheld, deployed items inside the house, keeping the
	/// copy of each tool nearest the ghost. The host's Net.Devices gets every such item, not only
	/// the nearest.
	/// </summary>
	void RefreshEquipmentDevices() {
		if (!EquipmentEnabled) return;
		Devices.Clear();
		if (Net.InMatch && Net.IsHost) Net.Devices.Clear();
		foreach (var item in Equipment) if (item.holder < 0 && item.deployed && House.Inside(item.position)) {
			var tool = (Tool)item.tool;
			if (!Devices.TryGetValue(tool, out var old) || Vector3.Distance(item.position, GhostPosition) < Vector3.Distance(old, GhostPosition)) Devices[tool] = item.position;
			if (Net.InMatch && Net.IsHost) Net.Devices.Add(new NetDevice { owner = item.placedBy, tool = item.tool, position = item.position });
		}
	}
	public void TickEquipment() {
		if (!EquipmentEnabled || (Net.InMatch && !Net.IsHost)) return;
		// A held holy water item copies its owner's amount each tick, so a later drop stores the
		// current amount.
		foreach (var item in Equipment) if (item.holder >= 0 && item.tool == (int)Hauntfall.Tool.HolyWater) { var owner = Team.Find(a => a.PeerId == item.holder); if (owner != null) item.water = owner.HolyWater; }
		foreach (var item in Equipment) if (item.holder < 0 && equipmentViews.TryGetValue(item.id, out var ev) && ev != null) {
			item.position = ev.transform.position; item.rotation = ev.transform.rotation;
			// An item that falls below y = -1 returns to its camp slot for copy 0 and is
			// undeployed.
			if (item.position.y < -1f) { item.position = CampToolPosition(item.tool, 0); ev.Body.position = item.position; ev.Body.linearVelocity = Vector3.zero; item.deployed = false; }
		}
		RefreshEquipmentDevices();
	}
	void PlaceAICompulsion(Investigator actor) {
		// Prefers a copy the actor holds, otherwise any unheld copy. The chosen copy is placed as
		// deployed at the haunt room's centre.
		var item = Equipment.Find(i => i.holder == actor.PeerId && i.tool == (int)CompulsionTool) ??
			Equipment.Find(i => i.holder < 0 && i.tool == (int)CompulsionTool); if (item == null) return;
		item.holder = -1; item.placedBy = actor.PeerId; item.deployed = true;
		item.position = House.Rooms[HauntRoom].Center + Vector3.up * 0.06f; item.rotation = Quaternion.Euler(90, 0, 0);
		SyncEquipmentViews();
		equipmentViews[item.id].Body.position = item.position;
		RefreshEquipmentDevices();
	}
	/// <summary>
	/// A tool can be read by owning it or by standing within 2.5 m of a deployed, unheld copy.
	/// </summary>
	bool CanReadEquipment(int peer, Tool tool, Vector3 position) => OwnsTool(peer, tool) ||
		Equipment.Exists(i => i.holder < 0 && i.deployed && i.tool == (int)tool && Vector3.Distance(i.position, position) < 2.5f);
	void SoloEquipmentInput() { if (Input.GetKeyDown(KeyCode.Q) && !PlayerDead) PlaceEquipment(LocalActor, Tool, view.transform.forward, false); }
	/// <summary>
	/// StartMatch runs first and builds its own team. That team is then discarded and rebuilt from
	/// Net.Members, and on the host every member's state is reset.
	/// </summary>
	public void BeginNetworkMatch(NetSnapshot initial = null) {
		StartMatch(Net.LocalId == Net.GhostId);
		foreach (var i in Team) if (i.Body != null) Destroy(i.Body); Team.Clear();
		foreach (var m in netMarkers.Values) if (m != null) Destroy(m); netMarkers.Clear();
		Events.Clear();
		var explorers = 0; foreach (var member in Net.Members) {
			if (Net.IsHost) {
				// The ghost uses body index 4. Every other member uses the number of non-ghost
				// members with a lower id. For ids 3, 7 and 9 with ghost 7, this gives 3 → 0 and 9
				// → 1. The same count picks the character model below.
				member.bodyIndex = member.id == Net.GhostId ? 4 : Net.Members.FindAll(m => m.id != Net.GhostId && m.id < member.id).Count;
				member.crouching = false; member.repairHeld = false; member.cooperating = false; member.cooperateAt = 0; member.voiceSequence = -1; member.voiceTokens = 6; member.voiceAt = Time.realtimeSinceStartup; member.alive = true;
				member.scan = member.ritual = member.echo = 0; member.hiding = -1;
				member.sprintStamina = 100; member.exhausted = member.sprinting = false; member.rending = false; member.holding = false;
				member.credit = 1.5f;
				member.lastPose = Time.realtimeSinceStartup;
				member.tool = member.rite = 0;
				// Spawn slots are given out in Members order, skipping the ghost.
				member.position = member.id == Net.GhostId ? GhostPosition : House.Spawn(explorers++);
				member.yaw = 0;
			}
			if (member.id != Net.GhostId) {
				var person = new Investigator {
					PeerId = member.id, Name = member.name, Position = member.position,
					Body = CharacterModels.Investigator(member.name, Net.Members.FindAll(m => m.id != Net.GhostId && m.id < member.id).Count)
				};
				var animator = person.Body.GetComponent<InvestigatorAnimator>();
				animator.Local = member.id == Net.LocalId;
				animator.NetworkFacing = true;
				// The local player's own body is hidden from their first-person view.
				if (animator.Local) foreach (var renderer in person.Body.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
				person.Body.transform.position = person.Position; Team.Add(person);
			}
		}
		// Only the host creates fresh equipment; clients start with none.
		if (Net.IsHost) ResetEquipment(); else ClearEquipment();
		if (initial != null) ApplyNetworkSnapshot(initial);
		if (Net.LocalMember != null) SetLocalNetworkPosition(Net.LocalMember.position);
		ghostBody.SetActive(false);
		Log(GhostRole ? "You are the entity. Observe for 60 seconds, then build power through witnessed interactions." : "Investigate together. Evidence and ward progress are shared.");
		SetCursor();
	}
	/// <summary>
	/// The CharacterController is disabled while the transform is moved, so the teleport is not
	/// overridden. The vertical speed resets to the grounded value used in Move.
	/// </summary>
	public void SetLocalNetworkPosition(Vector3 position) {
		motor.enabled = false;
		rig.transform.position = position;
		motor.enabled = true;
		vertical = -2;
	}
	void NetworkLocalInput() {
		if (LocalPossessed) return;
		// E tries, in order, a house use, an item pickup, then a door. stateHandled stops the same
		// press from also sending an action below.
		var stateHandled = Input.GetKeyDown(KeyCode.E) && (TryLocalHouseUse() || TryEquipmentPickup() || TryLocalDoor());
		if (GhostRole) {
			if (Input.GetKeyDown(KeyCode.Alpha5)) Net.SendAction("possess");
			if (Input.GetKeyDown(KeyCode.H)) Net.SendAction("heat");
			if (Input.GetKeyDown(KeyCode.Alpha6)) Net.SendAction("whisper");
			if (Input.GetKeyDown(KeyCode.Alpha7)) Net.SendAction("deceive");
			// During possession, only possess, heat, whisper and deceive are sent.
			if (Possession.Active) return;
			ScareInput(true);
			if (Input.GetKeyDown(KeyCode.B)) Net.SendAction("blowFuse");
			if (Input.GetKeyDown(KeyCode.F)) SlamAimedDoor();
			if (Input.GetKeyDown(KeyCode.Alpha1)) Net.SendAction("manifest");
			if (Input.GetKeyDown(KeyCode.Alpha2)) Net.SendAction("disturb");
			if (Input.GetKeyDown(KeyCode.Alpha3)) Net.SendAction("device");
			if (Input.GetKeyDown(KeyCode.E) && !stateHandled) Net.SendAction("searchOrDevice");
			if (Input.GetKeyDown(KeyCode.Alpha4)) Net.SendAction("mark");
			if (Input.GetKeyDown(KeyCode.Q)) Net.SendAction("hunt");
		} else {
			// Keys 1 to 6 select tools for investigators, while the ghost uses the same keys for
			// abilities.
			for (var i = 0; i < 6; i++) if (Input.GetKeyDown(KeyCode.Alpha1 + i)) Tool = (Tool)i;
			if (Input.GetKeyDown(KeyCode.Q)) Net.SendAction("drop");
			if (Input.GetKeyDown(KeyCode.F)) flashlight.enabled = !flashlight.enabled;
			if (Input.GetKeyDown(KeyCode.E) && !stateHandled) Net.SendAction(PlayerDead ? "echo" : "useEquipment");
		}
	}
	public NetMessage LocalPoseMessage() => new NetMessage {
		crouching = localCrouching, repairHeld = RepairInputHeld, cooperating = ObjectiveInputHeld,
		position = PlayerPosition, yaw = rig.transform.eulerAngles.y, pitch = pitch, tool = (int)Tool,
		rite = SelectedRite, held = !Locked && LocalHiding < 0 && Input.GetKey(KeyCode.R), flashlight = flashlight.enabled,
		sprinting = !Locked && !localCrouching && LocalSprint > 0 && !LocalExhausted && Input.GetKey(KeyCode.LeftShift) && Mathf.Abs(Input.GetAxisRaw("Horizontal")) + Mathf.Abs(Input.GetAxisRaw("Vertical")) > 0.1f,
		rending = !Locked && Input.GetKey(KeyCode.G)
	};
	public void CopyLocalNetworkPose(NetMember member) {
		// A member who is the current possession victim is left untouched.
		if (member == null || (Possession.Active && member.id == Possession.Victim)) return;
		var message = LocalPoseMessage(); member.lastPose = Time.realtimeSinceStartup; member.crouching = message.crouching;
		member.repairHeld = message.repairHeld; member.cooperating = message.cooperating;
		member.cooperateAt = Time.realtimeSinceStartup;
		member.position = message.position; member.yaw = message.yaw; member.pitch = message.pitch; member.tool = message.tool; member.rite = message.rite;
		member.holding = message.held; member.flashlight = message.flashlight; member.sprinting = message.sprinting; member.rending = message.rending;
	}
	static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
}
}
