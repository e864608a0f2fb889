/*
 * Runs an end-to-end smoke check of the running game in a player launched with the
 * "-hauntfall-smoke" argument, then quits with exit code 0 on success or 1 on the first failure.
 * Boot adds this component to a new GameObject, and Unity then runs the Start coroutine. Start
 * waits two frames and drives HauntGame through the doors, entrance, rooms, stairs, character
 * rigs, ghost rules and display settings, one after another. Every assertion goes through Require,
 * which counts passes and aborts on failure. The checks share the live scene, player position and
 * door states, so each step sets up the positions and doors it relies on before it tests them.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace Hauntfall {
public sealed class DevelopmentChecks : MonoBehaviour
    {
        /// <summary>
        /// Count of Require calls that passed, printed in the final success log line.
        /// </summary>
        int checks;
        /// <summary>
        /// Runs once after the first scene has loaded, and only adds the checker when the flag is
        /// present, so normal launches are unaffected.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Array.IndexOf needs a whole argument that equals the flag exactly, not one that only
            // contains it.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-hauntfall-smoke") >= 0)
                new GameObject("Standalone smoke checks").AddComponent<DevelopmentChecks>();
        }
        /// <summary>
        /// Central assertion used directly here and passed as a callback to the voice, foley and
        /// encounter checks, so every failure anywhere is handled the same way.
        /// </summary>
        void Require(bool condition, string label)
        {
            if (condition)
                checks++;
            else
            {
                Debug.LogError("SMOKE FAILED: " + label);
                // Quit only requests an exit, so the exception that follows stops the calling code
                // at once and no later check runs against a broken state.
                Application.Quit(1);
                throw new Exception(label);
            }
        }
        /// <summary>
        /// Builds an isolated test scene 1000 units above the origin on layer 30, with its own
        /// camera, to confirm that each environment material fully hides an object placed behind
        /// it.
        /// </summary>
        void CheckEnvironmentOcclusion()
        {
            // Assumes the scene contains a PostProcessVolume, and requires that its profile has no
            // ambient occlusion settings at all.
            var profile = FindFirstObjectByType<PostProcessVolume>().profile;
            Require(!profile.HasSettings<AmbientOcclusion>(), "Unsupported screen-space occlusion cannot reveal adjacent rooms");

            var camera = new GameObject("Occlusion regression camera").AddComponent<Camera>();
            camera.transform.position = new Vector3(0, 1000, 0);
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.black;
            // The mask limits the camera to layer 30, so the house is not drawn. The camera keeps
            // its default identity rotation and looks along +z, and a far plane of 10 covers both
            // the slab at z 3 and the marker at z 5.
            camera.cullingMask = 1 << 30;
            camera.farClipPlane = 10;
            const int size = 64;
            var target = new RenderTexture(size, size, 24);
            camera.targetTexture = target;
            var backing = GameObject.CreatePrimitive(PrimitiveType.Cube);
            backing.layer = 30;
            backing.transform.position = new Vector3(0, 1000, 3);
            backing.transform.localScale = new Vector3(8, 8, .2f);
            var marker = GameObject.CreatePrimitive(PrimitiveType.Cube);
            marker.layer = 30;
            marker.transform.position = new Vector3(0, 1000, 5);
            var markerMaterial = new Material(Resources.Load<Shader>("Diagnostics/OcclusionMarker"));
            marker.GetComponent<Renderer>().sharedMaterial = markerMaterial;
            var pixels = new Texture2D(size, size, TextureFormat.RGB24, false);
            // Saved so the active render texture can be restored once the test objects are
            // destroyed.
            var originalTarget = RenderTexture.active;
            // Renders the scene twice, with the marker red and then green, and sums the per-pixel
            // red and green differences over all 4096 pixels. An opaque backing gives identical
            // images. For example, one pixel showing the marker fully would differ by 1 in red and
            // 1 in green, giving a leakage of 2, far above the 0.01 limit.
            void MeasureBackingMaterial(Material material)
            {
                backing.GetComponent<Renderer>().sharedMaterial = material;
                markerMaterial.color = Color.red;
                camera.Render();
                // ReadPixels copies from RenderTexture.active, so the target is made active again
                // after every Render.
                RenderTexture.active = target;
                pixels.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                pixels.Apply();
                var blocked = pixels.GetPixels();
                markerMaterial.color = Color.green;
                camera.Render();
                RenderTexture.active = target;
                pixels.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                pixels.Apply();
                var control = pixels.GetPixels(); float leakage = 0;
                for (var index = 0; index < blocked.Length; index++) leakage += Mathf.Abs(blocked[index].r - control[index].r) + Mathf.Abs(blocked[index].g - control[index].g);
                Require(leakage < .01f, "Opaque scanned material hides objects behind it / " + material.name);
            }
            MeasureBackingMaterial(EnvironmentArt.Library.Wallpaper);
            MeasureBackingMaterial(EnvironmentArt.Library.Wood);
            MeasureBackingMaterial(EnvironmentArt.Library.Plaster);
            MeasureBackingMaterial(EnvironmentArt.Library.Floor);
            MeasureBackingMaterial(EnvironmentArt.Library.Tile);
            MeasureBackingMaterial(EnvironmentArt.Library.Fabric);
            // Control case: with the slab hidden, the red marker must fill the centre pixel. This
            // proves the camera setup can see the marker, so a zero leakage above means real
            // blocking and not an empty view.
            backing.SetActive(false);
            markerMaterial.color = Color.red;
            camera.Render();
            RenderTexture.active = target;
            pixels.ReadPixels(new Rect(0, 0, size, size), 0, 0);
            pixels.Apply();
            Require(pixels.GetPixel(size / 2, size / 2).r > .8f, "Occlusion test camera sees the marker when the wall is removed / " + pixels.GetPixel(size / 2, size / 2));
            // Restores the active render texture and destroys every temporary object, so none of
            // them stays in the scene for the world-wide renderer scan later on.
            RenderTexture.active = originalTarget;
            camera.targetTexture = null;
            target.Release();
            Destroy(target);
            Destroy(pixels);
            Destroy(markerMaterial);
            Destroy(backing);
            Destroy(marker);
            Destroy(camera.gameObject);
        }
        IEnumerator Start()
        {
            // Mutes all audio for the whole run.
            AudioListener.volume = 0;
            // Two frames let the game's own startup create HauntGame.Instance before it is read.
            yield return null; yield return null;
            var g = HauntGame.Instance;
            Require(g != null, "Runtime bootstrap");
            Require(g.House.Rooms.Length == 8, "Eight-room two-storey house");
            CheckEnvironmentOcclusion();
            Require(g.House.Doors.Count == 9, "Front door plus eight room doors");
            // For each door, the player starts 1.25 units behind the threshold along the door's
            // forward axis. Each frame's move is 2.6 × 0.02 = 0.052 units outward, plus a downward
            // push that keeps the controller on the floor. The 35 frames closed (about 1.82 units)
            // would carry the player past the threshold if nothing blocked it. The 44 frames open
            // (about 2.29 units) would reach about 1.04 units beyond it, which gives margin over
            // the 0.55 required.
            foreach (var door in g.House.Doors)
            {
                var outward = door.transform.forward;
                g.SetLocalNetworkPosition(door.Threshold - outward * 1.25f + Vector3.up * .08f);
                door.SetState(false, false, true);
                // Pushes the teleported player and the changed door collider into the physics
                // scene now, so the queries below see them in the same frame.
                Physics.SyncTransforms();
                // Aims from eye height, 1.6 units above the player, straight through the doorway;
                // the house must pick out this exact door.
                Require(g.House.FocusedDoor(g.PlayerPosition + Vector3.up * 1.6f, outward) == door, "Door can be targeted from its approach / " + door.Label);
                // A 2-unit segment at 1.4 units height crossing the threshold must hit a
                // non-trigger collider while the door is closed.
                Require(Physics.Linecast(door.Threshold - outward + Vector3.up * 1.4f, door.Threshold + outward + Vector3.up * 1.4f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore), "Closed door blocks hunt sight / " + door.Label);
                for (var step = 0; step < 35; step++)
                {
                    g.MoveForDevelopment((outward * 2.6f + Vector3.down * 3) * .02f);
                    yield return null;
                }
                // A negative dot product means the player is still on the starting side of the
                // threshold.
                Require(Vector3.Dot(g.PlayerPosition - door.Threshold, outward) < 0, "Closed door blocks the controller / " + door.Label);
                g.SetLocalNetworkPosition(door.Threshold - outward * 1.25f + Vector3.up * .08f);
                door.SetState(true, false, true);
                Physics.SyncTransforms();
                for (var step = 0; step < 44; step++)
                {
                    g.MoveForDevelopment((outward * 2.6f + Vector3.down * 3) * .02f);
                    yield return null;
                }
                Require(Vector3.Dot(g.PlayerPosition - door.Threshold, outward) > .55f, "Open door has a full width walkable opening / " + door.Label + " / " + g.PlayerPosition);
                // Stands the player in the doorway; Toggle must report false there, refusing to
                // swing the door shut.
                g.SetLocalNetworkPosition(door.Threshold + Vector3.up * .08f);
                Require(!door.Toggle(g.PlayerPosition), "Door cannot close on an occupant / " + door.Label);
            }

            // Resets every door, then opens Doors[0], which the entrance checks below treat as the
            // front door.
            g.House.ResetDoors();
            g.House.Doors[0].SetState(true, false, true);
            Physics.SyncTransforms();
            g.SetLocalNetworkPosition(House.Spawn(0));
            Require(!House.Inside(g.PlayerPosition), "Investigators start outside at the field camp");
            // 200 frames at 0.052 units per frame move about 10.4 units in +z. Afterwards the
            // player must be past z -9.2 and still on the ground floor (y below 0.3).
            for (var step = 0; step < 200; step++)
            {
                g.MoveForDevelopment(new Vector3(0, -3f, 2.6f) * .02f);
                yield return null;
            }
            Require(g.PlayerPosition.z > -9.2f && g.PlayerPosition.y < .3f, "Front entrance admits investigators from camp / " + g.PlayerPosition);
            for (var step = 0; step < 200; step++)
            {
                g.MoveForDevelopment(new Vector3(0, -3f, -2.6f) * .02f);
                yield return null;
            }
            Require(g.PlayerPosition.z < -16, "Investigators can leave the house through the same doorway");
            // With the flag set, as these labels use it for the ghost, a point outside at z -11
            // must be clamped to z -9.5 or beyond, and z -10.1 must be rejected, while the
            // investigators' outdoor spawn stays valid with the flag cleared.
            Require(House.ClampPosition(new Vector3(-5, 0, -11), true).z >= -9.5f, "Ghost movement cannot cross the front threshold");
            Require(!House.ValidPosition(new Vector3(-5, 0, -10.1f), true) && House.ValidPosition(House.Spawn(0), false), "Server bounds distinguish the ghost from outdoor investigators");
            foreach (var room in g.House.Rooms)
            {
                // Each room's centre must map back to that room's own index, and a 3.2-unit
                // downward ray from 3 units above the centre must find floor within 0.05 of the
                // centre height.
                Require(g.House.RoomAt(room.Center) == Array.IndexOf(g.House.Rooms, room), "Floor-aware room identity");
                Require(Physics.Raycast(room.Center + Vector3.up * 3, Vector3.down, out var hit, 3.2f) && Mathf.Abs(hit.point.y - room.Center.y) < .05f, "Walkable floor in every room");
            }
            // Samples 9 interior points (t = 0.1 to 0.9) along the StairPath segments that start
            // at indices 1 and 5. A ray from y 7 must hit the ramp about 0.05 below each path
            // point, within 0.06.
            foreach (var flight in new[] { 1, 5 })
                for (var step = 1; step < 10; step++)
                {
                    var t = step / 10f;
                    var support = Vector3.Lerp(House.StairPath[flight], House.StairPath[flight + 1], t);
                    Require(Physics.Raycast(new Vector3(support.x, 7, support.z), Vector3.down, out var ramp, 8) && Mathf.Abs(ramp.point.y - (support.y - .05f)) < .06f, "Stair opening and continuous ramp / " + flight);
                }
            // Walks the whole stair path with the real controller, upward and then downward,
            // steering horizontally toward each waypoint with a stronger downward push (6) for the
            // slopes.
            foreach (var ascending in new[] { true, false })
            {
                var start = ascending ? House.StairPath[0] : House.StairPath[House.StairPath.Length - 1];
                g.SetLocalNetworkPosition(start + Vector3.up * .08f);
                for (var point = 1; point < House.StairPath.Length; point++)
                {
                    var target = House.StairPath[ascending ? point : House.StairPath.Length - 1 - point];
                    var steps = 0;
                    // steps++ runs only while the waypoint is still farther than 0.07 in the
                    // horizontal plane. A waypoint reached after 219 frames passes, but a walk
                    // that uses up all 220 frames leaves steps at 220 or more, so the check below
                    // fails.
                    for (; Vector2.Distance(new Vector2(g.PlayerPosition.x, g.PlayerPosition.z), new Vector2(target.x, target.z)) > .07f && steps++ < 220;)
                    {
                        var direction = target - g.PlayerPosition; direction.y = 0; direction = direction.normalized;
                        g.MoveForDevelopment((direction * 2.6f + Vector3.down * 6) * .02f);
                        yield return null;
                    }
                    Require(steps < 220 && Mathf.Abs(g.PlayerPosition.y - target.y) < .22f, "Full controller traverses stair flight or landing / " + ascending + " / " + point + " / " + g.PlayerPosition);
                }
            }
            // Each landing spot must fit a capsule of radius 0.27 spanning 0.3 to 1.5 units above
            // it, without touching any non-trigger collider.
            foreach (var spot in new[] { new Vector3(.7f, 4.05f, -1.1f), new Vector3(3.8f, 4.05f, -.6f), new Vector3(.7f, .05f, -1.1f), new Vector3(3.8f, .05f, -.6f), new Vector3(.8f, 2.05f, -8.1f), new Vector3(3.8f, 2.05f, -8.1f) })
                Require(!Physics.CheckCapsule(spot + Vector3.up * .3f, spot + Vector3.up * 1.5f, .27f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore), "Landing offers full height turning space / " + spot);
            // Opens Doors[3] and walks 110 frames in +x (about 5.7 units) from x -1. The player
            // must pass x 3 and stay on the ground floor.
            g.House.Doors[3].SetState(true, false, true);
            Physics.SyncTransforms();
            g.SetLocalNetworkPosition(new Vector3(-1, .08f, -1.35f));
            for (var step = 0; step < 110; step++)
            {
                g.MoveForDevelopment(new Vector3(2.6f, -3f, 0) * .02f);
                yield return null;
            }
            Require(g.PlayerPosition.x > 3 && g.PlayerPosition.y < .3f, "Study approach remains accessible beside stairs / " + g.PlayerPosition);

            // For every GhostKind value, the model must carry a skinned rig with more than 10
            // bones and an Animator without root motion. At least three of its clips must all last
            // over 0.1 seconds and hold data. A manual 0.4 second update of Locomotion must turn
            // at least one bone by more than 0.1 degrees, and every collider on the model must be
            // disabled.
            foreach (GhostKind id in Enum.GetValues(typeof(GhostKind)))
            {
                var model = GhostModel.Create(id);
                var motion = model.GetComponent<ImportedGhostMotion>();
                Require(motion != null, "Every ghost uses an imported character / " + id);
                var renderer = model.GetComponentInChildren<SkinnedMeshRenderer>();
                Require(renderer != null && renderer.sharedMesh != null && renderer.bones.Length > 10, "Imported ghost has a skinned bone rig / " + id);
                Require(motion.Animator != null && !motion.Animator.applyRootMotion, "Imported animation cannot move the game actor");
                var clips = motion.Animator.runtimeAnimatorController.animationClips;
                Require(clips.Length >= 3 && Array.TrueForAll(clips, c => c != null && c.length > .1f && !c.empty), "Authored idle walk and threat clips retained");
                var bones = renderer.bones;
                var rest = Array.ConvertAll(bones, b => b.localRotation);
                motion.Animator.Play("Locomotion", 0, 0);
                motion.Animator.SetFloat("Speed", 1.45f);
                motion.Animator.Update(.4f);
                var animated = false;
                for (var index = 0; index < bones.Length; index++)
                    if (Quaternion.Angle(rest[index], bones[index].localRotation) > .1f)
                        animated = true;
                Require(animated, "Authored locomotion deforms the imported skeleton / " + id);
                foreach (var collider in model.GetComponentsInChildren<Collider>())
                    Require(!collider.enabled, "Ghost visual detail cannot block players or flashlight");
                Destroy(model);
            }

            // The loop indexes models 0 to 3 directly, which matches the count of four checked
            // here.
            var investigators = InvestigatorModel.Library;
            Require(investigators != null && investigators.Models.Length == 4, "Four imported investigator characters retained");
            for (var index = 0; index < 4; index++)
            {
                var body = CharacterModels.Investigator("Imported character check", index);
                var motion = body.GetComponent<InvestigatorAnimator>();
                var skin = body.GetComponentInChildren<SkinnedMeshRenderer>();
                Require(motion != null && motion.Animator != null && !motion.Animator.applyRootMotion, "Investigator uses authored animation without moving authority");
                Require(skin != null && skin.bones.Length >= 60 && skin.sharedMesh.blendShapeCount > 10, "Investigator has a detailed skin and facial rig");
                Require(motion.Animator.runtimeAnimatorController.animationClips.Length >= 4, "Idle walk run and equipment clips are retained");
                foreach (var material in skin.sharedMaterials)
                    Require(material != null && material.mainTexture != null && material.shader != null, "Investigator texture and material retained");
                motion.Animator.Play("Locomotion", 0, 0);
                // A first 0.05 second step enters the state before the rest pose is sampled, so
                // the next 0.4 seconds measure real motion.
                motion.Animator.Update(.05f);
                var rest = Array.ConvertAll(skin.bones, b => b.localRotation);
                motion.Animator.Update(.4f);
                var moving = false;
                for (var bone = 0; bone < rest.Length; bone++)
                    if (Quaternion.Angle(rest[bone], skin.bones[bone].localRotation) > .1f)
                        moving = true;
                Require(moving, "Authored investigator idle deforms the skeleton");
                motion.Animator.SetFloat("Speed", 1.5f);
                // Forty updates of 0.05 seconds give 2 seconds of walking. The bounds on the head
                // and pelvis use world coordinates around the origin, so drift or sinking shows up
                // as a failure.
                for (var frame = 0; frame < 40; frame++) motion.Animator.Update(.05f);
                var pelvis = InvestigatorModel.Find(body.transform, "Bip01 Pelvis"); var head = InvestigatorModel.Find(body.transform, "Bip01 Head");
                Require(head.position.y > 1.3f && head.position.y < 2.15f && Mathf.Abs(pelvis.position.x) < .75f && Mathf.Abs(pelvis.position.z) < .75f, "In-place walking stays grounded and inside the actor");
                motion.Animator.SetFloat("Speed", 4.2f);
                motion.Animator.Update(.3f);
                Require(motion.Instrument != null && motion.Beam != null, "Imported investigator has attached equipment and flashlight");
                foreach (var collider in body.GetComponentsInChildren<Collider>())
                    Require(!collider.enabled, "Investigator visuals never obstruct movement or light");
                // After the echo material is applied and one frame has passed, the equipment and
                // beam must be hidden, and every material slot on every renderer, inactive ones
                // included, must be the echo material.
                var echo = House.Mat("Echo material test", Color.cyan, 0f);
                CharacterModels.Echo(body, echo);
                yield return null;
                Require(motion.Echo && !motion.Beam.enabled && !motion.Instrument.activeInHierarchy, "Echo hides equipment and flashlight");
                foreach (var renderer in body.GetComponentsInChildren<Renderer>(true))
                    foreach (var material in renderer.sharedMaterials)
                        Require(material == echo, "Echo replaces every imported material slot");
                Destroy(body); Destroy(echo);
            }
            VoiceChecks.LocalPreview(g.Voice, Require); VoiceChecks.Rules(Require);
            g.CheckDoorFoley(Require);
            g.CheckEncounter(Require);
            g.StartMatch(true);
            Require(g.Team.Count == 3, "Three investigator opponents");
            foreach (var investigator in g.Team)
                Require(investigator.Body.GetComponentsInChildren<Transform>().Length > 40, "Detailed investigator model");
            var energy = g.Ghost.Energy;
            // SendMessage calls each named method on the game's GameObject. During the safe period
            // none may change energy or start a hunt or manifestation.
            foreach (var action in new[] { "Manifest", "Disturb", "InteractDevice", "BeginHunt" }) g.SendMessage(action);
            Require(g.Ghost.Energy == energy && g.Ghost.HuntLeft == 0 && g.Ghost.ManifestLeft == 0, "Every ghost input respects safe period");
            g.Ghost.Stamina = 0; Require(!g.Ghost.Visible, "Safe exhaustion never reveals ghost");
            // Age 1800 with zero power must not start a hunt. Age 61 with power 90 must start one
            // with HuntLeft at 22, so power and not age decides whether a hunt can start.
            g.Ghost.Age = 1800;
            g.Ghost.Power = 0; g.Ghost.Energy = 100; g.SendMessage("BeginHunt");
            Require(g.Ghost.HuntLeft == 0, "An old match age cannot bypass insufficient accumulated power");
            g.Ghost.Age = 61;
            g.MatchTime = g.Ghost.Age; g.Ghost.Power = 90; g.SendMessage("BeginHunt");
            Require(g.Ghost.HuntLeft == 22, "Earned progression can hunt without an age gate");
            // Restarts the match with false and waits a frame before inspecting the first-person
            // equipment under the view camera.
            g.StartMatch(false);
            yield return null;
            var viewmodel = g.ViewCamera.GetComponentInChildren<EquipmentRack>(true);
            Require(viewmodel != null && viewmodel.gameObject.activeInHierarchy, "Investigator equipment rack is active");
            foreach (var renderer in viewmodel.GetComponentsInChildren<Renderer>(true))
                Require(renderer.shadowCastingMode == ShadowCastingMode.Off && !renderer.receiveShadows, "Held equipment cannot obstruct flashlight");
            // FindObjectsByType returns only active renderers here; each material slot on them
            // must be present and have a shader.
            foreach (var renderer in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                foreach (var material in renderer.sharedMaterials)
                    Require(material != null && material.shader != null, "World materials and shaders retained in build");
            g.MatchTime = 1800;
            g.Ghost.Age = 1800;
            // Scaled-time wait with match time and age at 1800; the phase must not have become
            // Finished.
            yield return new WaitForSeconds(.3f);
            Require(g.Phase != Phase.Finished, "Match does not auto-end on the old dawn deadline");

            g.Menu(); g.Display.Open();
            // The screen state is recorded first, so the preview and auto-revert checks can
            // compare against it.
            var originalWidth = Screen.width; var originalHeight = Screen.height; var originalMode = Screen.fullScreenMode;
            while (g.Display.PendingResolution != new Vector2Int(1024, 640)) g.Display.CycleResolution(1);
            if (g.Display.PendingMode != FullScreenMode.Windowed) g.Display.ToggleMode();
            // Realtime waits are unaffected by Time.timeScale and give the window time to resize.
            g.Display.Apply(); yield return new WaitForSecondsRealtime(.6f);
            Require(g.Display.Previewing && Screen.width == 1024 && Screen.height == 640 && Screen.fullScreenMode == FullScreenMode.Windowed, "Windowed resolution preview applies");
            g.Display.Close(); yield return new WaitForSecondsRealtime(.6f);
            Require(!g.Display.Previewing && Screen.width == originalWidth && Screen.height == originalHeight && Screen.fullScreenMode == originalMode, "Closing preview restores previous display");
            // Applies a new resolution without confirming it. After 15.6 seconds, up to 2 more
            // seconds of polling wait for the preview to end and the original size to return.
            g.Display.Open(); g.Display.CycleResolution(1); g.Display.Apply();
            yield return new WaitForSecondsRealtime(15.6f);
            var displaySettle = Time.realtimeSinceStartup + 2;
            while ((g.Display.Previewing || Screen.width != originalWidth || Screen.height != originalHeight) && Time.realtimeSinceStartup < displaySettle) yield return null;
            Require(!g.Display.Previewing && Screen.width == originalWidth && Screen.height == originalHeight, "Unconfirmed display settings automatically revert");
            g.Display.Close();
            // Reaching this line means every check passed; the count is logged before a clean exit
            // with code 0.
            Debug.Log("HAUNTFALL_RUNTIME_OK / " + checks + " checks passed");
            Application.Quit(0);
        }
    }

}
