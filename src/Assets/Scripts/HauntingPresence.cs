/*
 * Drives per-frame haunting feedback. Each LateUpdate, HauntingPresence reads HauntGame state,
 * shows and ticks BreathPlume emitters for the local camera and each teammate, and scales the
 * flashlight and house lamps through the Flicker curve. Guests in a match use replicated breath,
 * interference and lamp values, while other peers compute them through game queries. PlayWhisper
 * plays a panned clip through the static Instance set in Awake. HidingPlace builds a wardrobe and
 * swings its door, HolyWaterVisual builds a procedural bottle and swaps it with another
 * instrument, and Prop offsets objects from a rest pose, snapping back outside live play.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Hauntfall {
// Audible and visible proof that other occupants of the estate are present
// without exposing their exact coordinates.
public sealed class HauntingPresence : MonoBehaviour {
	/// <summary>
	/// Set by the most recent Awake; OnDestroy clears it only while it still points at this
	/// component.
	/// </summary>
	public static HauntingPresence Instance { get; private set; }
	public AudioSource WhisperSource { get; private set; }
	public int WhispersPlayed { get; private set; }
	/// <summary>
	/// Created on the first live frame once ViewCamera exists, then reused.
	/// </summary>
	private BreathPlume localBreath;
	// Breath plumes for other investigators, keyed by peer id.
	readonly Dictionary<int, BreathPlume> remote = new Dictionary<int, BreathPlume>();
	private HauntGame game;
	private float flickerClock;

	private void Awake() {
		Instance = this;
		// A fully 2D source (spatialBlend 0) lets panStereo alone place the whisper in one ear. In
		// Unity a priority below the default 128 ranks the source above default voices.
		var go = new GameObject("Private ear whisper");
		go.transform.SetParent(transform, false);
		WhisperSource = go.AddComponent<AudioSource>();
		WhisperSource.playOnAwake = false;
		WhisperSource.spatialBlend = 0;
		WhisperSource.volume = 0.22f;
		WhisperSource.priority = 65;
		// If this leaves clip null, PlayWhisper returns without playing or counting.
		WhisperSource.clip = HouseSoundscape.Clip("Whisper");
	}
	// Noise-driven flicker: when the noise rises past a threshold the lamp is
	// pulled down hard, scaled by the interference strength.
	public static float Flicker(float strength, float time, float seed) {
		// Unity's SmoothStep interpolates from .39 to .6 as the noise runs 0 to 1, so the inner
		// Lerp yields about .24 to .34. Strength 0 always returns 1. For example, noise .5 gives
		// .495, then .29, and strength .5 gives Lerp(1, .29, .5) = .645.
		strength = Mathf.Clamp01(strength);
		float fast = Mathf.PerlinNoise(time * .95f, seed * .13f);
		float dropout = 1f - Mathf.SmoothStep(.39f, .6f, fast);
		return Mathf.Lerp(1f, Mathf.Lerp(.035f, .55f, 1f - dropout), strength);
	}
	public static void PlayWhisper(int ear) {
		var instance = Instance;
		if (instance == null || instance.WhisperSource.clip == null) return;
		// Stopping first restarts any whisper already playing instead of layering it. A negative
		// ear pans left, and zero or positive pans right.
		instance.WhisperSource.Stop();
		instance.WhisperSource.panStereo = ear < 0 ? -0.95f : 0.95f;
		instance.WhisperSource.Play();
		instance.WhispersPlayed++;
	}
	private void LateUpdate() {
		game = HauntGame.Instance;
		if (game == null || game.ViewCamera == null) return;
		// In a network match, pausing does not suspend the effects; offline, a pause hides them.
		bool livePlay = game.Playing && game.Phase != Phase.Finished && (!game.Paused || game.Net.InMatch);
		if (!livePlay) {
			if (localBreath != null) localBreath.SetVisible(false);
			foreach (var plume in remote.Values)
				if (plume != null) plume.SetVisible(false);
			// The whisper is cut only when play has stopped entirely, so a finished phase or
			// offline pause lets it run out.
			if (!game.Playing) WhisperSource.Stop();
			return;
		}
		var localMember = game.Net.LocalMember;
		// True for a guest in a match; these peers read host-authored fields instead of querying
		// the game.
		bool remoteHost = game.Net.InMatch && !game.Net.IsHost;
		// The host evaluates breath itself; guests use the replicated flags
		// authored by the host.
		bool visible = !game.GhostRole && !game.PlayerDead && !game.LocalPossessed &&
		               (remoteHost ? localMember != null && localMember.breath :
		                game.BreathAt(game.PlayerPosition, true, game.LocalActor?.PeerId ?? 0));
		if (localBreath == null) {
			var plumeObject = new GameObject("Your visible breath");
			// Keep the plume just below and in front of the first-person camera.
			plumeObject.transform.SetParent(game.ViewCamera.transform, false);
			plumeObject.transform.localPosition = new Vector3(0, -.13f, .22f);
			localBreath = plumeObject.AddComponent<BreathPlume>();
			localBreath.Initialize(true);
		}
		// SetVisible must come before Tick, because Tick does nothing while hidden. Seed 0 leaves
		// the local cycle unshifted.
		localBreath.SetVisible(visible);
		// Replicated match time is authoritative for all rendered plumes.
		localBreath.Tick(game.MatchTime, 0);
		// The host computes interference locally; guests use the host-authored value.
		float playerInterference = game.GhostRole || game.PlayerDead || game.LocalPossessed ? 0 :
			(remoteHost ? localMember != null ? localMember.interference : 0f :
			 game.InterferenceAt(game.PlayerPosition, true, game.LocalActor?.PeerId ?? 0));
		flickerClock = game.MatchTime;
		// A base of 3 is scaled to between 1.65 and 3 by the clamped Lerp, then by flicker. Seed 7
		// differs from every lamp seed, which start at 19.
		game.LocalFlashlight.intensity = 3f * Flicker(playerInterference, flickerClock, 7f) * Mathf.Lerp(.55f, 1f,
			ScarePresentation.LightMultiplier(game.PlayerPosition));
		// Select a different PerlinNoise grid per lamp so lights neither oscillate in
		// unison nor advance a shared random stream every frame.
		float[] lightInterference = remoteHost ? game.NetworkLightInterference : game.PresenceLightLevels();
		// Each lamp's intensity is its base level times its circuit factor, flicker and
		// LightMultiplier sampled 1.5 below the lamp. LightLevels needs at least Lights.Count
		// entries.
		for (int i = 0; i < game.House.Lights.Count; i++)
			game.House.Lights[i].intensity = game.House.LightLevels[i] * game.CircuitLevel(game.House.Lights[i]) *
				Flicker(lightInterference != null && i < lightInterference.Length ? lightInterference[i] : 0f,
					flickerClock, i + 19) *
				ScarePresentation.LightMultiplier(game.House.Lights[i].transform.position - Vector3.up * 1.5f);
		foreach (var investigator in game.Team) {
			// Teammates without a Body are skipped, so their plumes are neither moved nor ticked
			// this frame.
			if (investigator == game.LocalActor || investigator.Body == null) continue;
			bool visibleRemote = investigator.Alive && investigator.Hiding == -1 &&
				investigator.Body.activeInHierarchy &&
				(!game.Possession.Active || game.Possession.Victim != investigator.PeerId) &&
				(remoteHost ? investigator.Breath :
				 game.BreathAt(investigator.Position, investigator.Alive, investigator.PeerId));
			BreathPlume b;
			// The b == null check catches plumes destroyed along with an earlier body, and
			// rebuilds one under the current body.
			if (!remote.TryGetValue(investigator.PeerId, out b) || b == null) {
				var go = new GameObject("Investigator breath");
				go.transform.SetParent(investigator.Body.transform, false);
				b = go.AddComponent<BreathPlume>();
				b.Initialize(false);
				remote[investigator.PeerId] = b;
			}
			// World position is rewritten every frame: 5 cm below eye height and 13 cm along the
			// body's facing.
			b.transform.position = investigator.Position + Vector3.up * (HauntGame.ActorEyeHeight(investigator) - 0.05f) + investigator.Body.transform.forward * .13f;
			b.transform.rotation = investigator.Body.transform.rotation;
			b.SetVisible(visibleRemote);
			// PeerId as seed shifts each teammate's breathing cycle by .63 s per id.
			b.Tick(game.MatchTime, investigator.PeerId);
			var animator = investigator.Body.GetComponent<InvestigatorAnimator>();
			if (animator != null)
				animator.Interference = remoteHost ? investigator.Interference :
					game.InterferenceAt(investigator.Position, investigator.Alive, investigator.PeerId);
		}
	}
	private void OnDestroy() {
		if (Instance == this) Instance = null;
	}
}

// One quiet strand of exhaled vapor at mouth height; a burst of particles is
// emitted once per breathing cycle.
public sealed class BreathPlume : MonoBehaviour {
	bool visible;
	public bool Visible { get { return visible; } }
	/// <summary>
	/// One material is shared by every plume and created on the first Initialize.
	/// </summary>
	static Material vapor;
	ParticleSystem particles;
	/// <summary>
	/// -1 means no puff yet in this visible stretch, so the next Tick emits at once.
	/// </summary>
	int lastCycle = -1;
	/// <summary>
	/// Must run before SetVisible or Tick, because particles stays null until this assigns it.
	/// </summary>
	public void Initialize(bool local) {
		if (vapor == null)
			vapor = new Material(Resources.Load<Shader>("BreathVapor")) { name = "Soft exhaled vapor" };
		particles = gameObject.AddComponent<ParticleSystem>();
		var main = particles.main;
		main.playOnAwake = false;
		main.loop = true;
		main.duration = 3.2f;
		main.startLifetime = new ParticleSystem.MinMaxCurve(.65f, 1.15f);
		main.startSpeed = new ParticleSystem.MinMaxCurve(.19f, .3f);
		main.startSize = new ParticleSystem.MinMaxCurve(.065f, .12f);
		// Local breath is fainter (alpha .14) than teammates' breath (.22), so it does not fog the
		// camera view.
		main.startColor = new Color(.72f, .79f, .82f, local ? .14f : .22f);
		// World simulation leaves released vapor behind as the camera or body moves.
		main.simulationSpace = ParticleSystemSimulationSpace.World;
		main.maxParticles = 36;
		main.gravityModifier = new ParticleSystem.MinMaxCurve(-.015f);
		var emission = particles.emission;
		// With emission off, particles appear only through the Emit burst in Tick.
		emission.enabled = false;
		var shape = particles.shape;
		shape.shapeType = ParticleSystemShapeType.Cone;
		shape.angle = 13f;
		shape.radius = .012f;
		var fade = particles.colorOverLifetime;
		fade.enabled = true;
		var gradient = new Gradient();
		// Alpha fades in to .9 by 13% of lifetime, eases to .4 at 45%, and reaches 0 at death.
		gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
			new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(.9f, .13f), new GradientAlphaKey(.4f, .45f), new GradientAlphaKey(0, 1) });
		fade.color = gradient;
		var grow = particles.sizeOverLifetime;
		grow.enabled = true;
		// Each puff grows from .55 to 2.5 times its start size over its lifetime.
		grow.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, .55f), new Keyframe(1, 2.5f)));
		var renderer = particles.GetComponent<ParticleSystemRenderer>();
		renderer.sharedMaterial = vapor;
		renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		renderer.receiveShadows = false;
		// The plume starts stopped and empty, matching visible being false.
		particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
	}
	public void SetVisible(bool show) {
		// Only a change of state calls Stop or Play. Repeating the same value just resets
		// lastCycle when hiding.
		if (visible && !show) particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
		if (!visible && show) particles.Play();
		visible = show;
		if (!show) lastCycle = -1;
	}
	public void Tick(float time, int seed) {
		if (!visible) return;
		// One puff per 3.2 s cycle; the peer seed offsets each plume so they
		// do not all burst in sync.
		int cycle = Mathf.FloorToInt((time + seed * .63f) / 3.2f);
		// For example, time 10 and seed 2 give (10 + 1.26) / 3.2 = 3.52, which is cycle 3.
		// Fourteen particles burst on the first frame the floored value changes.
		if (cycle == lastCycle) return;
		lastCycle = cycle;
		particles.Emit(14);
	}
	private void OnDisable() {
		// Disabling clears any live puffs and resets the cycle so re-enabling starts fresh.
		if (particles != null) particles.Clear();
		lastCycle = -1;
	}
}

// A simple wooden hiding place with a hinged door that swings open briefly.
public sealed class HidingPlace {
	public int Id;
	public Vector3 Inside;
	public Vector3 Entry;
	public Transform Door;
	float openUntil;
	public void Open() { openUntil = Time.time + 1.4f; }
	/// <summary>
	/// Needs a call every frame. Slerp at deltaTime × 12 eases the door toward -105° yaw while
	/// open, then back to 0.
	/// </summary>
	public void Animate() {
		if (Door != null)
			Door.localRotation = Quaternion.Slerp(Door.localRotation,
				Quaternion.Euler(0, openUntil > Time.time ? -105f : 0, 0), Time.deltaTime * 12);
	}
	/// <summary>
	/// The wardrobe center is pushed outward by the signs of the room's x and z. A room at (5, 0,
	/// -4) gives (7.8, 0, -7.9), and Unity's Sign(0) is 1.
	/// </summary>
	public static HidingPlace Build(House house, Room room, int id) {
		var center = room.Center + new Vector3(Mathf.Sign(room.Center.x) * 2.8f, 0, Mathf.Sign(room.Center.z) * 3.9f);
		// The snapshot of existing transforms lets the later scan find every root object created
		// during this call and group it.
		var scene = new HashSet<Transform>();
		foreach (var transform in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)) scene.Add(transform);
		var place = new HidingPlace { Id = id, Inside = center + Vector3.up * .05f, Entry = center + new Vector3(0, .05f, -1.55f) };
		// Cabinet shell is static; only the hinged door moves.
		House.Box("Wardrobe back", center + new Vector3(0, 1.15f, .7f), new Vector3(1.5f, 2.3f, .15f), house.Wood, true);
		foreach (float side in new[] { -.7f, .7f })
			House.Box("Wardrobe side", center + new Vector3(side, 1.15f, 0), new Vector3(.12f, 2.3f, 1.5f), house.Wood, true);
		House.Box("Wardrobe crown", center + new Vector3(0, 2.3f, 0), new Vector3(1.6f, .15f, 1.6f), house.Wood, true);
		// The front is built but not drawn; only its renderer is switched off.
		House.Box("Wardrobe front", center + new Vector3(0, 1.1f, -.72f), new Vector3(1.4f, 2.2f, .12f), house.Wood, true).GetComponent<Renderer>().enabled = false;
		var pivot = new GameObject("Wardrobe hinged door").transform;
		// The pivot sits at the door's left edge and the panel is offset .7 along x, so rotating
		// the pivot swings the panel like a hinge.
		pivot.position = center + new Vector3(-.7f, 0, -.8f);
		place.Door = pivot;
		var panel = House.Box("Wardrobe panel", Vector3.zero, new Vector3(1.4f, 2.2f, .09f), house.Wood, false);
		panel.transform.SetParent(pivot, false);
		panel.transform.localPosition = new Vector3(.7f, 1.1f, 0);
		var handle = House.Box("Wardrobe handle", Vector3.zero, new Vector3(.05f, .22f, .08f), house.Brass, false);
		handle.transform.SetParent(pivot, false);
		handle.transform.localPosition = new Vector3(1.2f, 1.1f, -.08f);
		var generatedParent = new GameObject("Wardrobe / " + room.Name).transform;
		generatedParent.position = center;
		foreach (var transform in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)) {
			// The new pivot is also a root, so the door joins the group. World positions are kept
			// during reparenting.
			if (transform != generatedParent && transform.parent == null && !scene.Contains(transform))
				transform.SetParent(generatedParent, true);
		}
		// Face the existing room so an investigator can move into the cabinet.
		generatedParent.rotation = Quaternion.Euler(0, room.Center.z < 0 ? 180 : 0, 0);
		// Entry is recomputed after the group turns about center. It is placed on the +z side for
		// rooms with negative z, and Inside is unchanged.
		place.Entry = center + new Vector3(0, .05f, room.Center.z < 0 ? 1.55f : -1.55f);
		return place;
	}
}

public sealed class HolyWaterVisual : MonoBehaviour {
	GameObject bottle;
	GameObject instrument;
	// The bottle is built per instance under the camera and stays hidden until the tool is held.
	public static void Attach(Transform camera, GameObject instrument) {
		// The view stays on the camera object. A height of .23 gives a scale of .23 / .35 ≈ .66.
		var visual = camera.gameObject.AddComponent<HolyWaterVisual>();
		visual.instrument = instrument;
		visual.bottle = Build(camera, new Vector3(.28f, -.25f, .48f), .23f);
		visual.bottle.SetActive(false);
	}
	// Builds a turned glass bottle with cork, seal ring, silver cross and label.
	// Returns the bottle object.
	public static GameObject Build(Transform parent, Vector3 position, float height) {
		var bottle = new GameObject("Holy water bottle");
		bottle.transform.SetParent(parent, false);
		bottle.transform.localPosition = position;
		bottle.transform.localScale = Vector3.one * (height / .35f);
		var glass = House.Mat("Smoked green apothecary glass", new Color(.055f, .105f, .085f), 0);
		glass.SetFloat("_Glossiness", .9f);
		glass.SetFloat("_Metallic", .15f);
		var cork = House.Mat("Aged bottle cork", new Color(.18f, .115f, .055f), 0);
		cork.SetFloat("_Glossiness", .18f);
		var body = new GameObject("Blown glass / rounded shoulder and neck");
		body.transform.SetParent(bottle.transform, false);
		// Each point is (radius, height), running from the base disc to the lip.
		var profile = new[] { new Vector2(.003f, .002f), new Vector2(.05f, .002f), new Vector2(.059f, .012f),
			new Vector2(.061f, .025f), new Vector2(.061f, .195f), new Vector2(.059f, .209f), new Vector2(.052f, .224f),
			new Vector2(.035f, .241f), new Vector2(.027f, .25f), new Vector2(.027f, .28f), new Vector2(.031f, .283f),
			new Vector2(.031f, .29f), new Vector2(.023f, .293f) };
		var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
		// Each ring has 41 vertices, with segment 40 repeating segment 0 so U can run from 0 to 1.
		// For index a, a-1 is the previous segment, a-41 the ring below and a-42 both. Two
		// triangles per quad give 12 × 40 × 2 = 960 triangles.
		for (int ring = 0; ring < profile.Length; ring++) for (int segment = 0; segment <= 40; segment++) {
			float angle = segment * Mathf.PI * 2f / 40;
			vertices.Add(new Vector3(Mathf.Sin(angle) * profile[ring].x, profile[ring].y, Mathf.Cos(angle) * profile[ring].x));
			uv.Add(new Vector2(segment / 40f, profile[ring].y * 3f));
			if (ring > 0 && segment > 0) {
				int a = ring * 41 + segment;
				triangles.AddRange(new[] { a - 42, a, a - 1, a - 42, a - 41, a });
			}
		}
		var glassMesh = new Mesh { name = "Apothecary bottle turned profile" };
		glassMesh.SetVertices(vertices); glassMesh.SetUVs(0, uv); glassMesh.SetTriangles(triangles, 0);
		glassMesh.RecalculateNormals(); glassMesh.RecalculateBounds();
		body.AddComponent<MeshFilter>().sharedMesh = glassMesh;
		body.AddComponent<MeshRenderer>().sharedMaterial = glass;
		var plug = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
		plug.name = "Fitted cork stopper";
		plug.transform.SetParent(bottle.transform, false);
		plug.transform.localPosition = new Vector3(0, .30f, 0); plug.transform.localScale = new Vector3(.049f, .018f, .049f);
		// Destroy is deferred to the end of the frame, so the collider is disabled first to stop
		// it acting now.
		plug.GetComponent<Collider>().enabled = false; UnityEngine.Object.Destroy(plug.GetComponent<Collider>());
		plug.GetComponent<Renderer>().sharedMaterial = cork;
		var silver = House.Mat("Bottle silver cross", new Color(.70f, .76f, .73f), 0);
		silver.SetFloat("_Metallic", .85f); silver.SetFloat("_Glossiness", .5f);
		// The two crossed boxes sit at z -.061, on the front of the .061-radius body.
		foreach (var size in new[] { new Vector3(.012f, .085f, .010f), new Vector3(.055f, .012f, .010f) }) {
			var mark = House.Box("Silver cross", Vector3.zero, size, silver, false);
			mark.transform.SetParent(bottle.transform, false);
			mark.transform.localPosition = new Vector3(0, .13f, -.061f); mark.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		}
		var paper = House.Mat("Bottle aged linen label", new Color(.55f, .51f, .36f), 0);
		var label = House.Box("Waterproof linen label", Vector3.zero, new Vector3(.072f, .105f, .002f), paper, false);
		label.transform.SetParent(bottle.transform, false); label.transform.localPosition = new Vector3(0, .13f, -.057f);
		// Shoulder ring and stopper grain give the seal and cork a readable profile.
		var sealMaterial = House.Mat("Bottle neck sealing ring", new Color(.33f, .37f, .36f), 0);
		sealMaterial.SetFloat("_Metallic", .8f);
		// Eight grooves, 45° apart, ring the cork at radius .0245.
		for (int grain = 0; grain < 8; grain++) {
			float angle = grain * Mathf.PI / 4;
			var groove = House.Box("Cork vertical grain", Vector3.zero, new Vector3(.002f, .022f, .002f), cork, false);
			groove.transform.SetParent(bottle.transform, false);
			groove.transform.localPosition = new Vector3(Mathf.Sin(angle) * .0245f, .30f, Mathf.Cos(angle) * .0245f);
		}
		var sealRing = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
		sealRing.name = "Tamper seal ring";
		sealRing.transform.SetParent(bottle.transform, false);
		sealRing.transform.localPosition = new Vector3(0, .272f, 0);
		sealRing.transform.localScale = new Vector3(.062f, .004f, .062f);
		sealRing.GetComponent<Collider>().enabled = false; UnityEngine.Object.Destroy(sealRing.GetComponent<Collider>());
		sealRing.GetComponent<Renderer>().sharedMaterial = sealMaterial;
		return bottle;
	}
	private void LateUpdate() {
		var game = HauntGame.Instance;
		if (game == null) return;
		// The bottle shows only while a live, non-ghost, unpossessed player holds holy water. The
		// instrument is toggled only during play and hides whenever the bottle shows.
		bool held = game.Playing && !game.GhostRole && !game.PlayerDead && !game.LocalPossessed && game.Tool == Tool.HolyWater;
		bottle.SetActive(held);
		if (game.Playing) instrument.SetActive(!game.GhostRole && !game.PlayerDead && !held);
	}
}


public sealed class Room {
	public string Name;
	public Vector3 Center;
	/// <summary>
	/// The floor height becomes Center.y.
	/// </summary>
	public Room(string name, float x, float z, float floor = 0) { Name = name; Center = new Vector3(x, floor, z); }
}

// A curated domestic object with a short event-specific response and a restored pose.
public sealed class Prop : MonoBehaviour {
	/// <summary>
	/// Origin and RestRotation must be set by the creator, because every pose below is an offset
	/// from them.
	/// </summary>
	public Vector3 Origin;
	public Quaternion RestRotation = Quaternion.identity;
	float agitation, levitation;
	/// <summary>
	/// Agitation decays at .6 per second, so a disturbance lasts about 1.7 s.
	/// </summary>
	public void Disturb() { agitation = 1; }
	public void Levitate() { levitation = 4.2f; }
	public void ResetHaunt() { levitation = agitation = 0; transform.position = Origin; transform.rotation = RestRotation; }
	private void Update() {
		var game = HauntGame.Instance;
		// Outside live play props rest at their origin.
		if (game != null && (!game.Playing || game.Phase == Phase.Finished)) {
			// This repeats every frame outside live play, clearing both timers.
			ResetHaunt();
			return;
		}
		// Offline while locked, props freeze in place and their timers stop advancing.
		if (game != null && game.Locked && !game.Net.InMatch) return;
		if (levitation > 0) {
			levitation = Mathf.Max(0, levitation - Time.deltaTime);
			// t is time since levitation began. Rise eases from 0 to .48 over 1.3 s, holds until
			// 3.2 s, then falls as .48(1 − u²) with u = (t − 3.2) / .45, so t = 3.425 gives .36.
			// It reaches 0 at 3.65 s and rests there until 4.2.
			float t = 4.2f - levitation, rise = t < 3.2f ? Mathf.SmoothStep(0f, .48f, t / 1.3f) :
				.48f * (1 - Mathf.Clamp01((t - 3.2f) / .45f) * Mathf.Clamp01((t - 3.2f) / .45f));
			transform.position = Origin + Vector3.up * rise;
			transform.rotation = RestRotation * Quaternion.Euler(rise * 14f, t * 28f * rise,
				Mathf.Sin(t * 2) * rise * 12f);
		} else {
			agitation = Mathf.Max(0f, agitation - Time.deltaTime * .6f);
			// At full agitation the prop jitters up to 2.5 cm on x and z and lifts .0075 m.
			transform.position = Origin + new Vector3(Mathf.Sin(Time.time * 19), .3f, Mathf.Cos(Time.time * 13)) * agitation * .025f;
			transform.rotation = RestRotation * Quaternion.Euler(0, Mathf.Sin(Time.time * 10) * agitation * 9f, agitation * 5f);
		}
	}
}
}
