/*
 * Plays the ghost's hunt as 3D sound through two child audio sources, one for the voice and one
 * for footfalls, each with a low-pass filter. Each frame, Tick reads HauntGame state to decide
 * whether a hunt is audible. If it is not, Tick stops both sources, and when the hunt itself has
 * ended it plays one creak where the ghost was last. While the hunt is audible, the warning phase
 * gives three knocks, the switch to pursuit starts a manifest clip, and after that breathing and
 * whisper clips cycle. Footfalls follow the distance the ghost travels. Every tenth of a second,
 * line-of-sight tests muffle and rescale both sources.
 */
using UnityEngine;

namespace Hauntfall
{
    public sealed class HuntAudio : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this component.
        /// </summary>
        public static HuntAudio Instance { get; private set; }
        public AudioSource Voice { get; private set; }
        public AudioSource Feet { get; private set; }
        /// <summary>
        /// These counters only go up as knocks, pursuit starts and footsteps play; nothing here
        /// resets them.
        /// </summary>
        public int WarningCues { get; private set; }
        public int PursuitCues { get; private set; }
        public int Footsteps { get; private set; }
        public bool Active { get; private set; }
        AudioLowPassFilter voiceFilter;
        AudioLowPassFilter footFilter;
        /// <summary>
        /// Flags from the previous tick, used to detect when the hunt starts and when the warning
        /// ends.
        /// </summary>
        bool wasHunt, wasWarning;
        /// <summary>
        /// clock counts seconds since the hunt started. nextVocal, nextStep and filterAt are
        /// deadlines on that clock. distance is how far the ghost has moved since the last
        /// footstep.
        /// </summary>
        float clock, nextVocal, nextStep, distance, filterAt;
        /// <summary>
        /// beat counts warning knocks, from 0 to 3. step counts footsteps and picks the clip
        /// variant and the pitch.
        /// </summary>
        int beat, step;
        /// <summary>
        /// Ghost position from the previous tick; the creak at the end of the hunt also plays here.
        /// </summary>
        Vector3 last;

        /// <summary>
        /// Builds a fully 3D source with no Doppler and linear falloff from 1.4 m to 18 m, plus a
        /// filter at 14000 Hz that stays until the first filter pass replaces it.
        /// </summary>
        AudioSource Make(string name, out AudioLowPassFilter filter)
        {
            var o = new GameObject(name);
            o.transform.SetParent(transform, false);
            var s = o.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 1;
            s.dopplerLevel = 0;
            s.minDistance = 1.4f;
            s.maxDistance = 18f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.priority = 45;
            filter = o.AddComponent<AudioLowPassFilter>();
            filter.cutoffFrequency = 14000;
            return s;
        }

        /// <summary>
        /// Both sources exist only after this runs, and Tick uses them without checking.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Voice = Make("Entity hunt breathing", out voiceFilter);
            Feet = Make("Entity hunt footfalls", out footFilter);
        }

        /// <summary>
        /// True when any non-trigger collider lies between the two points, leaving out layers 2, 27
        /// and 28.
        /// </summary>
        public static bool Occluded(Vector3 source, Vector3 listener)
        {
            return Physics.Linecast(source, listener, ~(1 << 2 | 1 << 27 | 1 << 28), QueryTriggerInteraction.Ignore);
        }

        public void Tick(float dt)
        {
            var g = HauntGame.Instance;
            if (g == null) return;
            bool hunt = g.Playing && g.Phase != Phase.Finished && g.Ghost != null
                && g.Ghost.HuntLeft > 0 && !g.Possession.Active;
            // A hunt can be running but silent here. wasHunt stays set in that case, so when sound
            // returns the timers carry on rather than restart.
            bool audible = hunt && (!g.Locked || g.Net.InMatch) && !g.Voice.Testing;
            Active = audible;
            if (!audible)
            {
                Voice.Stop();
                Feet.Stop();
                // The creak plays only on the tick when the hunt really ends while the match is
                // still going, not when sound is merely suppressed.
                if (wasHunt && !hunt && g.Playing && g.Phase != Phase.Finished)
                    HouseSoundscape.OneShot(HouseSoundscape.Clip("Timber2"), last + Vector3.up * 1.6f, .12f, 14, .9f);
                if (!hunt) { wasHunt = false; clock = distance = 0; }
                return;
            }
            bool warning = g.HuntWarning;
            // First audible tick of a hunt. If the hunt opens with a warning, the first vocal
            // waits 1 s so the knock at clock 0 plays alone.
            if (!wasHunt)
            {
                clock = 0; beat = step = 0;
                nextVocal = warning ? 1f : 0;
                nextStep = distance = 0; filterAt = 0;
                last = g.GhostPosition;
                wasWarning = warning;
            }
            wasHunt = true;
            // Clamping dt to 0.2 s stops one long frame from firing several deadlines at once.
            clock += Mathf.Clamp(dt, 0, .2f);
            Voice.transform.position = g.GhostPosition + Vector3.up * 1.45f;

            float movement = Vector3.Distance(last, g.GhostPosition);
            last = g.GhostPosition;
            // A jump of 1 m or more in one tick counts as a teleport and adds nothing toward a
            // footstep.
            if (movement < 1f) distance += movement;

            // Knocks play at clock 0, 1.1 and 2.2 s, with pitch rising 0.72, 0.755 and 0.79.
            if (warning && beat < 3 && clock >= beat * 1.1f)
            {
                HouseSoundscape.OneShot(HouseSoundscape.Clip("Knock"), Voice.transform.position,
                    .25f, 18, (.72f + beat * .035f));
                beat++; WarningCues++;
            }
            // Ending the warning cuts off the current vocal and starts the manifest clip. Its
            // pitch rises 0.025 for each step of the Appearance value, and the next vocal comes at
            // least 5.5 s later.
            if (wasWarning && !warning)
            {
                Voice.clip = HouseSoundscape.Clip("Manifest");
                Voice.pitch = .84f + (int)g.Appearance * .025f;
                Voice.Play();
                nextVocal = clock + 5.5f; PursuitCues++;
            }
            else if (clock >= nextVocal && !Voice.isPlaying)
            {
                // Otherwise a new vocal waits for its deadline and for the last clip to finish.
                // The gap is 7 s during the warning; in pursuit it is 5.8, 6.4 or 7.0 s depending
                // on step % 3.
                Voice.clip = HouseSoundscape.Clip(warning ? "Presence"
                    : step % 2 == 0 ? "Whisper" : "Presence");
                Voice.pitch = .88f + step % 3 * .035f;
                Voice.Play();
                nextVocal = clock + (warning ? 7f : 5.8f + step % 3 * .6f);
            }
            wasWarning = warning;

            // One footstep for every 1.1 m travelled, at most one per 0.28 s, and none during the
            // warning. step++ comes after its use, so step 0 plays clip 0 at pitch 0.78 + 1 ×
            // 0.045 = 0.825.
            if (!warning && distance >= 1.1f && clock >= nextStep)
            {
                distance = 0f; nextStep = clock + .28f;
                Feet.transform.position = g.GhostPosition + Vector3.up * .12f;
                Feet.clip = HouseSoundscape.Step(g.GhostPosition, step++);
                Feet.pitch = .78f + step % 3 * .045f;
                Feet.Play(); Footsteps++;
            }

            // The filter pass casts from each source to an ear 1.5 m above the player. The feet
            // ray starts a further 0.2 m above its source.
            if (clock >= filterAt)
            {
                filterAt = clock + .1f;
                Vector3 ear = g.PlayerPosition + Vector3.up * 1.5f;
                bool muffledVoice = Occluded(Voice.transform.position, ear);
                bool muffledFeet = Occluded(Feet.transform.position + Vector3.up * .2f, ear);
                voiceFilter.cutoffFrequency = muffledVoice ? 1100 : 10500;
                footFilter.cutoffFrequency = muffledFeet ? 1500 : 11000;
                // range is 1 when the ghost is on the player and 0 at 12 m or more. At 6 m it is
                // 0.5, which gives a pursuit voice volume of 0.365 before the 0.32 muffling factor
                // is applied.
                float range = Mathf.Clamp01(1f - Vector3.Distance(g.PlayerPosition, g.GhostPosition) / 12f);
                Voice.volume = (warning ? .16f : Mathf.Lerp(.27f, .46f, range)) * (muffledVoice ? .32f : 1);
                Feet.volume = (warning ? 0f : .4f) * (muffledFeet ? .42f : 1);
            }
        }

        /// <summary>
        /// Unscaled time keeps the hunt timers running even when Time.timeScale is zero.
        /// </summary>
        void Update() { Tick(Time.unscaledDeltaTime); }
        void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
