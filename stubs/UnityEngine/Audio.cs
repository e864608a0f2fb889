// Stand-in for the Unity engine's audio (AudioClip, AudioSource, AudioListener, the audio filters and zones, Microphone).
// Nothing is heard: clips hold real samples, a playing source advances through its clip on the real clock
// (Time.realtimeSinceStartup, scaled by pitch), a streamed clip's PCMReaderCallback is pulled at the clip's rate while it plays,
// and the one microphone, "Stand-in microphone", records the 16-bit PCM WAV named by HAUNTFALL_STANDIN_MICROPHONE.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum AudioDataLoadState { Loaded }
    // Numbered as Unity's; 0 is Unity's Logarithmic, the default of a new AudioSource, which the game never names.
    public enum AudioRolloffMode { Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff }
    public enum AudioReverbPreset { User }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        internal const int MaxChunkFrames = 4096;
        float[] pcm; int sampleCount, channelCount, rate; bool streamed; PCMReaderCallback reader;
        internal Action BeforeRead; // the microphone brings its clip up to the real clock before the clip is read
        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            if (lengthSamples <= 0) { Debug.LogError("Length of created clip must be larger than 0"); return null; }
            if (channels <= 0) { Debug.LogError("Number of channels in created clip must be greater than 0"); return null; }
            if (frequency <= 0) { Debug.LogError("Frequency in created clip must be greater than 0"); return null; }
            var clip = new AudioClip { sampleCount = lengthSamples, channelCount = channels, rate = frequency, streamed = stream, reader = pcmreadercallback,
                pcm = new float[(long)lengthSamples * channels] };
            clip.name = name;
            // A clip that is not streamed reads its whole content from the callback when it is created.
            if (!stream && pcmreadercallback != null)
                for (int at = 0; at < lengthSamples; at += MaxChunkFrames)
                {
                    float[] chunk = new float[Math.Min(MaxChunkFrames, lengthSamples - at) * channels];
                    pcmreadercallback(chunk);
                    Array.Copy(chunk, 0, clip.pcm, (long)at * channels, chunk.Length);
                }
            return clip;
        }
        public float length => (float)((double)sampleCount / rate);
        public int samples => sampleCount;
        public int channels => channelCount;
        public int frequency => rate;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        internal bool Streamed => streamed && reader != null;
        internal PCMReaderCallback Reader => reader;

        // Reads data.Length interleaved values from frame offsetSamples on, wrapping to the clip's start past its end.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= sampleCount) { Debug.LogError("AudioClip.GetData: offset " + offsetSamples + " is outside the clip's " + sampleCount + " samples"); return false; }
            BeforeRead?.Invoke();
            Copy(pcm, (long)offsetSamples * channelCount, data, 0, data.Length, false);
            return true;
        }
        // Unity's SetData (not called by the game): writes from frame offsetSamples on, wrapping as GetData does.
        internal bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= sampleCount) { Debug.LogError("AudioClip.SetData: offset " + offsetSamples + " is outside the clip's " + sampleCount + " samples"); return false; }
            WriteFrames(data, data.Length, (long)offsetSamples);
            return true;
        }
        // Writes count interleaved values starting at frame (frame mod samples), wrapping.
        internal void WriteFrames(float[] data, int count, long frame)
        { Copy(pcm, frame % sampleCount * channelCount, data, 0, count, true); }
        static void Copy(float[] ring, long ringAt, float[] flat, int flatAt, int count, bool intoRing)
        {
            ringAt %= ring.Length;
            while (count > 0)
            {
                int n = (int)Math.Min(count, ring.Length - ringAt);
                if (intoRing) Array.Copy(flat, flatAt, ring, ringAt, n); else Array.Copy(ring, ringAt, flat, flatAt, n);
                flatAt += n; count -= n; ringAt = 0;
            }
        }
    }

    public sealed class AudioSource : Behaviour
    {
        // Every live source, so the per-frame hook can pull streamed clips; destroyed ones drop out.
        static readonly List<AudioSource> sources = new List<AudioSource>();
        static AudioSource() { EngineLoop.Tick += OnTick; }
        static double Now => Time.realtimeSinceStartup;

        struct OneShot { public AudioClip Clip; public float Scale; public double EndClock; }
        AudioClip clipValue; float volumeValue = 1, pitchValue = 1, panValue, blendValue, dopplerValue = 1, minDistanceValue = 1, maxDistanceValue = 500;
        int priorityValue = 128; bool loopValue, playOnAwakeValue = true; AudioRolloffMode rolloff; AnimationCurve rolloffCurve;
        // The source clock counts clip seconds played (real seconds times |pitch|) and stands still while paused.
        double clockBase, clockAnchor; bool paused;
        // The main voice (Play): position mainPos0 at clock mainClock0, moving in direction mainDir; idlePos is where the next Play starts.
        bool mainOn; double mainPos0, mainClock0, idlePos; int mainDir = 1;
        // A streamed clip: frames pulled from its callback since Play, counted from streamClock0 at frame streamFrame0.
        double streamClock0; long streamFrame0, pulled; float[] chunk; bool pulling;
        List<OneShot> oneShots = new List<OneShot>();

        public AudioClip clip { get => clipValue; set { if (!ReferenceEquals(clipValue, value) && mainOn) { mainOn = false; pulled = 0; } clipValue = value; idlePos = 0; } }
        public float volume { get => volumeValue; set => volumeValue = Math.Clamp(value, 0f, 1f); }
        public float pitch
        {
            get => pitchValue;
            set
            {
                double now = Now; Refresh(now); double pos = mainOn ? Position(now) : 0; Rebase(now);
                pitchValue = Math.Clamp(value, -3f, 3f);
                if (mainOn) { mainPos0 = pos; mainClock0 = clockBase; mainDir = pitchValue < 0 ? -1 : pitchValue > 0 ? 1 : mainDir; }
            }
        }
        public bool loop
        {
            get => loopValue;
            set { double now = Now; Refresh(now); if (mainOn) { mainPos0 = Position(now); mainClock0 = Clock(now); } loopValue = value; }
        }
        public float panStereo { get => panValue; set => panValue = Math.Clamp(value, -1f, 1f); }
        public float spatialBlend { get => blendValue; set => blendValue = Math.Clamp(value, 0f, 1f); }
        public float dopplerLevel { get => dopplerValue; set => dopplerValue = Math.Clamp(value, 0f, 5f); }
        public float minDistance { get => minDistanceValue; set => minDistanceValue = Math.Max(0f, value); }
        public float maxDistance { get => maxDistanceValue; set => maxDistanceValue = Math.Max(0f, value); }
        public int priority { get => priorityValue; set => priorityValue = Math.Clamp(value, 0, 256); }
        public bool playOnAwake { get => playOnAwakeValue; set => playOnAwakeValue = value; }
        public AudioRolloffMode rolloffMode { get => rolloff; set => rolloff = value; }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { if (type == AudioSourceCurveType.CustomRolloff) rolloffCurve = curve; }
        internal AnimationCurve GetCustomCurve(AudioSourceCurveType type) => type == AudioSourceCurveType.CustomRolloff ? rolloffCurve : null;

        // Playing: the main voice or a one-shot is sounding and the source is not paused.
        public bool isPlaying { get { Refresh(Now); return !paused && (mainOn || oneShots.Count > 0); } }
        // Unity's AudioSource.time (the game does not call it): the main voice's position in its clip, in seconds.
        internal float time
        {
            get { double now = Now; Refresh(now); return (float)(mainOn ? Position(now) : idlePos); }
            set
            {
                double now = Now; Refresh(now); double len = clipValue == null ? 0 : clipValue.length, pos = Math.Clamp((double)value, 0, len);
                if (mainOn) { mainPos0 = pos; mainClock0 = Clock(now); } else idlePos = pos;
            }
        }

        public void Play()
        {
            if (!Playable()) return;
            double now = Now; Refresh(now);
            if (clipValue == null) { mainOn = false; return; }
            Rebase(now); paused = false; // Play starts over, and also resumes what Pause held
            mainOn = true; mainDir = pitchValue < 0 ? -1 : 1;
            mainPos0 = idlePos > 0 ? idlePos : mainDir < 0 ? clipValue.length : 0; idlePos = 0; mainClock0 = clockBase;
            streamClock0 = clockBase; streamFrame0 = (long)(mainPos0 * clipValue.frequency); pulled = 0;
        }
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogError("PlayOneShot was called with a null AudioClip."); return; }
            if (!Playable()) return;
            double now = Now; Refresh(now);
            oneShots.Add(new OneShot { Clip = clip, Scale = volumeScale, EndClock = Clock(now) + clip.length });
        }
        public void Stop() { mainOn = false; oneShots.Clear(); paused = false; idlePos = 0; pulled = 0; }
        public void Pause() { double now = Now; Refresh(now); if (paused || (!mainOn && oneShots.Count == 0)) return; Rebase(now); paused = true; }
        public void UnPause() { if (!paused) return; double now = Now; Rebase(now); paused = false; }

        bool Playable()
        {
            if (this == null) return false;
            if (enabled && gameObject.activeInHierarchy) return true;
            Debug.LogWarning("Can not play a disabled audio source"); return false;
        }
        double Clock(double now) => paused ? clockBase : clockBase + (now - clockAnchor) * Math.Abs(pitchValue);
        void Rebase(double now) { clockBase = Clock(now); clockAnchor = now; }
        double Position(double now)
        {
            double len = clipValue.length, raw = mainPos0 + mainDir * (Clock(now) - mainClock0);
            if (loopValue && len > 0) { raw %= len; if (raw < 0) raw += len; }
            return Math.Clamp(raw, 0, len);
        }
        // Brings the source up to the real clock: pulls a streamed clip, ends a finished voice and one-shots,
        // and stops everything on a disabled or inactive source (as Unity does when it is disabled).
        void Refresh(double now)
        {
            if (!mainOn && oneShots.Count == 0) return;
            if (this == null || !enabled || !gameObject.activeInHierarchy) { Stop(); return; }
            if (mainOn && clipValue == null) { mainOn = false; pulled = 0; }
            if (mainOn)
            {
                Pull(now);
                double raw = mainPos0 + mainDir * (Clock(now) - mainClock0);
                if (!loopValue && (mainDir > 0 ? raw >= clipValue.length : raw <= 0)) { mainOn = false; idlePos = 0; pulled = 0; }
            }
            double clock = Clock(now);
            oneShots.RemoveAll(s => s.Clip == null || clock >= s.EndClock);
            if (!mainOn && oneShots.Count == 0) paused = false;
        }
        // A streamed clip is pulled at frequency frames per clip second, in chunks of about 20 ms, a chunk ahead of the
        // playhead as an output buffer is; what is pulled is written into the clip at the frames it plays.
        void Pull(double now)
        {
            AudioClip c = clipValue;
            if (pulling || !c.Streamed) return;
            long owed = (long)Math.Floor((Clock(now) - streamClock0) * c.frequency), limit = loopValue ? long.MaxValue : c.samples - streamFrame0;
            int chunkFrames = Math.Clamp(c.frequency / 50, 64, AudioClip.MaxChunkFrames);
            pulling = true;
            try
            {
                while (pulled < owed && pulled < limit)
                {
                    int frames = (int)Math.Min(chunkFrames, limit - pulled);
                    if (chunk == null || chunk.Length != frames * c.channels) chunk = new float[frames * c.channels];
                    else Array.Clear(chunk);
                    try { c.Reader(chunk); }
                    catch (Exception e) { Debug.LogError(e.ToString()); pulled = owed; break; }
                    c.WriteFrames(chunk, chunk.Length, streamFrame0 + pulled);
                    pulled += frames;
                }
            }
            finally { pulling = false; }
        }
        static void OnTick(float deltaTime)
        {
            double now = Now;
            foreach (AudioSource source in sources.ToArray())
            {
                if (source == null) continue;
                try { source.Refresh(now); } catch (Exception e) { Debug.LogError(e.ToString()); }
            }
            sources.RemoveAll(s => s == null);
        }
        internal override void EngineAwake()
        {
            // A fresh playback state (an Instantiate copy does not inherit its original's playing voices).
            mainOn = paused = pulling = false; oneShots = new List<OneShot>(); clockBase = 0; clockAnchor = Now; idlePos = 0; pulled = 0; chunk = null;
            if (!sources.Contains(this)) sources.Add(this);
            if (playOnAwakeValue && clipValue != null && enabled && gameObject.activeInHierarchy) Play();
        }
        internal override void EngineDestroy() { Stop(); sources.Remove(this); }
    }

    public sealed class AudioListener : Behaviour
    {
        static float masterVolume = 1;
        public static float volume { get => masterVolume; set => masterVolume = value; }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        float cutoff = 5000;
        public float cutoffFrequency { get => cutoff; set => cutoff = value; }
    }

    public sealed class AudioReverbZone : Behaviour
    {
        float min = 10, max = 15, decay = 1.49f, densityValue = 100, diffusionValue = 100;
        int roomValue = -1000, reflectionsValue = -2602, reverbValue = 200; AudioReverbPreset preset = AudioReverbPreset.User;
        public float minDistance { get => min; set => min = value; }
        public float maxDistance { get => max; set => max = value; }
        public AudioReverbPreset reverbPreset { get => preset; set => preset = value; }
        public int room { get => roomValue; set => roomValue = value; }
        public int reflections { get => reflectionsValue; set => reflectionsValue = value; }
        public int reverb { get => reverbValue; set => reverbValue = value; }
        public float decayTime { get => decay; set => decay = value; }
        public float density { get => densityValue; set => densityValue = value; }
        public float diffusion { get => diffusionValue; set => diffusionValue = value; }
    }

    // One input device. Start opens a mono clip of lengthSec*frequency samples that the device fills in real time: frame k
    // (k/frequency seconds after Start) is frame k of the WAV named by HAUNTFALL_STANDIN_MICROPHONE, mixed down to mono and
    // resampled to the requested frequency. The speech file loops, so a long test keeps hearing speech; unset means silence.
    // A looping recording wraps around its clip; one that does not loop stops when the clip is full.
    public sealed class Microphone
    {
        internal const string DeviceName = "Stand-in microphone";
        static AudioClip recording; static bool recordingLoops, recordingOn; static float[] speech; static double startedAt; static long written;
        static Microphone() { EngineLoop.Tick += dt => CatchUp(); }

        public static string[] devices => new[] { DeviceName };
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (!IsDevice(deviceName)) { Debug.LogError("Starting Microphone failed: no input device named " + deviceName); return null; }
            if (lengthSec <= 0 || lengthSec > 3600) { Debug.LogError("Length of the recording must be between 1 and 3600 seconds (was " + lengthSec + ")"); return null; }
            if (frequency <= 0) { Debug.LogError("Microphone frequency must be greater than 0 (was " + frequency + ")"); return null; }
            float[] input = null;
            string path = Environment.GetEnvironmentVariable("HAUNTFALL_STANDIN_MICROPHONE");
            if (!string.IsNullOrEmpty(path))
            {
                try { int rate; float[] mono = ReadWav(path, out rate); if (mono.Length > 0) input = Resample(mono, rate, frequency); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException)
                { Debug.LogError("Starting Microphone failed: " + e.Message); return null; }
            }
            End(deviceName);
            AudioClip clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false, null);
            clip.BeforeRead = CatchUp;
            recording = clip; recordingLoops = loop; recordingOn = true; speech = input; startedAt = Time.realtimeSinceStartup; written = 0;
            return clip;
        }
        // The write head: the frame of the clip the device records next.
        public static int GetPosition(string deviceName)
        {
            if (!IsDevice(deviceName)) return 0;
            CatchUp();
            return recordingOn ? (int)(written % recording.samples) : 0;
        }
        public static void End(string deviceName)
        {
            if (!IsDevice(deviceName) || !recordingOn) return;
            CatchUp(); recordingOn = false; recording = null; speech = null;
        }
        internal static bool IsRecording(string deviceName) { if (!IsDevice(deviceName)) return false; CatchUp(); return recordingOn; }
        static bool IsDevice(string deviceName) => string.IsNullOrEmpty(deviceName) || deviceName == DeviceName;

        // Writes every frame recorded between the last catch-up and now (only the last clip's worth matters once it wrapped).
        static void CatchUp()
        {
            if (!recordingOn) return;
            if (recording == null) { recordingOn = false; speech = null; return; } // the clip was destroyed under the device
            int length = recording.samples;
            long target = (long)Math.Floor((Time.realtimeSinceStartup - startedAt) * recording.frequency);
            if (!recordingLoops && target > length) target = length;
            if (target <= written) return;
            long from = Math.Max(written, target - length);
            float[] block = new float[(int)Math.Min(target - from, length)];
            if (speech != null) for (int i = 0; i < block.Length; i++) block[i] = speech[(from + i) % speech.Length];
            recording.WriteFrames(block, block.Length, from);
            written = target;
            if (!recordingLoops && written >= length) recordingOn = false;
        }

        // A 16-bit PCM WAV (plain or WAVE_FORMAT_EXTENSIBLE), mixed down to mono floats in [-1, 1).
        static float[] ReadWav(string path, out int rate)
        {
            byte[] b = File.ReadAllBytes(path);
            if (b.Length < 12 || Tag(b, 0) != "RIFF" || Tag(b, 8) != "WAVE") throw new InvalidDataException(path + " is not a RIFF WAVE file");
            int format = 0, channels = 0, bits = 0, dataAt = -1, dataLength = 0; rate = 0;
            for (int at = 12; at + 8 <= b.Length;)
            {
                string id = Tag(b, at); long size = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at + 4)); int body = at + 8;
                size = Math.Min(size, b.Length - body);
                if (id == "fmt " && size >= 16)
                {
                    format = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body)); channels = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 2));
                    rate = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(body + 4)); bits = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 14));
                    if (format == 0xFFFE && size >= 26) format = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 24));
                }
                else if (id == "data" && dataAt < 0) { dataAt = body; dataLength = (int)size; }
                at = (int)Math.Min(b.Length, body + size + (size & 1));
            }
            if (format != 1 || bits != 16) throw new InvalidDataException(path + " is not 16-bit PCM (format " + format + ", " + bits + " bits)");
            if (channels <= 0 || rate <= 0 || dataAt < 0) throw new InvalidDataException(path + " has no usable fmt/data chunks");
            int frames = dataLength / (2 * channels);
            float[] mono = new float[frames];
            for (int f = 0; f < frames; f++)
            {
                int sum = 0;
                for (int c = 0; c < channels; c++) sum += BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(dataAt + (f * channels + c) * 2));
                mono[f] = sum / (32768f * channels);
            }
            return mono;
        }
        static string Tag(byte[] b, int at) => System.Text.Encoding.ASCII.GetString(b, at, 4);

        // To the target rate: averaging the source frames under each target frame when going down, linear interpolation
        // (wrapping to the start, since the speech loops) when going up.
        static float[] Resample(float[] source, int from, int to)
        {
            if (from == to) return source;
            double ratio = (double)from / to;
            float[] result = new float[Math.Max(1, (int)Math.Round(source.Length / ratio))];
            for (int j = 0; j < result.Length; j++)
            {
                double x = j * ratio;
                if (ratio > 1)
                {
                    int a = Math.Min((int)x, source.Length - 1), e = Math.Clamp((int)((j + 1) * ratio), a + 1, source.Length);
                    double sum = 0; for (int i = a; i < e; i++) sum += source[i];
                    result[j] = (float)(sum / (e - a));
                }
                else
                {
                    int i = Math.Min((int)x, source.Length - 1); double t = x - i;
                    result[j] = (float)(source[i] * (1 - t) + source[(i + 1) % source.Length] * t);
                }
            }
            return result;
        }
    }
}
