/*
 * Builds and animates a hinged house door whose leaf swings toward a signed target angle. Build
 * assembles the frame, hinge, collider, trim and audio. SetState, Toggle, OpenForAI and Slam only
 * set flags and targets; Tick, driven by Update, moves the angle. Doorway occupancy by the player,
 * ghost, team or network members stops a door from closing and from being slammed. NavigationOpen
 * and BlocksNavigation let the navigator treat open leaves as obstacles.
 */
using UnityEngine;

namespace Hauntfall {
public sealed class HouseDoor : MonoBehaviour {
	/// <summary>
	/// The hinge object is put on this layer so HouseNavigator can leave door leaves out of its
	/// physics queries and handle them through BlocksNavigation.
	/// </summary>
	public const int Layer = 8;
	public int Id;
	public string Label;
	public bool IsOpen;
	public bool Reverse;
	public Vector3 Threshold;
	public float Width;
	public float Height;
	public bool Slamming { get; private set; }
	public DoorAudio Audio { get; private set; }
	/// <summary>
	/// Slamming needs an open door swung past 30° and an empty doorway.
	/// </summary>
	public bool CanSlam => IsOpen && Mathf.Abs(angle) > 30f && !OccupiedThreshold();
	public float SwingAngle => angle;
	/// <summary>
	/// True only past 98° of the 100° full swing, so a half-open door still counts as shut for
	/// routing.
	/// </summary>
	public bool NavigationOpen => IsOpen && Mathf.Abs(angle) > 98f;
	public bool BlocksNavigation(Vector3 point) {
		// Both points are taken 0.9 m above the probe point, roughly chest height. Only a nearly
		// fully open leaf within 0.3 m of that point blocks the cell.
		Vector3 a = leaf.ClosestPoint(point + Vector3.up * .9f), b = point + Vector3.up * .9f;
		return NavigationOpen && Vector3.Distance(a, b) < .3f;
	}
	Transform hinge; BoxCollider leaf; Quaternion closedRotation;
	/// <summary>
	/// angle is signed in degrees: 0 is closed, +100 is the Reverse swing and -100 the normal
	/// swing. nextUse is the Time.time before which Toggle refuses to act.
	/// </summary>
	float angle, nextUse;

	public BoxCollider LeafCollider { get { return leaf; } }

	/// <summary>
	/// Positions the root at the threshold with the given yaw. Leaf parts are children of the hinge
	/// so they rotate with it, and frame parts are children of the root so they stay still. Audio
	/// is initialised last, after every field is set. Door id 0 gets its own paint colour.
	/// </summary>
	public static HouseDoor Build(House house, int id, string label, Vector3 origin, float yaw, float width, float height) {
		HouseDoor door = new GameObject(label).AddComponent<HouseDoor>();
		door.Id = id; door.Label = label; door.Threshold = origin; door.Width = width; door.Height = height;
		door.transform.position = origin; door.transform.rotation = Quaternion.Euler(0, yaw, 0);
		Material painted = new Material(house.Wood) { name = "Worn painted door" };
		painted.color = id == 0 ? new Color(.25f, .32f, .28f) : new Color(.52f, .47f, .37f);

		door.hinge = new GameObject("Hinged door leaf").transform; door.hinge.SetParent(door.transform, false);
		// The hinge sits 0.035 inside the left edge and the panel is width − 0.07, leaving 0.035
		// at each side. For example, width 0.9 gives a 0.83 panel.
		door.hinge.localPosition = new Vector3(-width / 2 + .035f, 0, 0);
		door.closedRotation = door.hinge.localRotation;
		float panelWidth = width - .07f;
		door.leaf = door.hinge.gameObject.AddComponent<BoxCollider>();
		door.hinge.gameObject.layer = Layer;
		door.leaf.center = new Vector3(panelWidth / 2, height / 2, 0);
		door.leaf.size = new Vector3(panelWidth, height - .025f, .07f);
		Part(door.hinge, "Solid paneled door", new Vector3(panelWidth / 2, height / 2, 0), new Vector3(panelWidth, height - .025f, .055f), painted);
		// Each face gets two panels: a lower one 0.64 tall centred at 0.52 and an upper one 0.99
		// tall centred at 1.52. Each panel is framed by a pair of stiles and a pair of rails.
		foreach (float side in new[] { -1f, 1f }) foreach (float y in new[] { .52f, 1.52f }) {
			float groove = y < 1 ? .64f : .99f, grooveWidth = panelWidth - .29f;
			Part(door.hinge, "Recessed timber panel", new Vector3(panelWidth / 2, y, side * .034f), new Vector3(grooveWidth, groove, .025f), house.Wood);
			foreach (float sign in new[] { -1f, 1f }) {
				Part(door.hinge, "Panel raised stile", new Vector3(panelWidth / 2 + sign * (grooveWidth / 2 + .025f), y, side * .052f), new Vector3(.05f, groove + .1f, .035f), painted);
				Part(door.hinge, "Panel raised rail", new Vector3(panelWidth / 2, y + sign * (groove / 2 + .025f), side * .052f), new Vector3(grooveWidth, .05f, .035f), painted);
			}
		}
		foreach (float side in new[] { -1f, 1f }) {
			Part(door.hinge, "Brass lock plate", new Vector3(panelWidth - .09f, 1.02f, side * .063f), new Vector3(.07f, .2f, .025f), house.Brass);
			Part(door.hinge, "Lever handle spindle", new Vector3(panelWidth - .09f, 1.06f, side * .1f), new Vector3(.035f, .035f, .1f), house.Brass);
			Part(door.hinge, "Brass lever handle", new Vector3(panelWidth - .16f, 1.06f, side * .145f), new Vector3(.18f, .03f, .035f), house.Brass);
		}
		foreach (float y in new[] { .28f, 1.13f, 2f }) Part(door.hinge, "Brass hinge", new Vector3(-.015f, y, .035f), new Vector3(.045f, .12f, .065f), house.Brass);
		foreach (float side in new[] { -1f, 1f }) {
			Part(door.transform, "Timber door jamb", new Vector3(side * (width / 2 + .035f), height / 2, 0), new Vector3(.07f, height, .25f), house.Wood);
			foreach (float depth in new[] { -1f, 1f })
				Part(door.transform, "Door architrave", new Vector3(side * (width / 2 + .075f), (height + .09f) / 2, depth * .155f), new Vector3(.13f, height + .09f, .075f), painted);
			Part(door.transform, "Casing header", new Vector3(0, height + .035f, side * .155f), new Vector3(width + .28f, .13f, .075f), painted);
		}
		Part(door.transform, "Door jamb header", new Vector3(0, height + .035f, 0), new Vector3(width + .14f, .07f, .25f), house.Wood);
		Part(door.transform, "Flush threshold", new Vector3(0, .009f, 0), new Vector3(width, .016f, .3f), house.Wood);
		door.Audio = door.gameObject.AddComponent<DoorAudio>();
		door.Audio.Initialize(door);
		return door;
	}

	/// <summary>
	/// The box is created at the origin, then parented without keeping world position, so position
	/// is local to parent. This is why leaf parts follow the hinge.
	/// </summary>
	static void Part(Transform parent, string name, Vector3 position, Vector3 scale, Material material) {
		GameObject part = House.Box(name, Vector3.zero, scale, material, false);
		part.transform.SetParent(parent, false); part.transform.localPosition = position;
	}

	/// <summary>
	/// With instant, the door jumps straight to its end angle and stops all sound. Otherwise Tick
	/// animates the swing, and a creak plays only when the open state actually changes.
	/// </summary>
	public void SetState(bool open, bool reverse, bool instant = false) {
		bool changed = IsOpen != open;
		IsOpen = open; Reverse = reverse;
		if (instant) { Slamming = false; angle = open ? (reverse ? 100f : -100f) : 0; Apply(); Audio.StopAll(); }
		else if (changed) { Slamming = false; Audio.Creak(open); }
	}

	/// <summary>
	/// Repeat calls while a slam is in progress are ignored. The 0.6 s cooldown keeps Toggle from
	/// reopening the door mid-slam.
	/// </summary>
	public void Slam() {
		if (Slamming) return;
		IsOpen = false; Slamming = true; nextUse = Time.time + .6f; Audio.StopMotion();
		// An already closed door would never produce the closing contact in Tick, so the slam ends
		// here with its contact sound.
		if (Mathf.Abs(angle) < .1f) { Slamming = false; Audio.Contact(true); }
	}

	void Apply() { hinge.localRotation = closedRotation * Quaternion.Euler(0, angle, 0); }

	/// <summary>
	/// The player is always checked. The ghost and team are checked only while Playing, and network
	/// members only in a match. Dead or hiding actors (Hiding ≥ 0) never count.
	/// </summary>
	bool OccupiedThreshold() {
		HauntGame g = HauntGame.Instance; if (g == null) return false;
		if (NearThreshold(g.PlayerPosition)) return true;
		if (g.Playing) {
			if (NearThreshold(g.GhostPosition)) return true;
			foreach (Investigator i in g.Team) if (i.Alive && i.Hiding < 0 && NearThreshold(i.Position)) return true;
		}
		if (g.Net != null && g.Net.InMatch) foreach (NetMember m in g.Net.Members) if (m.alive && m.hiding < 0 && NearThreshold(m.position)) return true;
		return false;
	}

	public bool NearThreshold(Vector3 p) {
		p = transform.InverseTransformPoint(p);
		// In door-local space: height from -0.3 up to Height, across the width plus 0.28 on each
		// side, and within 0.52 of the doorway plane. For width 0.9, |x| must be below 0.73.
		return p.y > -.3f && p.y < Height && Mathf.Abs(p.x) < Width / 2 + .28f && Mathf.Abs(p.z) < .52f;
	}

	/// <summary>
	/// Returns false during the 0.35 s cooldown, or when closing would hit someone in the doorway.
	/// The swing side comes from which side of the door the operator stands on (local z &gt; 0
	/// means Reverse).
	/// </summary>
	public bool Toggle(Vector3 operatorPosition) {
		if (Time.time < nextUse) return false;
		if (IsOpen && OccupiedThreshold()) return false;
		nextUse = Time.time + .35f;
		SetState(!IsOpen, transform.InverseTransformPoint(operatorPosition).z > 0, false); return true;
	}
	/// <summary>
	/// Only ever opens the door. Reverse is chosen the same way as in Toggle.
	/// </summary>
	public void OpenForAI(Vector3 from) { if (!IsOpen) SetState(true, transform.InverseTransformPoint(from).z > 0); }

	/// <summary>
	/// The swing runs at 75°/s, so a full 100° takes about 1.33 s; a slam at 850°/s takes about
	/// 0.12 s. Update drives it with scaled time, so a zero time scale freezes doors.
	/// </summary>
	public void Tick(float dt) {
		// Keep the thresholds open appropriately for someone currently in the way.
		float target = IsOpen ? (Reverse ? 100f : -100f) : 0;
		// A closing door freezes in place while anyone stands in the doorway, but an opening door
		// keeps moving.
		if (!IsOpen && OccupiedThreshold()) return;
		float previous = angle;
		angle = Mathf.MoveTowards(angle, target, dt * (Slamming ? 850 : 75));
		Apply();
		// The leaf box, padded by 0.025, is tested against layer 2. If it overlaps a
		// CharacterController, the previous angle is restored so the leaf never pushes into a
		// character.
		foreach (Collider c in Physics.OverlapBox(leaf.transform.TransformPoint(leaf.center), leaf.size / 2 + Vector3.one * .025f,
				leaf.transform.rotation, 1 << 2, QueryTriggerInteraction.Ignore))
			if (c is CharacterController) { angle = previous; Apply(); break; }
		// This fires once, on the frame a closing door first reaches zero, and passes whether it
		// was a slam before clearing Slamming.
		if (!IsOpen && Mathf.Abs(angle) < .01f && Mathf.Abs(previous) > .01f) { Audio.Contact(Slamming); Slamming = false; }
	}
	void Update() { Tick(Time.deltaTime); }
}
}
