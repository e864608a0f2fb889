/*
 * Builds, on demand, a hidden waiting room 100 units below the origin on layer 29. The room holds
 * a CRT whose screen shows a render texture fed by a camera at the possessed body's eyes, and an
 * hourglass that drains over the possession time. Each frame, LateUpdate decides whether the local
 * player is possessed. It builds the room on first need, swaps the world camera for the room
 * camera, aims and renders the feed, and scales the sand. The layer split keeps each camera's view
 * separate. Two command-line-triggered helpers launch a possession preview and run presence checks
 * that quit with an exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Hauntfall
{
    /// <summary>The walled-off room and CRT that occupy a possessed actor's camera.</summary>
    public sealed class PossessionChamber : MonoBehaviour
    {
        static readonly Vector3 Origin = new Vector3(0, -100, 0);
        /// <summary>
        /// Must be called before the component does anything; until world is set, LateUpdate
        /// returns early.
        /// </summary>
        public void Initialize(Camera source) { world = source; }

        /// <summary>
        /// Parents under root, so it only works once Build has created root. Disabling the collider
        /// takes it out of physics at once, since Destroy takes effect later in the frame.
        /// </summary>
        GameObject Part(string name, Vector3 p, Vector3 size, Material material, PrimitiveType type = PrimitiveType.Cube)
        {
            var o = GameObject.CreatePrimitive(type);
            o.name = name; o.layer = 29; o.transform.SetParent(root.transform, false);
            o.transform.localPosition = p; o.transform.localScale = size;
            o.GetComponent<Renderer>().sharedMaterial = material;
            o.GetComponent<Collider>().enabled = false; Destroy(o.GetComponent<Collider>());
            return o;
        }

        /// <summary>
        /// Turns a profile of (radius, height) points into a surface of revolution. Each row gets
        /// 33 vertices, with the last repeating the first angle to close the seam. Each pair of
        /// adjacent rows is joined by 32 quads of two triangles each. A two-point profile gives 66
        /// vertices and 64 triangles.
        /// </summary>
        static Mesh Revolve(Vector2[] profile)
        {
            var v = new Vector3[profile.Length * 33];
            var t = new List<int>();
            for (int y = 0; y < profile.Length; y++)
                for (int a = 0; a <= 32; a++)
                {
                    int i = y * 33 + a; float angle = a * Mathf.PI * 2 / 32;
                    v[i] = new Vector3(Mathf.Cos(angle) * profile[y].x, profile[y].y, Mathf.Sin(angle) * profile[y].x);
                    if (y < profile.Length - 1 && a < 32)
                    {
                        // n is the same angle on the next profile row.
                        int n = i + 33;
                        t.AddRange(new[] { i, n, i + 1, i + 1, n, n + 1 });
                    }
                }
            var m = new Mesh { name = "Revolved hourglass surface" };
            m.vertices = v; m.SetTriangles(t, 0); m.RecalculateNormals();
            return m;
        }

        void Build()
        {
            root = new GameObject("Possession / the waiting room");
            root.transform.position = Origin;
            // Copies the library material so the dark tint does not change other users of the
            // plaster.
            var plaster = new Material(EnvironmentArt.Library.Plaster) { color = new Color(.12f, .13f, .12f) };
            var wood = EnvironmentArt.Library.Wood;
            var bakelite = House.Mat("CRT bakelite", new Color(.022f, .025f, .023f), 0);
            Part("Waiting room floor", new Vector3(0, -.1f, 0), new Vector3(8, .2f, 9), plaster);
            Part("Far wall", new Vector3(0, 1.8f, 4), new Vector3(8, 3.6f, .2f), plaster);
            Part("Left wall", new Vector3(-4, 1.8f, 0), new Vector3(.2f, 3.6f, 9), plaster);
            Part("Right wall", new Vector3(4, 1.8f, 0), new Vector3(.2f, 3.6f, 9), plaster);
            Part("Rear wall", new Vector3(0, 1.8f, -4.5f), new Vector3(8, 3.6f, .2f), plaster);
            Part("Ceiling", new Vector3(0, 3.6f, 0), new Vector3(8, .2f, 9), bakelite);

            Part("Old TV cabinet", new Vector3(-.35f, 1.15f, 1.8f), new Vector3(2.65f, 1.65f, .85f), wood);
            Part("Television bezel", new Vector3(-.5f, 1.25f, 1.34f), new Vector3(2.3f, 1.3f, .12f), bakelite);
            signal = new RenderTexture(640, 480, 24) { name = "Possessed body / live camera" };
            signal.Create();
            // The screen material samples the live feed texture through a shader loaded from
            // Resources.
            var video = new Material(Resources.Load<Shader>("Diagnostics/PossessionTV")) { mainTexture = signal };
            Part("Curved CRT screen", new Vector3(-.65f, 1.25f, 1.26f), new Vector3(1.8f, 1.05f, 1), video,
                PrimitiveType.Quad).transform.localRotation = Quaternion.identity;
            foreach (var h in new[] { .95f, 1.4f }) Part("TV tuning dial", new Vector3(.62f, h, 1.23f), new Vector3(.15f, .15f, .08f), bakelite, PrimitiveType.Sphere);
            foreach (var x in new[] { -1.25f, .55f }) Part("Television foot", new Vector3(x, .2f, 1.8f), new Vector3(.13f, .4f, .5f), wood);

            Part("Hourglass table", new Vector3(1.65f, .65f, 1.4f), new Vector3(1, .12f, 1), wood);
            // Two x values times two z values place four legs at the table corners.
            foreach (var x in new[] { 1.3f, 2 }) foreach (var z in new[] { 1.05f, 1.75f })
                Part("Table leg", new Vector3(x, .3f, z), new Vector3(.07f, .6f, .07f), wood);
            var brass = House.Mat("Hourglass brass", new Color(.32f, .23f, .1f)); brass.SetFloat("_Metallic", .7f);
            foreach (var h in new[] { .77f, 1.79f }) Part("Hourglass cap", new Vector3(1.65f, h, 1.4f), new Vector3(.65f, .065f, .65f), brass, PrimitiveType.Cylinder);
            for (int i = 0; i < 4; i++)
            {
                // Quarter turns at radius 0.29 around the hourglass centre place the four pillars.
                float a = i * Mathf.PI / 2;
                Part("Hourglass pillar", new Vector3(1.65f + Mathf.Cos(a) * .29f, 1.28f, 1.4f + Mathf.Sin(a) * .29f),
                    new Vector3(.035f, 1, .035f), brass);
            }
            var sand = House.Mat("Pale hourglass sand", new Color(.58f, .5f, .32f), .1f);
            upperSand = Part("Draining upper sand", new Vector3(1.65f, 1.28f, 1.4f), new Vector3(.44f, .42f, .44f), sand).transform;
            // The profile runs from radius 0 at the bottom to 0.5 at the top, a cone standing on
            // its tip; LateUpdate rescales it as time passes.
            upperSand.GetComponent<MeshFilter>().sharedMesh = Revolve(new[] { new Vector2(0, 0), new Vector2(.5f, 1) });
            lowerSand = Part("Filling lower sand", new Vector3(1.65f, .81f, 1.4f), new Vector3(.44f, .02f, .44f), sand).transform;
            // The reverse cone, wide at the bottom, grows upward as the upper one shrinks.
            lowerSand.GetComponent<MeshFilter>().sharedMesh = Revolve(new[] { new Vector2(.5f, 0), new Vector2(0, 1) });
            Part("Falling sand", new Vector3(1.65f, 1.18f, 1.4f), new Vector3(.012f, .5f, .012f), sand);
            var glass = House.Mat("Hourglass glass", new Color(.48f, .63f, .61f, .1f));
            // Switches the glass to alpha blending with depth writes off, in the transparent queue
            // (3000), so the sand inside shows through.
            glass.SetFloat("_Mode", 3); glass.SetInt("_SrcBlend", 5); glass.SetInt("_DstBlend", 10); glass.SetInt("_ZWrite", 0);
            glass.EnableKeyword("_ALPHABLEND_ON"); glass.SetFloat("_Glossiness", .9f); glass.renderQueue = 3000;
            var vessel = Part("Hourglass vessel", new Vector3(1.65f, 1.28f, 1.4f), Vector3.one, glass);
            vessel.GetComponent<MeshFilter>().sharedMesh = Revolve(new[]
            {
                new Vector2(.23f, -.45f), new Vector2(.25f, -.33f), new Vector2(.19f, -.2f), new Vector2(.08f, -.08f),
                new Vector2(.025f, 0), new Vector2(.08f, .08f), new Vector2(.19f, .2f), new Vector2(.25f, .33f), new Vector2(.23f, .45f)
            });
            vessel.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            clock = new GameObject("Hourglass time").AddComponent<TextMesh>();
            clock.gameObject.layer = 29; clock.transform.SetParent(root.transform, false);
            clock.transform.localPosition = new Vector3(1.65f, 1.99f, 1.2f);
            clock.characterSize = .022f; clock.alignment = TextAlignment.Center; clock.fontSize = 48; clock.anchor = TextAnchor.MiddleCenter;
            clock.color = new Color(.7f, .8f, .72f); WorldSign.Bind(clock, false);

            // Sees only layer 29. It stays disabled until possession starts.
            room = new GameObject("Waiting room camera").AddComponent<Camera>();
            room.transform.position = Origin + new Vector3(0, 1.6f, -2.4f);
            room.fieldOfView = 65; room.nearClipPlane = .05f; room.farClipPlane = 15;
            room.cullingMask = 1 << 29; room.clearFlags = CameraClearFlags.SolidColor; room.backgroundColor = Color.black;
            room.depth = 5; room.enabled = false;
            // Renders everything except layer 29 into the CRT texture. It stays disabled so it
            // draws only when LateUpdate calls Render.
            feed = new GameObject("Possessed body eyes").AddComponent<Camera>();
            feed.targetTexture = signal; feed.fieldOfView = 76; feed.nearClipPlane = .06f; feed.farClipPlane = 70;
            feed.cullingMask = ~(1 << 29); feed.clearFlags = CameraClearFlags.SolidColor; feed.backgroundColor = Color.black;
            feed.enabled = false;
            var crtLight = new GameObject("CRT light").AddComponent<Light>();
            crtLight.transform.position = Origin + new Vector3(0, 1.8f, .5f); crtLight.type = LightType.Point;
            crtLight.color = new Color(.52f, .75f, .67f); crtLight.range = 7; crtLight.intensity = 1.3f;
            // Lights only layer 29, so it never lights the house. Reparenting keeps its world
            // position and ties its lifetime to root.
            crtLight.cullingMask = 1 << 29; crtLight.transform.SetParent(root.transform, true);
            // Keeps the chamber out of the normal view.
            world.cullingMask &= ~(1 << 29);
        }

        void LateUpdate()
        {
            var game = HauntGame.Instance;
            if (game == null || world == null) return;
            // Possession shows only while playing, while the local player is possessed, and before
            // the match finishes.
            bool active = game.Playing && game.LocalPossessed && game.Phase != Phase.Finished;
            if (active && root == null) Build();
            // The view resets to centre only when watching was false last frame, so re-entering
            // possession starts looking straight ahead.
            if (active && !watching) yaw = pitch = 0;
            watching = active;
            // Null room means Build has never run; the component stays idle until the first
            // activation.
            if (room == null) return;
            room.enabled = active; root.SetActive(active); world.enabled = !active;
            if (!active) return;
            // Mouse look turns the room camera within ±45° of yaw and ±30° of pitch.
            if (!game.Locked)
            {
                yaw = Mathf.Clamp(yaw + Input.GetAxis("Mouse X") * 1.4f, -45, 45);
                pitch = Mathf.Clamp(pitch - Input.GetAxis("Mouse Y") * 1.4f, -30, 30);
            }
            room.transform.rotation = Quaternion.Euler(pitch, yaw, 0);
            // The feed sits 1.6 units above the body's position.
            var body = game.LocalActor; feed.transform.position = body.Position + Vector3.up * 1.6f;
            // In a networked match, the feed copies the yaw and pitch of the member controlling
            // the body, or 0 if none is found. Offline, it faces the chase's last known point,
            // level. Atan2(dx, dz) measures from +z toward +x, so a target directly along +x gives
            // 90°.
            float look = game.Net.InMatch
                ? game.Net.Members.Find(m => m.id == body.PeerId)?.yaw ?? 0
                : Mathf.Atan2(game.Chase.LastKnown.x - body.Position.x, game.Chase.LastKnown.z - body.Position.z) * Mathf.Rad2Deg;
            feed.transform.rotation = Quaternion.Euler(game.Net.InMatch
                ? game.Net.Members.Find(m => m.id == body.PeerId)?.pitch ?? 0 : 0, look, 0);
            feed.Render();
            // share is 1 at the start of possession and 0 when it ends.
            float share = Mathf.Clamp01(game.Possession.Left / PossessionState.Duration);
            // With share 0.25, the upper cone shrinks to width 0.22 and height 0.105. The 0.005
            // floor keeps each scale from reaching zero.
            upperSand.localScale = new Vector3(.44f * Mathf.Sqrt(share), Mathf.Max(.005f, .42f * share), .44f * Mathf.Sqrt(share));
            lowerSand.localScale = new Vector3(.44f, Mathf.Max(.005f, .42f * (1 - share)), .44f);
            // Rounds up, so 7.2 seconds left shows as 8s.
            clock.text = Mathf.CeilToInt(game.Possession.Left) + "s\nUNTIL RETURN";
        }

        void OnDestroy()
        {
            if (root != null) Destroy(root);
            // The cameras are not children of root, so they are destroyed on their own. The light
            // goes with root.
            if (room != null) Destroy(room.gameObject);
            if (feed != null) Destroy(feed.gameObject);
            if (signal != null) { signal.Release(); Destroy(signal); }
        }
        Camera world, room, feed; GameObject root; RenderTexture signal;
        Transform upperSand, lowerSand; TextMesh clock;
        float yaw, pitch; bool watching;
    }

    /// <summary>Launches the possessed state for a visual preview.</summary>
    public sealed class PossessionPreview : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() { if (Array.IndexOf(Environment.GetCommandLineArgs(), "-hauntfall-possession-preview") >= 0) new GameObject("Possession visual preview").AddComponent<PossessionPreview>(); }
        /// <summary>
        /// Waits two frames before asking the game to enter the preview.
        /// </summary>
        IEnumerator Start() { yield return null; yield return null; HauntGame.Instance.PreviewPossession(); }
    }

    public sealed class PresenceChecks : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() { if (Array.IndexOf(Environment.GetCommandLineArgs(), "-hauntfall-presence-test") >= 0) new GameObject("Presence regression checks").AddComponent<PresenceChecks>(); }
        IEnumerator Start()
        {
            // Mutes all audio for the run, then waits two frames before checking.
            AudioListener.volume = 0; yield return null; yield return null;
            int checks = 0;
            HauntGame.Instance.CheckPresence((ok, label) =>
            {
                checks++;
                // The first failure logs its label, asks to quit with code 1, and throws so
                // control leaves the callback.
                if (!ok) { Debug.LogError("PRESENCE_CHECK_FAILED / " + label); Application.Quit(1); throw new Exception(label); }
            });
            // Reached only when CheckPresence returns normally; it reports the count and exits
            // with code 0.
            Debug.Log("HAUNTFALL_PRESENCE_OK / " + checks + " checks passed");
            Application.Quit(0);
        }
    }
}
