/*
 * An optional command-line mode for reviewing the house layout. It starts a paused match, hides
 * the overlay layer and HUD, and moves the player between five fixed viewpoints. F6 cycles the
 * viewpoints by hand. With the capture flag, a coroutine saves one screenshot per viewpoint every
 * 3 real seconds and quits after the fifth.
 */
using System.Collections;
using UnityEngine;

namespace Hauntfall {
/// <summary>Deterministic read-only review; entered only with -hauntfall-house-preview.</summary>
public sealed class HousePreview : MonoBehaviour {
	HauntGame game;
	/// <summary>
	/// Viewpoint index, 0 to 4.
	/// </summary>
	int shot;
	Camera camera;
	bool capture, capturing;
	float nextShot;

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
	static void Boot() {
		foreach (string a in System.Environment.GetCommandLineArgs())
			if (a == "-hauntfall-house-preview") { new GameObject("House review camera").AddComponent<HousePreview>(); break; }
	}

	IEnumerator Start() {
		// Let the generated scene initialize before reparenting the player and taking control.
		yield return null; yield return null;
		game = HauntGame.Instance; game.StartMatch(false); game.Paused = true;
		camera = Camera.main ?? FindAnyObjectByType<Camera>();
		// Screenshot only the rendered architecture, never the overlay layer.
		camera.cullingMask &= ~(1 << 28);
		FindAnyObjectByType<HauntHUD>().enabled = false;
		foreach (string a in System.Environment.GetCommandLineArgs())
			capture |= a == "-hauntfall-capture-house";
		// Real time is used because the match is paused.
		Apply(); nextShot = Time.realtimeSinceStartup + 3;
	}

	void Update() {
		if (game == null) return;
		// F6 wraps around after 4. E toggles door 0 from the player's position.
		if (Input.GetKeyDown(KeyCode.F6)) { shot = (shot + 1) % 5; Apply(); }
		if (Input.GetKeyDown(KeyCode.E)) game.House.Doors[0].Toggle(game.PlayerPosition);
		if (capture && !capturing && Time.realtimeSinceStartup >= nextShot) {
			capturing = true; StartCoroutine(Capture());
		}
	}

	/// <summary>
	/// Waiting for end of frame means the capture sees the finished render. The file name carries
	/// the application version and shot index. After the fifth shot the app waits 1 real second,
	/// then quits.
	/// </summary>
	IEnumerator Capture() {
		yield return new WaitForEndOfFrame();
		// The folder is resolved relative to the data path and created if it does not exist.
		string directory = System.IO.Path.GetFullPath(Application.dataPath + "/../../../../Builds/Screenshots");
		System.IO.Directory.CreateDirectory(directory);
		ScreenCapture.CaptureScreenshot(directory + "/" + Application.version + "-house-" + shot + ".png");
		yield return null; // Wait until the saved frame has been flushed.
		if (++shot >= 5) {
			yield return new WaitForSecondsRealtime(1f); Application.Quit(); yield break;
		}
		Apply(); nextShot = Time.realtimeSinceStartup + 3; capturing = false;
	}

	void Apply() {
		// Shots 3 and 4 share the final fallback position and look target.
		Vector3 cam = shot == 0 ? new Vector3(-5, .05f, -12.7f) : shot == 1 ? new Vector3(5.8f, .05f, -.9f)
			: shot == 2 ? new Vector3(5.8f, 4.05f, -.9f) : new Vector3(-3.8f, .05f, -6.7f);
		Vector3 look = shot == 0 ? new Vector3(-5, 1.25f, -10) : shot == 1 ? new Vector3(1.6f, 1.8f, -5)
			: shot == 2 ? new Vector3(2.1f, 3.3f, -6.1f) : new Vector3(-7.4f, 1, -8);
		// Door 0 is set instantly, closed for shot 3 and open for every other shot, so shots 3 and
		// 4 differ only by door state.
		game.House.Doors[0].SetState(shot != 3, false, true);
		game.SetLocalNetworkPosition(cam);
		// The rotation is computed from wherever the camera sits after the player position is set.
		camera.transform.rotation = Quaternion.LookRotation(look - camera.transform.position);
	}
}
}
