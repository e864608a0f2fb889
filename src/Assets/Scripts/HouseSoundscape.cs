/*
 * Plays house ambience and positional foley for the local player. Awake builds two looping
 * non-spatial beds (interior and exterior) and a pool of eight 3D voices, each with its own
 * low-pass filter. Every frame, Update passes unscaled time to TickMix. TickMix fades the beds by
 * how far the player is indoors, plays timber creaks at spaced match times, and plays footsteps by
 * distance walked. Other code plays positional sounds through the static OneShot, which reuses
 * voices in turn and muffles any whose path to the player is blocked.
 */
using UnityEngine;

namespace Hauntfall
{
    public sealed class HouseSoundscape : MonoBehaviour
    {
        public static HouseSoundscape Instance { get; private set; }
        /// <summary>
        /// The voices and filters arrays share an index: filters[i] sits on the same GameObject as
        /// voices[i].
        /// </summary>
        readonly AudioSource[] voices = new AudioSource[8];
        readonly AudioLowPassFilter[] filters = new AudioLowPassFilter[8];
        int cursor, creakIndex, stepIndex;
        float nextCreak = 18f, lastMatch;
        float walkDistance; Vector3 lastPosition; bool wasPlaying; public AudioSource Interior { get; private set; } public AudioSource Exterior { get; private set; } public float IndoorMix { get; private set; } public int TimberEvents { get; private set; }
        public static AudioClip Clip(string name) { return Resources.Load<AudioClip>("Audio/House/" + name); }
        void Awake()
        {
            Instance = this;
            Interior = Bed("House air and distant wind", "Interior");
            Exterior = Bed("Field station night wind", "Exterior");
            for (int i = 0; i < voices.Length; i++)
            {
                var go = new GameObject("Positional house foley"); go.SetActive(false); go.transform.SetParent(transform, false);
                var source = go.AddComponent<AudioSource>(); source.playOnAwake = false; source.loop = false; source.clip = Clip("Knock"); source.spatialBlend = 1f; source.dopplerLevel = 0f; source.rolloffMode = AudioRolloffMode.Linear; source.minDistance = 1f; source.maxDistance = 14f; source.priority = 90; voices[i] = source;
                filters[i] = go.AddComponent<AudioLowPassFilter>(); filters[i].cutoffFrequency = 14000f;
                go.SetActive(true);
            }
        }
        AudioSource Bed(string name, string clip)
        {
            var go = new GameObject(name); go.SetActive(false); go.transform.SetParent(transform, false);
            var a = go.AddComponent<AudioSource>(); a.playOnAwake = false; a.loop = true; a.spatialBlend = 0f; a.volume = 0f; a.priority = 220; a.clip = Clip(clip); go.SetActive(true); return a;
        }
        public static AudioClip Step(Vector3 position, int variation)
        {
            // Outside the house the surface is grass. Inside, it is concrete below a height of 2
            // in room index 2, and wood everywhere else.
            string material = !House.Inside(position) ? "grass" : position.y < 2f && HauntGame.Instance.House.RoomAt(position) == 2 ? "concrete" : "wood";
            // The absolute value keeps negative variations in 0..3. For example, -5 % 4 is -1,
            // which gives Step_wood1.
            return Clip("Step_" + material + Mathf.Abs(variation % 4));
        }
        public static void OneShot(AudioClip clip, Vector3 position, float volume = 0.35f, float range = 14f, float pitch = 1f)
        {
            var soundscape = Instance; var game = HauntGame.Instance; if (soundscape == null || clip == null || game == null || Vector3.Distance(game.PlayerPosition, position) > range) return;
            // The cursor cycles through the pool, so the ninth call reuses voice 0 and stops
            // whatever that voice was playing.
            int index = soundscape.cursor++ % soundscape.voices.Length; var voice = soundscape.voices[index]; voice.Stop(); voice.transform.position = position; voice.clip = clip; voice.maxDistance = range; voice.pitch = pitch; voice.volume = volume;
            // The linecast starts 0.25 m from the source and ends 1.5 m above the player. It skips
            // layer 2 and triggers. Sources within 0.6 m are never treated as blocked.
            Vector3 direction = game.PlayerPosition + Vector3.up * 1.5f - position; bool blocked = direction.magnitude > 0.6f && Physics.Linecast(position + direction.normalized * 0.25f, position + direction, ~(1 << 2), QueryTriggerInteraction.Ignore);
            // A blocked sound is cut off at 1700 Hz and scaled by 0.45, so a volume of 0.35
            // becomes 0.1575.
            soundscape.filters[index].cutoffFrequency = blocked ? 1700 : 14000; voice.volume *= blocked ? 0.45f : 1f;
            voice.Play();
        }
        public void TickMix(float dt)
        {
            var game = HauntGame.Instance; if (game == null) return;
            // The beds stay active during a pause only in a networked match, and never while the
            // voice test runs.
            bool active = game.Playing && (!game.Paused || game.Net.InMatch) && !game.Voice.Testing;
            // Frame-rate independent smoothing: at 60 fps the response is about 0.03 of the
            // remaining gap each frame.
            float response = 1f - Mathf.Exp(-dt * 1.8f); IndoorMix = Mathf.Lerp(IndoorMix, House.Inside(game.PlayerPosition) ? 1f : 0f, response);
            float pursuitDucking = game.Phase == Phase.Hunt ? 0.5f : 1f;
            Interior.volume = Mathf.Lerp(Interior.volume, active ? 0.065f * IndoorMix * pursuitDucking : 0f, response);
            Exterior.volume = Mathf.Lerp(Exterior.volume, active ? 0.095f * (1f - IndoorMix) * pursuitDucking : 0f, response);
            if (active) { if (!Interior.isPlaying) Interior.Play(); if (!Exterior.isPlaying) Exterior.Play(); }
            else if (Interior.volume < .001f && Exterior.volume < .001f) { Interior.Stop(); Exterior.Stop(); }
            // Creak and step state resets when play stops, on the first playing frame, or when
            // match time goes backwards.
            if (!game.Playing || !wasPlaying || game.MatchTime < lastMatch) { nextCreak = 18f; creakIndex = 0; walkDistance = 0f; lastPosition = game.PlayerPosition; }
            wasPlaying = game.Playing; lastMatch = game.MatchTime;
            if (!active) return;
            if (game.MatchTime >= nextCreak)
            {
                // Creaks step through rooms 2, 7, 12 and so on, wrapped to the room count.
                int room = (creakIndex * 5 + 2) % game.House.Rooms.Length;
                // Because % binds before +, the gaps run 21 + 17 % 23 = 38, then 21 + 34 % 23 =
                // 32, so creaks fall at 18, 56 and 88.
                OneShot(Clip("Timber" + creakIndex % 3), game.House.Rooms[room].Center + new Vector3(1f, 2.7f, 1f), 0.2f, 16f, 0.96f + creakIndex % 3 * 0.025f); TimberEvents++; creakIndex++; nextCreak += 21 + creakIndex * 17 % 23;
            }
            var delta = game.PlayerPosition - lastPosition; lastPosition = game.PlayerPosition;
            // Moves of 1 m or more in a frame count as teleports and reset the walk distance.
            if (!game.GhostRole && !game.PlayerDead && !game.LocalPossessed && game.LocalHiding < 0 && !game.Locked && delta.magnitude < 1f)
            {
                walkDistance += new Vector2(delta.x, delta.z).magnitude;
                // A step plays every 1.4 m walked horizontally, quieter while crouching, with a
                // range of 9.
                if (walkDistance > 1.4f) { walkDistance = 0f; OneShot(Step(game.PlayerPosition, stepIndex++), game.PlayerPosition + Vector3.up * .12f, game.LocalCrouching ? .055f : .17f, 9f); }
            }
            else walkDistance = 0f;
        }
        /// <summary>
        /// Unscaled time keeps fades running while the time scale is zero.
        /// </summary>
        void Update() { TickMix(Time.unscaledDeltaTime); }
        void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
