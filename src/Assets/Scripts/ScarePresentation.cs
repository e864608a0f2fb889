/*
 * Stages short, harmless haunting encounters from ScareCue records and keeps every running one in
 * a static list. Play spawns the encounter object and, for kinds 0 to 2, a ghost model whose
 * materials are swapped for fading apparition copies. Update then ages the encounter, moves and
 * fades the body, and fires timed positional sounds. It ends the encounter when its duration runs
 * out or the game leaves a state where scares can play. LightMultiplier lets lighting code darken
 * a room during kind 4 encounters, and Clear, End and OnDestroy all take entries out of the shared
 * list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hauntfall
{
    [System.Serializable]
    public sealed class ScareCue
    {
        /// <summary>
        /// prop and target start at -1. Update checks only target: when it is 0 or more, the
        /// encounter ends if the local investigator dies, is possessed or leaves the house.
        /// </summary>
        public int kind, appearance, prop = -1, target = -1, room;
        public Vector3 from, to;
        public float yaw;
    }

    public sealed class ScarePresentation : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance; it is read by LightMultiplier and ActiveCount.
        /// </summary>
        static readonly List<ScarePresentation> active = new List<ScarePresentation>();
        /// <summary>
        /// Ages in seconds at which a kind 3 encounter plays each of its five knocks.
        /// </summary>
        static readonly float[] knockBeats = { .15f, 1.15f, 1.42f, 2.8f, 3.1f };
        readonly List<Material> surfaces = new List<Material>();
        /// <summary>
        /// Two pooled voices are used in turn, so at most two encounter sounds overlap, and a third
        /// call restarts the older one.
        /// </summary>
        readonly AudioSource[] voices = new AudioSource[2];
        /// <summary>
        /// age counts unpaused seconds, sound counts cues already played, and cleared stops End
        /// from running twice.
        /// </summary>
        ScareCue cue; GameObject body; float age; int sound; bool cleared, paused; int nextVoice;
        public float Age { get { return age; } }
        public ScareCue Cue { get { return cue; } }
        public static int ActiveCount { get { return active.Count; } }
        /// <summary>
        /// Iterates over a copy because End removes each scare from active as it goes.
        /// </summary>
        public static void Clear() { foreach (ScarePresentation scare in active.ToArray()) if (scare != null) scare.End(); active.Clear(); }

        public static void Play(ScareCue cue)
        {
            ScarePresentation scare = new GameObject("Haunting encounter / " + HauntGame.ScareNames[cue.kind]).AddComponent<ScarePresentation>(); scare.cue = cue; active.Add(scare);
            // Kinds 0, 1 and 2 have a visible body, while other kinds are sound or lighting only.
            if (cue.kind <= 2)
            {
                scare.body = GhostModel.Create((GhostKind)Mathf.Clamp(cue.appearance, 0, 3)); scare.body.name = "Harmless scare apparition"; scare.body.transform.position = cue.from;
                scare.body.transform.rotation = Quaternion.Euler(0, cue.yaw, 0);
                // Colliders are removed so the apparition cannot block or be hit by anything.
                foreach (Collider collider in scare.body.GetComponentsInChildren<Collider>(true)) { collider.enabled = false; Destroy(collider); }
                foreach (Renderer renderer in scare.body.GetComponentsInChildren<Renderer>(true))
                {
                    Material[] original = renderer.sharedMaterials, material = new Material[original.Length];
                    for (int i = 0; i < material.Length; i++)
                    {
                        Material source = original[i];
                        // Each material is replaced by a new apparition copy that starts at
                        // _Visibility 0, so the body stays invisible until Update fades it in.
                        // Normal and metallic flags are set only when the source has those
                        // textures, and character-skin sources turn on the RGB normal and
                        // vertex-color paths. Every copy goes into surfaces for fading and later
                        // destruction.
                        Material apparition = new Material(Resources.Load<Shader>("ScareApparition")); apparition.CopyPropertiesFromMaterial(source); apparition.renderQueue = 2000; apparition.SetFloat("_Visibility", 0); apparition.SetFloat("_UseNormal", source.HasProperty("_BumpMap") && source.GetTexture("_BumpMap") != null ? 1 : 0); apparition.SetFloat("_UseNormalRGB", source.shader.name == "Hauntfall/Character Skin" ? 1 : 0); apparition.SetFloat("_UseVertexColor", source.shader.name == "Hauntfall/Character Skin" ? 1 : 0); apparition.SetFloat("_UseMetallicMap", source.HasProperty("_MetallicGlossMap") && source.GetTexture("_MetallicGlossMap") != null ? 1 : 0); material[i] = apparition; scare.surfaces.Add(apparition);
                    }
                    renderer.sharedMaterials = material;
                }
            }
        }

        public static float LightMultiplier(Vector3 point)
        {
            float scale = 1; HauntGame g = HauntGame.Instance; if (g == null) return scale;
            foreach (ScarePresentation scare in active)
            {
                // The pulse ramps in over the first .65 s and out between 3.3 and 4.5 s. At age 2
                // the pulse is 1, giving scale .055. At age 3.9 the fade term is .5, giving
                // Lerp(1, .055, .5) = .5275. Overlapping scares keep the darkest value.
                if (scare != null && scare.cue.kind == 4 && House.Inside(point) && g.House.RoomAt(point) == scare.cue.room) { float pulse = Mathf.SmoothStep(0, 1, scare.age / .65f) * (1 - Mathf.SmoothStep(0, 1, (scare.age - 3.3f) / 1.2f)); scale = Mathf.Min(scale, Mathf.Lerp(1, .055f, pulse)); }
            }
            return scale;
        }

        void End()
        {
            // The cleared flag makes repeated calls do nothing. Destroying the game object later
            // runs OnDestroy, which frees the materials.
            if (cleared) return; cleared = true; active.Remove(this);
            foreach (AudioSource source in voices) if (source != null) source.Stop();
            if (body != null) Destroy(body); Destroy(gameObject);
        }

        void Sound(AudioClip clip, Vector3 point, float volume, float range = 14, float pitch = 1)
        {
            // The slot alternates 0, 1, 0 and so on, and a reused source is stopped before it is
            // retargeted.
            if (clip == null) return; int slot = nextVoice++ % voices.Length; AudioSource source = voices[slot];
            // A voice is created on first use as a child object: fully 3D, with linear rolloff, no
            // Doppler and a low-pass filter that is set below.
            if (source == null) { GameObject voice = new GameObject("Encounter positional sound"); voice.transform.SetParent(transform, false); source = voice.AddComponent<AudioSource>(); source.playOnAwake = false; source.spatialBlend = 1; source.minDistance = 1; source.dopplerLevel = 0; source.rolloffMode = AudioRolloffMode.Linear; source.priority = 65; voice.AddComponent<AudioLowPassFilter>(); voices[slot] = source; }
            source.Stop(); source.transform.position = point; source.clip = clip; source.pitch = pitch; source.maxDistance = range;
            // Occlusion is tested from the sound to 1.5 units above the player. An occluded sound
            // is cut off at 1600 Hz and scaled by .42, so a .29 knock plays at about .12.
            bool occluded = HuntAudio.Occluded(point, HauntGame.Instance.PlayerPosition + Vector3.up * 1.5f);
            source.GetComponent<AudioLowPassFilter>().cutoffFrequency = occluded ? 1600 : 13000; source.volume = volume * (occluded ? .42f : 1); source.Play();
        }

        void Update()
        {
            HauntGame g = HauntGame.Instance;
            // Any encounter ends once play stops, the match finishes or a hunt is under way.
            if (g == null || !g.Playing || g.Phase == Phase.Finished || g.Ghost.HuntLeft > 0) { End(); return; }
            // While locked outside a network match, the voices pause and age stops advancing, so
            // timing picks up where it left off.
            if (g.Locked && !g.Net.InMatch) { if (!paused) foreach (AudioSource source in voices) if (source != null) source.Pause(); paused = true; return; }
            if (paused) { foreach (AudioSource source in voices) if (source != null) source.UnPause(); paused = false; }
            if (cue.target >= 0 && !g.GhostRole && (g.PlayerDead || g.LocalPossessed || !House.Inside(g.PlayerPosition))) { End(); return; }
            // Durations are 3.8 s for kind 0, 3.6 s for kind 1, 4 s for kind 2, 4.5 s for kind 4
            // and 4.4 s for every other kind.
            age += Time.deltaTime; float duration = cue.kind == 4 ? 4.5f : cue.kind == 1 ? 3.6f : cue.kind == 0 ? 3.8f : cue.kind == 2 ? 4 : 4.4f; if (age >= duration) { End(); return; }
            if (body != null)
            {
                // Kind 1 glides from cue.from to cue.to on an eased curve, facing along the path.
                // Kind 0 stays at from and leans up to 6 degrees over the first 1.2 s. Kind 2
                // keeps the pose Play gave it.
                if (cue.kind == 1) { float t = Mathf.SmoothStep(0, 1, age / duration); body.transform.position = Vector3.Lerp(cue.from, cue.to, t); body.transform.rotation = Quaternion.LookRotation(cue.to - cue.from); }
                else if (cue.kind == 0) { body.transform.position = cue.from; body.transform.rotation = Quaternion.Euler(0, cue.yaw, Mathf.Sin(Mathf.Clamp01(age / 1.2f) * Mathf.PI * .5f) * 6); }
                // The body fades in over .45 s and out over the last .65 s. For kind 0 at age
                // 3.475, the out term is (3.475 - 3.15) / .65 = .5, so alpha is .5.
                float alpha = Mathf.SmoothStep(0, 1, age / .45f) * (1 - Mathf.SmoothStep(0, 1, (age - duration + .65f) / .65f));
                foreach (Material material in surfaces) material.SetFloat("_Visibility", alpha);
            }
            if (cue.kind == 3)
            {
                // The first knock is quieter (.2 against .29), and pitch alternates between .9 and
                // .98.
                if (sound < knockBeats.Length && age >= knockBeats[sound]) { Sound(HouseSoundscape.Clip("Knock"), cue.from + Vector3.up * 1.3f, sound == 0 ? .2f : .29f, 14, .9f + sound % 2 * .08f); sound++; }
            }
            else if (cue.kind == 1)
            {
                // Five footsteps sound at .55 + n * .65 s (.55 to 3.15 s), all before the 3.6 s
                // end, at the body's current position.
                if (age > .55f + sound * .65f && sound < 5) { Sound(HouseSoundscape.Step(body.transform.position, sound), body.transform.position + Vector3.up * .1f, .22f, 11, .92f); sound++; }
            }
            else if (cue.kind == 5)
            {
                // Kind 5 plays a timber sound at .25 s, then a low knock at 3.65 s.
                if (sound == 0 && age > .25f) { Sound(HouseSoundscape.Clip("Timber1"), cue.from, .16f, 10, 1); sound++; }
                else if (sound == 1 && age > 3.65f) { Sound(HouseSoundscape.Clip("Knock"), cue.from, .30f, 13, .83f); sound++; }
            }
            else if (sound == 0 && age > (cue.kind == 4 ? 1.2f : .4f)) { Sound(HouseSoundscape.Clip(cue.kind == 0 ? "Presence" : "Whisper"), cue.from + Vector3.up * 1.45f, cue.kind == 2 ? .18f : .14f, 11, cue.kind == 0 ? .83f : .94f); sound++; }
        }

        void OnDestroy()
        {
            // Also runs when the object is destroyed by any other path, so the list entry, the
            // body and this encounter's materials are released.
            active.Remove(this); if (body != null) Destroy(body); foreach (Material material in surfaces) if (material != null) Destroy(material);
        }
    }
}
