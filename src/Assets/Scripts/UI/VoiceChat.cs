/*
 * Push-to-talk voice: while V is held, or during the local mic test, Update reads the microphone
 * in 40 ms chunks. Each chunk is downmixed to 640 mono samples and gain is applied. In test mode
 * the chunk goes to a local preview; otherwise it is encoded and submitted to MultiplayerSession
 * if it is loud enough. Receive decodes incoming frames into a per-speaker Stream, whose looping
 * streaming AudioClip pulls samples from a VoiceBuffer. Update also sets each speaker's volume and
 * clears buffers that stop receiving. Volume and gain persist through PlayerPrefs, and Clear
 * destroys every stream.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Hauntfall
{
    /// <summary>
    /// Update runs after components with the default order of zero.
    /// </summary>
    [DefaultExecutionOrder(110)]
    public sealed class VoiceChat : MonoBehaviour
    {
        /// <summary>
        /// Per-speaker playback chain: the AudioSource plays Clip, the clip reads from Buffer, and
        /// Filter shapes the tone. Last holds the real time of the last accepted frame, and a
        /// Sequence of -1 lets the first frame through.
        /// </summary>
        sealed class Stream
        {
            public GameObject Root;
            public AudioSource Audio;
            public AudioLowPassFilter Filter;
            public AudioClip Clip;
            public VoiceBuffer Buffer;
            public float Last;
            /// <summary>
            /// Set by the sender and clamped to 0..1 on receipt.
            /// </summary>
            public float Gain;
            public int Sequence = -1;
        }

        public bool Enabled = true;
        public bool Visible;
        public bool Transmitting;
        public bool TestGhost = true;
        public bool Testing { get; private set; }
        public int ReceivedFrames { get; private set; }
        public int PreviewBody;
        public float InputGain = 1f;
        public float Peak;
        public float Volume = 1;
        public string Status = "Hold V to talk in multiplayer. F4 voice settings.";
        public string Device = "";
        /// <summary>
        /// Frames from these peer ids are dropped, and their streams are held silent.
        /// </summary>
        public readonly HashSet<int> Muted = new HashSet<int>();
        readonly Dictionary<int, Stream> streams = new Dictionary<int, Stream>();
        Stream testStream;
        HauntGame game;
        MultiplayerSession net;
        AudioClip microphone;
        /// <summary>
        /// Starting well in the past keeps Transmitting false until the first frame is sent.
        /// </summary>
        float lastSent = -10;
        /// <summary>
        /// readPosition is the read cursor in the looping microphone clip. sequence numbers
        /// outgoing frames, starting at 1.
        /// </summary>
        int readPosition, sequence;
        float[] capture;
        /// <summary>
        /// retryAt holds back the next StartCapture attempt.
        /// </summary>
        float lastCapture, retryAt, captureStarted;
        bool requesting, denied;
        public float Meter;
        public int LastReceivedBody = -1, LastReceivedSpeaker = -1;
        public bool LastReceivedRadio;

        void Awake()
        {
            game = GetComponent<HauntGame>();
            net = game.Net;
            Volume = PlayerPrefs.GetFloat("voice.volume", 1);
            InputGain = PlayerPrefs.GetFloat("voice.inputGain", 1);
        }
        /// <summary>
        /// Hiding the panel also ends any running mic test.
        /// </summary>
        public void Toggle() { Visible = !Visible; if (!Visible) StopTest(); game.SetCursor(); }
        /// <summary>
        /// Gain stays between .25 and 3 and is saved at once.
        /// </summary>
        public void ChangeInputGain(float amount) { InputGain = Mathf.Clamp(InputGain + amount, .25f, 3); PlayerPrefs.SetFloat("voice.inputGain", InputGain); }
        /// <summary>
        /// Capture is stopped first, so the next Update reopens the microphone with the test
        /// status.
        /// </summary>
        public void ToggleTest()
        {
            if (Testing) { StopTest(); return; }
            if (!Visible || !Enabled) return;
            StopCapture(); Testing = true;
            Status = "LOCAL MIC TEST / Microphone live. Use headphones. No audio is sent to other players.";
        }
        public void StopTest()
        {
            bool was = Testing; Testing = false; StopCapture(); DestroyStream(testStream); testStream = null;
            Meter = Peak = 0;
            if (was && !denied) Status = "Microphone test stopped. Hold V to talk during a multiplayer contract.";
        }
        /// <summary>
        /// Dropping the test stream makes PreviewFrame rebuild it with the new filter and profile.
        /// </summary>
        public void ToggleTestEffect() { TestGhost = !TestGhost; DestroyStream(testStream); testStream = null; }
        static void DestroyStream(Stream s)
        {
            if (s == null) return;
            if (s.Audio) s.Audio.Stop();
            if (s.Root) UnityEngine.Object.Destroy(s.Root);
            if (s.Clip) UnityEngine.Object.Destroy(s.Clip);
        }
        /// <summary>
        /// The flat custom rolloff keeps volume constant out to maxDistance 50, so a spatial stream
        /// only adds panning. The clip holds one second of 16 kHz mono and loops. Unity pulls its
        /// samples from Buffer.Read, so playback never ends and plays whatever has been queued.
        /// </summary>
        Stream CreateStream(string name, bool spatial)
        {
            Stream s = new Stream { Root = new GameObject(name), Buffer = new VoiceBuffer() };
            s.Audio = s.Root.AddComponent<AudioSource>();
            s.Filter = s.Root.AddComponent<AudioLowPassFilter>();
            s.Audio.spatialBlend = spatial ? 1 : 0;
            s.Audio.volume = Volume;
            s.Audio.dopplerLevel = 0;
            s.Audio.rolloffMode = AudioRolloffMode.Custom;
            s.Audio.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Linear(0, 1, 1, 1));
            s.Audio.maxDistance = 50;
            s.Clip = AudioClip.Create(name, 16000, 1, 16000, true, s.Buffer.Read);
            s.Audio.clip = s.Clip; s.Audio.loop = true; s.Audio.Play();
            return s;
        }
        /// <summary>
        /// Maps level to decibels, with -60 dB at 0% and 0 dB at 100%. For example, Meter .1 gives
        /// -20 dB, so (−20+60)/60 ≈ 66.7%. The .001 floor keeps Log10 finite.
        /// </summary>
        public float MeterPercent { get { return Mathf.Clamp01((20 * Mathf.Log10(Mathf.Max(.001f, Meter)) + 60) / 60) * 100; } }
        public string LevelLabel { get {
            if (Peak >= .98f) return "CLIPPING / lower mic gain";
            // .008 is also the loudness floor below which frames are not sent.
            if (Meter < .008f) return "QUIET / speak or raise mic gain";
            if (Meter < .25f) return "GOOD LEVEL";
            return "LOUD / consider lowering mic gain";
        } }
        public int PreviewSamples { get { return testStream == null ? 0 : testStream.Buffer.Queued; } }

        // Local mirror for the microphone test. It uses the same codec,
        // jitter buffering, and audio source shape as remote voice.
        public void PreviewFrame(float[] samples)
        {
            // Each frame goes through an encode and decode round trip, so the preview carries
            // codec artefacts. The ghost effect uses profile 4, the radio flag and a 2800 Hz
            // cutoff, the same settings Receive applies to radio frames.
            if (!Testing || !Visible) return;
            float[] decoded;
            if (!VoiceCodec.Decode(VoiceCodec.Encode(samples), out decoded)) return;
            if (testStream == null) testStream = CreateStream("Local microphone preview", false);
            testStream.Filter.cutoffFrequency = TestGhost ? 2800f : 7500f;
            testStream.Buffer.Configure(TestGhost ? 4 : PreviewProfile, TestGhost);
            testStream.Buffer.Push(decoded);
        }
        /// <summary>
        /// In a match this uses the local member's own voice profile; otherwise it uses the body
        /// picked with CyclePreviewBody.
        /// </summary>
        public int PreviewProfile { get {
            return net.InMatch && net.LocalMember != null
                ? net.BodyVoiceProfile(net.LocalMember) : PreviewBody;
        } }
        public void CyclePreviewBody()
        {
            // Steps through bodies 0 to 3 and rebuilds the preview stream.
            PreviewBody = (PreviewBody + 1) % 4;
            DestroyStream(testStream);
            testStream = null;
        }
        public void ChangeVolume(float amount) { Volume = Mathf.Clamp01(Volume + amount); PlayerPrefs.SetFloat("voice.volume", Volume); }
        public void CycleMicrophone()
        {
            StopTest();
            string[] devices = Microphone.devices;
            if (devices.Length == 0) { Device = ""; Status = "No microphone found. Check your system input settings."; return; }
            // An unknown or empty Device gives -1 here, so the first device is chosen; the last
            // device wraps back to the first.
            int index = Array.IndexOf(devices, Device);
            Device = devices[(index + 1) % devices.Length];
            Status = "Microphone: " + Device;
        }
        bool MayTalk { get {
            // A ghost may talk unless it is Safe, and an investigator unless it is dead.
            return Enabled && Application.isFocused && net.InMatch && game.Phase != Phase.Finished && !game.Locked && (game.GhostRole ? !game.Ghost.Safe : !game.PlayerDead);
        } }
        void Update()
        {
            bool preview = Testing && Visible && Enabled && Application.isFocused;
            // Batch mode never opens the microphone.
            bool live = (preview || (MayTalk && Input.GetKey(KeyCode.V))) && !Application.isBatchMode;
            // Transmitting stays true for .12 s after the last sent frame.
            Transmitting = live && Time.realtimeSinceStartup - lastSent < .12f;
            // Between frames the meter falls .4 per second and the peak .6 per second.
            Meter = Mathf.MoveTowards(Meter, 0, Time.unscaledDeltaTime * .4f);
            Peak = Mathf.MoveTowards(Peak, 0, Time.unscaledDeltaTime * .6f);
            if (testStream != null) testStream.Audio.volume = Enabled ? Volume : 0;
            if (!live) StopCapture();
            else {
                // StartCapture sets retryAt 2 s ahead, so failed opens are retried at most every
                // two seconds.
                if (microphone == null && !requesting && !denied && Time.realtimeSinceStartup >= retryAt) StartCoroutine(StartCapture());
                if (live && microphone != null)
                {
                    try {
                        int position = Microphone.GetPosition(string.IsNullOrEmpty(Device) ? null : Device);
                        // If there is still no input 3 s after opening, capture stops and waits 2
                        // s before trying again.
                        if (position == 0 && readPosition == 0 && Time.realtimeSinceStartup - captureStarted > 3)
                        { StopCapture(); Status = "No microphone input. Check permissions or select an input with F4."; retryAt = Time.realtimeSinceStartup + 2; return; }
                        if (position >= 0)
                        {
                            // Wraps around the clip length. For example, with 16000 samples,
                            // readPosition 15800 and position 200, (200−15800+16000) % 16000 gives
                            // 400.
                            int available = (position - readPosition + microphone.samples) % microphone.samples;
                            // After a gap of more than .3 s, the cursor jumps to the live position
                            // so stale audio is skipped.
                            if (Time.realtimeSinceStartup - lastCapture > .3f) { readPosition = position; available = 0; }
                            lastCapture = Time.realtimeSinceStartup;
                            // At most four frames are handled per Update; any remainder waits for
                            // the next frame.
                            for (int sent = 0; sent < 4 && available >= capture.Length / microphone.channels; sent++)
                            {
                                if (!microphone.GetData(capture, readPosition)) break;
                                readPosition = (readPosition + capture.Length / microphone.channels) % microphone.samples;
                                available -= capture.Length / microphone.channels;
                                float[] mono = new float[640];
                                for (int i = 0; i < mono.Length; i++)
                                {
                                    // Maps each output sample to an input frame and averages the
                                    // channels. At 16 kHz a chunk is already 640 samples, so this
                                    // is 1:1; at 48 kHz, source is i*3.
                                    int source = i * (capture.Length / microphone.channels) / mono.Length;
                                    for (int c = 0; c < microphone.channels; c++) mono[i] += capture[source * microphone.channels + c] / microphone.channels;
                                }
                                ApplyInputGain(mono);
                                Meter = VoiceCodec.Rms(mono);
                                // Preview frames are never sent, and frames below the loudness
                                // floor are dropped instead of sent.
                                if (preview) PreviewFrame(mono);
                                else if (Meter >= .008f)
                                {
                                    Transmitting = true; // a little hang time after the key release

                                    lastSent = Time.realtimeSinceStartup;
                                    // The sequence number increases with each frame, so receivers
                                    // can drop older frames.
                                    net.SubmitVoice(Convert.ToBase64String(VoiceCodec.Encode(mono)), ++sequence);
                                }
                            }
                        }
                    } catch (Exception exc) { StopCapture(); Status = "Microphone error: " + exc.Message; }
                }
            }
            foreach (var item in streams)
            {
                Stream stream = item.Value;
                // Muted speakers, or a disabled chat, get zero volume.
                stream.Audio.volume = Enabled && !Muted.Contains(item.Key) ? Volume * stream.Gain : 0;
                // After .4 s without frames, or outside a running match, queued audio is discarded
                // so it does not play late.
                if (!net.InMatch || game.Phase == Phase.Finished || Time.realtimeSinceStartup - stream.Last > .4f) stream.Buffer.Clear();
            }
        }
        System.Collections.IEnumerator StartCapture()
        {
            requesting = true; retryAt = Time.realtimeSinceStartup + 2;
            // Leaves at once unless the test or push-to-talk conditions still hold.
            if ((!Testing || !Visible || !Enabled || !Application.isFocused) && (!MayTalk || !Input.GetKey(KeyCode.V))) { requesting = false; yield break; }
            try {
                if (Microphone.devices.Length == 0) { Status = "No microphone found. F4 to choose an input."; requesting = false; yield break; }
                // Opens a looping one-second clip at 16 kHz; readPosition wraps within that
                // length.
                microphone = Microphone.Start(string.IsNullOrEmpty(Device) ? null : Device, true, 1, 16000);
                if (microphone == null) throw new Exception("Could not open microphone");
                // Holds 40 ms of interleaved samples, which is frequency/25 per channel.
                capture = new float[microphone.frequency / 25 * microphone.channels]; readPosition = 0;
                captureStarted = lastCapture = Time.realtimeSinceStartup;
                Status = Testing ? "LOCAL MIC TEST / Speak normally. No audio is transmitted. Stop test or close F4 to stop recording."
                    : "V: investigator proximity / ghost through spirit boxes. Release V to stop.";
            } catch (Exception exc) { Status = "Microphone unavailable: " + exc.Message; }
            requesting = false;
        }
        /// <summary>
        /// Clamps samples to −1..1 but records the peak before clamping, so gain that overdrives
        /// the signal shows as clipping at .98 and above.
        /// </summary>
        public void ApplyInputGain(float[] pcm)
        {
            float peak = 0f;
            for (int i = 0; i < pcm.Length; i++)
            {
                float value = pcm[i] * InputGain;
                peak = Mathf.Max(peak, Mathf.Abs(value));
                pcm[i] = Mathf.Clamp(value, -1f, 1f);
            }
            Peak = peak; // visible, unclipped feedback for quiet or hot mics
        }
        public void StopCapture()
        { if (microphone != null) { Microphone.End(string.IsNullOrEmpty(Device) ? null : Device); Destroy(microphone); microphone = null; } Transmitting = false; }
        public void Receive(NetMessage message)
        {
            // A peer's own frames, muted peers and frames outside a live match are ignored.
            if (!net.InMatch || game.Phase == Phase.Finished || message.id == net.LocalId || !Enabled || Muted.Contains(message.id)) return;
            if (message.voice == null || message.voice.Length != 432) return;
            byte[] data; float[] pcm;
            // A payload that is not valid Base64 is dropped without an error.
            try { data = Convert.FromBase64String(message.voice ?? ""); } catch { return; }
            if (!VoiceCodec.Decode(data, out pcm)) return;
            Stream stream;
            // A spatial stream is created on the first frame from each peer.
            if (!streams.TryGetValue(message.id, out stream)) { stream = CreateStream("Proximity voice / " + message.id, true); streams[message.id] = stream; }
            // The stored sequence only moves forward, and it resets only when Clear destroys the
            // stream.
            if (message.voiceSeq <= stream.Sequence) return; // unreliable datagrams may arrive late or twice
            stream.Sequence = message.voiceSeq;
            ReceivedFrames++;
            LastReceivedBody = message.voiceBody;
            LastReceivedSpeaker = message.id;
            LastReceivedRadio = message.radio;
            stream.Last = Time.realtimeSinceStartup;
            stream.Root.transform.position = message.position;
            // Radio frames get a 2800 Hz cutoff, occluded frames 1100 Hz, and all others 7500 Hz.
            stream.Filter.cutoffFrequency = message.radio ? 2800f : message.voiceOccluded ? 1100f : 7500f;
            // The body profile from the wire is clamped to 0..4.
            stream.Buffer.Configure(Mathf.Clamp(message.voiceBody, 0, 4), message.radio);
            stream.Gain = Mathf.Clamp01(message.voiceGain);
            stream.Audio.volume = Volume * stream.Gain;
            stream.Buffer.Push(pcm);
        }
        public void Clear() { StopTest(); foreach (Stream stream in streams.Values) DestroyStream(stream); streams.Clear(); }
        /// <summary>
        /// Losing focus stops the test. Live capture stops on the next Update, because both the
        /// test and push-to-talk need focus.
        /// </summary>
        void OnApplicationFocus(bool focused) { if (!focused) StopTest(); }
        void OnDestroy() { Clear(); }
        void OnDisable() { Clear(); }
        void OnApplicationQuit() { Clear(); }
    }
}
