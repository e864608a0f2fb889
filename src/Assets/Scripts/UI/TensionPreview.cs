/*
 * Two preview behaviours each spawn themselves after the first scene loads, but only when their
 * own command-line flag is present. Each stages the HauntGame singleton into fixed poses, saves
 * PNG screenshots under a Builds/Screenshots folder resolved from the data path, and quits.
 * TensionPreview restages and captures ten shots in a loop. VisionPreview captures one
 * night-vision frame, then a heat-sight frame of the same scene. Both mute audio, wait two frames
 * before reading HauntGame.Instance, and disable the game component before writing its fields.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Hauntfall
{
    // Command-line artwork review for observation-driven private presence,
    // finite room encounters, and the Held-C survey bank.
    public sealed class TensionPreview : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Nothing is created unless the exact flag is among the arguments, so normal play
            // never runs this preview.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-hauntfall-tension-preview") >= 0)
                new GameObject("Haunting art review").AddComponent<TensionPreview>();
        }

        IEnumerator Start()
        {
            AudioListener.volume = 0;
            // The two empty frames let other objects finish starting before the singleton and the
            // HUD are read.
            yield return null;
            yield return null;
            HauntGame g = HauntGame.Instance;
            HauntHUD hud = FindAnyObjectByType<HauntHUD>();
            string directory = Path.GetFullPath(Application.dataPath + "/../../../../Builds/Screenshots");
            // CreateDirectory does nothing if the folder already exists, so reruns overwrite the
            // same file names.
            Directory.CreateDirectory(directory);
            // Each pass restarts the match. Shots 0–5 cast scare number shot, 7 and 9 open the
            // operations view, and 8 is a hunt. The HUD shows only for shots 7–9.
            for (int shot = 0; shot < 10; shot++)
            {
                g.StartMatch(false);
                g.enabled = false; g.Paused = false;
                g.Ghost.Age = g.MatchTime = 180;
                g.Phase = Phase.Investigation;
                g.Ghost.Power = 45; g.Ghost.Energy = 100;
                g.SetGhostAppearance(GhostKind.Banshee);
                hud.enabled = shot >= 7;
                // Clearing bit 28 stops the camera from drawing layer 28.
                g.ViewCamera.cullingMask &= ~(1 << 28);
                // Shots 0 and 3 place the ghost at z −7.8, shot 2 at −2.4 with x −4.4, shot 4 at
                // −6.3, and every other shot at (−5, −2.4).
                g.GhostPosition = shot == 0 || shot == 3 ? new Vector3(-5, .08f, -7.8f)
                    : shot == 2 ? new Vector3(-4.4f, .08f, -2.4f) : shot == 4 ? new Vector3(-4.5f, .08f, -6.3f)
                    : new Vector3(-5, .08f, -2.4f);
                g.SetLocalNetworkPosition(g.GhostPosition);
                g.FaceForDevelopment(shot == 4 ? 0 : 180);
                g.Team[0].Position = new Vector3(-4.4f, .08f, -4);
                g.Team[0].Yaw = 180;
                if (shot < 6)
                {
                    // Ghost role is granted only around CastScare and revoked right after. A
                    // failed scare logs the first event and exits with code 1.
                    g.GhostRole = true;
                    if (!g.CastScare(shot))
                    {
                        Debug.LogError("PREVIEW_SCARE_FAILED / " + shot + " / " + g.Events[0]);
                        Application.Quit(1);
                        yield break;
                    }
                    g.GhostRole = false;
                }
                // Shot 6 stands at y 4.08, four units above the others, and looks toward y 5.2.
                Vector3 local = shot == 0 || shot == 3 ? new Vector3(-4, .08f, -6.5f)
                    : shot == 1 ? new Vector3(-4.1f, .08f, -3) : shot == 2 ? new Vector3(-4.4f, .08f, -4) : shot == 5 ? new Vector3(-4.4f, .08f, -3.5f) : shot == 6 ? new Vector3(-4.1f, 4.08f, -4.2f) : new Vector3(-4.4f, .08f, -4);
                Vector3 look = shot == 0 || shot == 3 ? new Vector3(-5, 1.45f, -9.25f)
                    : shot == 1 ? new Vector3(-5, 1.3f, -6.4f) : shot == 2 ? new Vector3(-4.4f, 1.5f, -2.65f) : shot == 5 ? new Vector3(-6, 1.2f, -5) : shot == 6 ? new Vector3(-4.1f, 5.2f, -2.05f) : new Vector3(-8, 1, -6.5f);
                g.SetLocalNetworkPosition(local);
                g.Team[0].Position = local;
                // The aim is computed from wherever the camera transform sits at this point.
                g.ViewCamera.transform.rotation = Quaternion.LookRotation(look - g.ViewCamera.transform.position);
                if (shot == 7 || shot == 9)
                {
                    g.GhostRole = shot == 9;
                    g.Notebook = true;
                    hud.ShowOperationsForDevelopment();
                }
                // Shot 8 switches to the hunt phase with 12.7 seconds of hunt left.
                if (shot == 8) { g.Ghost.HuntLeft = 12.7f; g.Phase = Phase.Hunt; }
                Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
                // Shot 5 gets 2 seconds to settle instead of 1.5.
                yield return new WaitForSeconds(shot == 5 ? 2f : 1.5f);
                // Capturing after end of frame records the fully rendered image.
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(directory + "/0.18-tension-" + shot + ".png");
                // One frame passes after the capture request before the next pass restages the
                // scene.
                yield return null;
            }
            yield return new WaitForSeconds(1);
            Application.Quit();
        }
    }

    // Captures night vision and heat sight from a still frame.
    // Used only from the explicit command-line preview.
    public sealed class VisionPreview : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-hauntfall-vision-preview") >= 0)
                new GameObject("Ghost vision review").AddComponent<VisionPreview>();
        }

        IEnumerator Start()
        {
            AudioListener.volume = 0;
            yield return null; yield return null;
            HauntGame g = HauntGame.Instance;
            // The featured ghost is chosen before StartMatch(true).
            g.FeaturedGhost = (int)GhostKind.Revenant;
            g.StartMatch(true);
            g.enabled = false; g.Paused = false;
            g.Ghost.Age = 61;
            g.GhostPosition = new Vector3(-5, .08f, -5);
            g.SetLocalNetworkPosition(g.GhostPosition);
            g.FaceForDevelopment(0);
            g.NightVision = true;
            FindAnyObjectByType<HauntHUD>().enabled = false;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            g.Team[0].Position = new Vector3(-5, .08f, 3);
            g.Team[1].Position = new Vector3(-5, 4.08f, -2);
            g.Team[2].Position = House.Spawn(0);
            // Only investigators with a body object are moved, so their visuals match the
            // positions set above.
            foreach (Investigator body in g.Team)
                if (body.Body != null) body.Body.transform.position = body.Position;
            string directory = Path.GetFullPath(Application.dataPath + "/../../../../Builds/Screenshots");
            Directory.CreateDirectory(directory);
            yield return new WaitForSeconds(2);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(directory + "/0.16-night-vision.png");
            yield return null;
            // Night vision stays on, and six seconds of heat sight are granted for the second
            // capture.
            g.HeatLeft = 6;
            yield return new WaitForSeconds(2);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(directory + "/0.16-heat-sight.png");
            yield return new WaitForSeconds(1);
            // Exit code 0 signals that both captures were requested.
            Application.Quit(0);
        }
    }
}
