/*
 * Sets up a fixed review scene only when the game is launched with the preview flag, then shows
 * eight numbered shots that each pair a tool, camera pitch and ghost placement. F6 cycles the
 * shots by hand. With the capture flag, Update schedules Capture, which saves a screenshot of each
 * shot, moves to the next, and quits after the eighth. Update and Apply both rely on game, which
 * Start fills after two frames.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Hauntfall
{
    // Equipment and presence review harness. It steps through the
    // tools and ghost positions with a fixed setup and can capture each shot.
    public sealed class AtmospherePreview : MonoBehaviour
    {
        HauntGame game;
        /// <summary>
        /// Current shot, 0 to 7. F6 wraps 7 back to 0, while capture mode stops at 8.
        /// </summary>
        int shot;
        GameObject ghost;
        /// <summary>
        /// Uses realtime so capture pacing ignores the time scale.
        /// </summary>
        float nextShot;
        bool capture;
        /// <summary>
        /// Set while a Capture coroutine runs, so Update does not start a second one during its
        /// yielded frames.
        /// </summary>
        bool capturing;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-hauntfall-atmosphere-preview") < 0) return;
            new GameObject("Equipment and presence review").AddComponent<AtmospherePreview>();
        }

        IEnumerator Start()
        {
            yield return null;
            yield return null;
            game = HauntGame.Instance;
            game.StartMatch(false);
            game.enabled = false;
            game.Paused = false;
            game.Ghost.Age = 180f;
            game.Ghost.Power = 30f;
            game.House.Doors[0].SetState(true, false, true);
            UnityEngine.Object.FindAnyObjectByType<HauntHUD>().enabled = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            ghost = GhostModel.Create(GhostKind.Banshee);
            capture = Array.IndexOf(Environment.GetCommandLineArgs(),
                "-hauntfall-capture-atmosphere") >= 0;
            Apply();
            nextShot = Time.realtimeSinceStartup + 4f;
        }

        void Update()
        {
            if (game == null) return;
            // The game component is disabled in Start, so the harness keeps MatchTime advancing
            // itself.
            game.MatchTime += Time.deltaTime;
            if (Input.GetKeyDown(KeyCode.F6))
            {
                shot = (shot + 1) % 8;
                Apply();
            }
            if (!capture || capturing || Time.realtimeSinceStartup < nextShot) return;
            capturing = true;
            StartCoroutine(Capture());
        }

        IEnumerator Capture()
        {
            // Waiting for the end of the frame lets the shot render before the screenshot is
            // requested.
            yield return new WaitForEndOfFrame();
            string directory = Path.GetFullPath(Application.dataPath +
                "/../../../../Builds/Screenshots");
            Directory.CreateDirectory(directory);
            ScreenCapture.CaptureScreenshot(directory + "/0.16-" + shot + ".png");
            yield return null;
            shot++;
            if (shot >= 8)
            {
                capture = false;
                StartCoroutine(QuitAfterCapture());
                yield break;
            }
            Apply();
            // The first capture comes 4 seconds after Start and later ones 3 seconds apart. After
            // shot 5 is saved, shots 6 and 7 each follow after only 0.4 seconds.
            nextShot = Time.realtimeSinceStartup + (shot >= 6 ? 0.40f : 3f);
            capturing = false;
        }

        IEnumerator QuitAfterCapture()
        {
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        void Apply()
        {
            // The index is clamped, so shots 5, 6 and 7 all use tool 5.
            game.Tool = (Tool)Mathf.Min(5, shot);
            game.SupplyToolForDevelopment(game.LocalActor.PeerId, game.Tool);
            // Only shot 7 gets four manifests, the visible model and the Manifest sound at the
            // ghost's position.
            game.Ghost.ManifestLeft = shot == 7 ? 4 : 0;
            game.GhostPosition = shot >= 6 ? new Vector3(-5f, 0.08f, -3f) :
                new Vector3(5f, 4.08f, 5f);
            game.SetLocalNetworkPosition(new Vector3(-5f, 0.08f, -6f));
            game.FaceForDevelopment(0f);
            game.ViewCamera.transform.localRotation = Quaternion.Euler(
                shot < 6 ? 18 : 0, 0f, 0f);
            ghost.SetActive(shot == 7);
            ghost.transform.position = game.GhostPosition;
            ghost.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            if (shot == 7)
                HouseSoundscape.OneShot(HouseSoundscape.Clip("Manifest"),
                    game.GhostPosition + Vector3.up, 0.55f, 14f, 1f);
        }
    }
}
