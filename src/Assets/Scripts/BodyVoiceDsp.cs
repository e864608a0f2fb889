/*
 * Shifts a voice's pitch sample by sample by reading a ring buffer at two delays half a window
 * apart. A raised-cosine crossfade mutes each grain as its delay wraps. SetProfile picks one of
 * five semitone offsets and tone mixes and resets all state. Until it is called, Process passes
 * samples through unchanged.
 */
using System;
using UnityEngine;

namespace Hauntfall
{
    // Pitch-shifting delay line that reshapes a voice stream per sample
    // without allocating. Two overlapping grains reduce zipper noise.
    public sealed class BodyVoiceDsp
    {
        public static readonly string[] Names =
            { "Warm", "Clear", "Hushed", "Resonant", "Spectral voice" };

        static readonly float[] Semitones = { -2.2f, 2.1f, 0.9f, -1.3f, -4.2f };
        const int Window = 768;
        const int Buffer = 2048;
        readonly float[] history = new float[Buffer];
        int write;
        float phase;
        float low, previous, high;
        /// <summary>
        /// -1 is the pass-through state before any profile is chosen.
        /// </summary>
        int profile = -1;

        public int Profile { get { return profile; } }

        public void SetProfile(int body)
        {
            body = Math.Max(0, Math.Min(4, body));
            // Reselecting the same profile keeps the buffer. A change clears the buffer and
            // filters, so output restarts from silence.
            if (body == profile) return;
            profile = body;
            Array.Clear(history, 0, history.Length);
            write = 0;
            phase = low = previous = high = 0f;
        }

        float Delayed(float delay)
        {
            // Reads behind the write head with linear interpolation. For example, write 10 and
            // delay 24.5 give source 2033.5, which averages history[2033] and history[2034].
            float source = write - delay;
            while (source < 0f) source += Buffer;
            int index = (int)source;
            float fraction = source - index;
            return history[index % Buffer] * (1f - fraction) +
                   history[(index + 1) % Buffer] * fraction;
        }

        public float Process(float sample)
        {
            if (profile < 0) return sample;
            history[write] = sample;
            float ratio = (float)Math.Pow(2d, Semitones[profile] / 12f);
            // Phase moves by (1 - ratio)/768 per sample. At -2.2 semitones the ratio is about
            // 0.881, so the delay grows about 0.119 samples each sample and the pitch drops.
            phase += (1f - ratio) / Window;
            phase -= (float)Math.Floor(phase);
            float second = phase + 0.5f;
            if (second >= 1f) second -= 1f;
            float fade = 0.5f - 0.5f * (float)Math.Cos(phase * 2f * Math.PI);
            float transposed = Delayed(24f + phase * Window) * fade +
                               Delayed(24f + second * Window) * (1f - fade);
            write = (write + 1) % Buffer;
            // A one-pole high-pass, then a low-pass of that result. Each profile mixes the two,
            // and the output is clamped to ±0.92.
            high = 0.985f * (high + transposed - previous);
            previous = transposed;
            low += 0.22f * (high - low);
            float shaped;
            if (profile == 0) shaped = high * 0.86f + low * 0.25f;
            else if (profile == 1) shaped = high * 1.06f - low * 0.08f;
            else if (profile == 2) shaped = high * 0.92f + low * 0.09f;
            else if (profile == 3) shaped = high * 0.85f + low * 0.30f;
            else shaped = high * 0.90f + low * 0.25f;
            return Math.Max(-0.92f, Math.Min(0.92f, shaped));
        }
    }
}
