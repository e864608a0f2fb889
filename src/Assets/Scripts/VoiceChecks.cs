/*
 * Self-checks, a voice effect, a jitter buffer and world-text signs for the game's voice and label
 * features. VoiceChecks builds a 40 ms test tone, round-trips it through VoiceCodec, and reports
 * each expectation through a caller-supplied need(condition, message) callback. Decoded voice is
 * queued in VoiceBuffer, which releases samples only after enough have been buffered and passes
 * them through BodyVoiceDsp and, in radio mode, SpectralVoiceDsp. WorldSign gives a TextMesh its
 * own material bound to the font atlas and keeps it in step as that atlas changes.
 */
using System;
using UnityEngine;

namespace Hauntfall
{
    public static class VoiceChecks
    {
        /// <summary>
        /// Builds one 640-sample frame of a 220 Hz sine at amplitude 0.2, assuming 16 kHz sampling
        /// (40 ms), and returns the encoded frame as Base64 so the checks use the same bytes a
        /// message would carry.
        /// </summary>
        public static string Tone()
        {
            float[] source = new float[640];
            for (int index = 0; index < source.Length; index++)
                source[index] = Mathf.Sin(index * 2f * Mathf.PI * 220f / 16000f) * .2f;
            return Convert.ToBase64String(VoiceCodec.Encode(source));
        }
        /// <summary>
        /// Drives a VoiceChat through a fixed sequence of preview, gain, effect, close and
        /// focus-loss steps; each check depends on the state left by the steps before it.
        /// </summary>
        public static void LocalPreview(VoiceChat voice, Action<bool, string> need)
        {
            float oldGain = voice.InputGain, oldVolume = voice.Volume;
            // Volume is forced to zero so the preview frames stay silent while the checks run; the
            // saved values are put back at the end.
            voice.Volume = 0f;
            voice.Visible = true;
            voice.ToggleTest();
            float[] tone;
            // Two frames give 1280 samples, enough for the preview to report queued playback.
            VoiceCodec.Decode(Convert.FromBase64String(Tone()), out tone);
            voice.PreviewFrame(tone);
            voice.PreviewFrame(tone);
            need(voice.Testing && voice.PreviewSamples > 0, "Local mic preview works before joining any game");
            // With gain 2, each 0.75 sample becomes 1.5, so the peak must exceed 1 while the
            // stored sample is limited to exactly 1.
            voice.InputGain = 2f;
            float[] hot = new float[640];
            for (int index = 0; index < hot.Length; index++) hot[index] = .75f;
            voice.ApplyInputGain(hot);
            need(voice.Peak > 1 && hot[0] == 1 && voice.LevelLabel.StartsWith("CLIPPING"), "Mic gain provides clipping feedback and limits samples");
            // The check expects this toggle to leave TestGhost false, and TestGhost is set back to
            // true at the end.
            voice.ToggleTestEffect();
            need(!voice.TestGhost && voice.PreviewSamples == 0, "Switching preview effect clears prior playback");
            voice.PreviewFrame(tone);
            voice.PreviewFrame(tone);
            need(voice.PreviewSamples > 0, "Normal voice preview uses local playback");
            voice.Toggle();
            need(!voice.Testing && voice.PreviewSamples == 0 && !voice.Visible, "Closing voice settings stops test and clears audio");
            voice.Visible = true;
            voice.ToggleTest();
            // Invokes the Unity focus handler directly to simulate the window losing focus.
            voice.SendMessage("OnApplicationFocus", false);
            need(!voice.Testing && voice.PreviewSamples == 0, "Losing focus stops microphone test");
            voice.Visible = false;
            voice.TestGhost = true;
            voice.InputGain = oldGain;
            voice.Volume = oldVolume;
        }
        /// <summary>
        /// Checks codec size, fidelity and rejection, proximity rules, buffer latency and the radio
        /// effect, reusing one decoded tone throughout.
        /// </summary>
        public static void Rules(Action<bool, string> need)
        {
            byte[] data = Convert.FromBase64String(Tone());
            need(data.Length == 324, "Voice frames have fixed small wire size");
            float[] decoded;
            need(VoiceCodec.Decode(data, out decoded) && decoded.Length == 640, "Independent ADPCM frame decodes");
            double noise = 0, signal = 0;
            for (int index = 0; index < decoded.Length; index++)
            {
                float source = Mathf.Sin(index * 2f * Mathf.PI * 220f / 16000f) * .2f;
                noise += (decoded[index] - source) * (decoded[index] - source);
                signal += source * source;
            }
            // A ratio above 20 dB means the error energy is under 1% of the tone's energy.
            need(10 * Math.Log10(signal / noise) > 20, "Voice codec preserves speech-band signal quality");
            float[] unused;
            need(!VoiceCodec.Decode(new byte[100], out unused), "Truncated voice frame rejected");
            // Overwrites header byte 2 so the frame is still full length but, as the check
            // expects, carries a state Decode must reject.
            data[2] = 100;
            need(!VoiceCodec.Decode(data, out unused), "Invalid ADPCM state rejected");
            float[] silence;
            VoiceCodec.Decode(VoiceCodec.Encode(new float[640]), out silence);
            need(VoiceCodec.Rms(silence) < .008f, "Silence cannot trigger hunt tracking");
            // These checks expect silence at 13 units, and also at (7, 4, 0), about 8.1 units away
            // but offset vertically by 4.
            need(VoiceRules.Gain(Vector3.zero, new Vector3(13, 0, 0), false) == 0, "Proximity range excludes distant listeners");
            need(VoiceRules.Gain(Vector3.zero, Vector3.right, true) < VoiceRules.Gain(Vector3.zero, Vector3.right, false), "Walls attenuate voice");
            need(VoiceRules.Gain(Vector3.zero, new Vector3(7, 4, 0), false) == 0, "Different-floor voice has shorter range");
            VoiceBuffer buffer = new VoiceBuffer();
            // Two 640-sample pushes reach the 1280-sample priming threshold, so the following Read
            // returns speech.
            buffer.Push(decoded); buffer.Push(decoded);
            float[] output = new float[640];
            buffer.Read(output);
            need(VoiceCodec.Rms(output) > .05f, "Jitter buffer plays queued speech");
            // 100 further frames would be 64,000 samples; the overflow reset in Push keeps Queued
            // at or below 5333.
            for (int index = 0; index < 100; index++) buffer.Push(decoded);
            need(buffer.Queued <= 5333, "Playback queue cannot accumulate seconds of latency");
            buffer.Clear();
            buffer.Read(output);
            need(VoiceCodec.Rms(output) == 0, "Clearing voice removes queued speech");
            SpectralVoiceDsp dsp = new SpectralVoiceDsp();
            float distortion = 0;
            foreach (float source in decoded)
            {
                float shaped = dsp.Process(source);
                distortion += Mathf.Abs(source - shaped);
                need(!float.IsNaN(shaped) && Mathf.Abs(shaped) <= .9f, "Spectral distortion remains bounded");
            }
            need(distortion > 5, "Ghost radio effect changes voice timbre");
        }
    }
    /// <summary>
    /// Radio-style effect applied one sample at a time at 16 kHz, keeping filter, oscillator and
    /// echo state between calls, so each stream needs its own instance.
    /// </summary>
    public sealed class SpectralVoiceDsp
    {
        private readonly float[] echo = new float[2048];
        private int position;
        private float previous, high, low, phase;
        public float Process(float sample)
        {
            // A one-pole high-pass removes low rumble; the next line then smooths the result with
            // a one-pole low-pass.
            high = .92f * (high + sample - previous); previous = sample;
            low += .55f * (high - low);
            // A 73 Hz oscillator scales the signal between 0.24 and 1.0, which gives the wavering
            // metallic tone.
            phase += 2f * Mathf.PI * 73f / 16000f;
            if (phase > 2 * Math.PI) phase -= 2 * Mathf.PI;
            float metallic = low * (.62f + .38f * (float)Math.Sin(phase));
            // Reads the value written 1280 samples (80 ms) earlier; since shaped output is stored
            // back, the echo repeats and fades by 0.24 each pass.
            float delayed = echo[(position + echo.Length - 1280) % echo.Length];
            float shaped = metallic + .24f * delayed;
            echo[position] = shaped;
            position = (position + 1) % echo.Length;
            // Output gain is 1.7, then a hard limit to ±0.9, which is why the bounded check in
            // Rules holds for any input.
            return Math.Max(-.9f, Math.Min(.9f, shaped * 1.7f));
        }
    }
    public sealed class VoiceBuffer
    {
        /// <summary>
        /// 8000 samples (0.5 s); Push never lets more than 5333 be queued, so unread samples are
        /// never overwritten.
        /// </summary>
        private readonly float[] ring = new float[16000 / 2];
        private readonly object gate = new object();
        private int read, write, count; private bool primed;
        private SpectralVoiceDsp dsp = new SpectralVoiceDsp();
        private readonly BodyVoiceDsp bodyDsp = new BodyVoiceDsp();
        private int body = -1;
        public bool Radio;
        /// <summary>
        /// Changing body profile or radio mode drops queued audio and restarts the effect so old
        /// state does not bleed into the new voice.
        /// </summary>
        public void Configure(int bodyProfile, bool radio)
        { lock (gate) { if (body != bodyProfile || Radio != radio) { read = write = count = 0; primed = false; body = bodyProfile; Radio = radio; bodyDsp.SetProfile(bodyProfile); dsp = new SpectralVoiceDsp(); } } }
        public int Queued { get { lock (gate) return count; } }
        public void Push(float[] samples)
        {
            lock (gate)
            {
                // Rather than trimming, all queued audio is discarded when a push would exceed
                // 5333 samples. Example: from 5120 queued, another 640 gives 5760, so the queue
                // restarts at 640.
                if (count + samples.Length > 5333) { read = write; count = 0; primed = false; }
                foreach (float sample in samples) { ring[write] = sample; write = (write + 1) % ring.Length; count++; }
                // Playback waits until 1280 samples (two frames) are queued to absorb network
                // jitter.
                if (count >= 1280) primed = true;
            }
        }
        public void Read(float[] output)
        {
            lock (gate)
            {
                for (int index = 0; index < output.Length; index++)
                {
                    float value = 0;
                    if (primed && count > 0) { value = ring[read]; read = (read + 1) % ring.Length; count--; }
                    // Once the queue runs dry, playback waits to re-prime instead of passing
                    // through single late frames.
                    if (count == 0) primed = false;
                    // The effects also process the silence written when the queue is empty, so
                    // their tails keep decaying.
                    value = bodyDsp.Process(value);
                    output[index] = Radio ? dsp.Process(value) : value;
                }
            }
        }
        public void Clear()
        { lock (gate) { read = write = count = 0; primed = false; dsp = new SpectralVoiceDsp(); } }
    }
    public sealed class WorldSign : MonoBehaviour
    {
        private Font font;
        private Material surface;
        /// <summary>
        /// Attaches a WorldSign that owns a new material drawing the built-in font's atlas with the
        /// WorldText or WorldTextLit shader; only lit signs receive shadows.
        /// </summary>
        public static void Bind(TextMesh text, bool lit = false)
        {
            WorldSign sign = text.gameObject.AddComponent<WorldSign>();
            sign.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.font = sign.font;
            // Requests the glyphs up front so they are in the font atlas before the first render.
            sign.font.RequestCharactersInTexture(text.text, text.fontSize, text.fontStyle);
            sign.surface = new Material(Resources.Load<Shader>(lit ? "WorldTextLit" : "WorldText"));
            sign.surface.mainTexture = sign.font.material.mainTexture;
            Renderer renderer = text.GetComponent<Renderer>();
            renderer.sharedMaterial = sign.surface;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = lit;
        }
        /// <summary>
        /// The dynamic font can rebuild its atlas into a new texture, so the material is repointed
        /// whenever the two differ.
        /// </summary>
        private void LateUpdate()
        {
            if (surface != null && font != null && surface.mainTexture != font.material.mainTexture)
                surface.mainTexture = font.material.mainTexture;
        }
        /// <summary>
        /// The material was created per sign in Bind, so it is destroyed with the sign.
        /// </summary>
        private void OnDestroy() { if (surface != null) Destroy(surface); }
    }
    public enum GhostKind { Wraith, Revenant, Poltergeist, Banshee }
    public enum InteractionKind { Disturbance, Manifestation, Device, Echo, Kill }
    public enum Evidence { EMF, Freezing, SpiritVoice, Writing }
    public enum ScareKind { DoorwayWatcher, Crossing, BehindYou, AnsweringKnocks, Blackout, Levitation }
    public enum Phase { Preparation, Investigation, Hunt, Finished }
    public enum Tool { EMFMeter, Thermometer, SpiritBox, Journal, RitualKit, HolyWater }
    public enum HouseUse { Switch, Candle, Fuse, Panel }
    public enum SurfacePattern { Wood, Plaster, Wallpaper, Cloth, Tile }
    /// <summary>
    /// Poll returns whether it produced an Event in item; voice data has its own send call, apart
    /// from Send.
    /// </summary>
    public interface IGameTransport : IDisposable
    {
        bool Poll(out NetTransport.Event item);
        void Send(int id, string json);
        void SendVoice(int id, string json);
        void Drop(int id);
    }
}
