/*
 * Builds the outdoor ground mist and a reverb zone once at start. After that, each late frame
 * blends the fog between an indoor look and an outdoor look, depending on whether the player is
 * inside the house. The blend value stored in outside is the only state kept between frames.
 */
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace Hauntfall {
public sealed class HouseAtmosphere : MonoBehaviour {
	/// <summary>
	/// Blend from 0 (indoors) to 1 (outdoors). It moves gradually, so crossing the threshold fades
	/// the fog instead of snapping it.
	/// </summary>
	float outside;
	void Start() {
		Material mist = new Material(Resources.Load<Shader>("BreathVapor")) {
			name = "Low outdoor ground mist",
		};
		// Three emitters: index 0 uses a wide, shallow box, while 1 and 2 sit on opposite sides at
		// x = ±12 with long, narrow boxes.
		for (int i = 0; i < 3; i++) {
			GameObject area = new GameObject("Drifting ground mist / " + i);
			area.transform.position = i == 0 ? new Vector3(-3, .12f, -14.8f)
				: i == 1 ? new Vector3(-12, .12f, -6) : new Vector3(12, .12f, -6);
			ParticleSystem p = area.AddComponent<ParticleSystem>();
			ParticleSystem.MainModule m = p.main;
			m.startLifetime = 18; m.startSpeed = .055f;
			m.startSize = new ParticleSystem.MinMaxCurve(2.2f, 4f);
			m.startColor = new Color(.21f, .29f, .34f, .055f);
			m.maxParticles = 65; m.simulationSpace = ParticleSystemSimulationSpace.World;
			// Prewarm with looping means mist is already spread out on the first frame. Duration
			// matches the 18 s lifetime.
			m.prewarm = true; m.loop = true; m.duration = 18;
			ParticleSystem.EmissionModule e = p.emission; e.rateOverTime = 2.5f;
			ParticleSystem.ShapeModule s = p.shape; s.shapeType = ParticleSystemShapeType.Box;
			s.scale = i == 0 ? new Vector3(22, .12f, 6) : new Vector3(1.2f, .12f, 27);
			ParticleSystem.VelocityOverLifetimeModule v = p.velocityOverLifetime;
			v.enabled = true; v.space = ParticleSystemSimulationSpace.World;
			v.x = .06f; v.y = .006f; v.z = .015f;
			ParticleSystemRenderer r = p.GetComponent<ParticleSystemRenderer>();
			// All emitters share one material instance, so editing it changes every mist area.
			r.sharedMaterial = mist;
			r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			r.receiveShadows = false;
		}
		// A very small, physically plausible room size rather than a dramatic cathedral change.
		AudioReverbZone zone = new GameObject("Subtle furnished-house reverberation").AddComponent<AudioReverbZone>();
		zone.transform.position = new Vector3(0, 2, 0); zone.minDistance = 11; zone.maxDistance = 15;
		zone.reverbPreset = AudioReverbPreset.User; zone.room = -1600; zone.decayTime = .65f;
		zone.reflections = -1800; zone.reverb = -1600; zone.diffusion = 85; zone.density = 80;
	}
	void LateUpdate() {
		HauntGame g = HauntGame.Instance; if (g == null) return;
		// Unscaled time at 0.7 per second means a full indoor-to-outdoor fade takes about 1.4 s,
		// even while the time scale is zero.
		outside = Mathf.MoveTowards(outside, House.Inside(g.PlayerPosition) ? 0 : 1, Time.unscaledDeltaTime * .7f);
		// Fog settings are rewritten every frame, so they override anything else that changes
		// RenderSettings fog.
		RenderSettings.fog = true; RenderSettings.fogMode = FogMode.Exponential;
		// For example, outside = 0.5 gives a density of 0.026, halfway between 0.013 and 0.039.
		RenderSettings.fogDensity = Mathf.Lerp(.013f, .039f, outside);
		RenderSettings.fogColor = Color.Lerp(new Color(.016f, .021f, .026f), new Color(.028f, .043f, .055f), outside);
	}
}
}
