/*
 * Builds investigator characters from a library asset in Resources. Create picks a model,
 * controller and name by a wrapped index, then instantiates the model under a new root and
 * configures its animator. It also removes the model's colliders, attaches InvestigatorAnimator,
 * adds an instrument grip on the right hand and adds a spotlight beam. ImportedGhostMotion drives
 * a ghost's animator from its transform motion the same way, and fires a Threat trigger when a
 * hunt begins. Find is the bone-by-name lookup that both files use.
 */
using System;
using UnityEngine;

namespace Hauntfall
{
    /// <summary>
    /// Initialize must run first; LateUpdate waits until both the animator and the pivot are set.
    /// </summary>
    public sealed class ImportedGhostMotion : MonoBehaviour
    {
        static readonly int Speed = Animator.StringToHash("Speed");
        Animator animator;
        Transform facing;
        Vector3 last;
        float filteredSpeed;
        bool wasHunting;
        /// <summary>
        /// True only when the controller has a parameter named "Threat", so other controllers never
        /// get the trigger.
        /// </summary>
        bool hasThreat;

        public Animator Animator { get { return animator; } }

        public void Initialize(Animator source, Transform pivot)
        {
            animator = source;
            facing = pivot;
            last = transform.position;
            foreach (var p in source.parameters) hasThreat |= p.name == "Threat";
        }

        /// <summary>
        /// Clearing wasHunting means a ghost enabled mid-hunt fires Threat again on its next
        /// LateUpdate.
        /// </summary>
        void OnEnable() { last = transform.position; filteredSpeed = 0; wasHunting = false; }

        void LateUpdate()
        {
            if (animator == null || facing == null) return;
            bool hunting = HauntGame.Instance != null && HauntGame.Instance.Playing
                && HauntGame.Instance.Ghost.HuntLeft > 0;
            // Fires only on the frame the hunt starts.
            if (hunting && !wasHunting && hasThreat) animator.SetTrigger("Threat");
            wasHunting = hunting;
            Vector3 velocity = transform.position - last;
            last = transform.position;
            velocity.y = 0;
            float dt = Mathf.Max(Time.deltaTime, .001f);
            // Moves over 1 m per frame are treated as teleports and give a target speed of 0; real
            // speed is capped at 6 m/s.
            float targetSpeed = velocity.sqrMagnitude > 1
                ? 0 : Mathf.Clamp(velocity.magnitude / dt, 0, 6);
            // Smoothed at rate 8, then damped by the animator over 0.15 s.
            filteredSpeed = Mathf.Lerp(filteredSpeed, targetSpeed,
                1 - Mathf.Exp(-8 * dt));
            animator.SetFloat(Speed, filteredSpeed, .15f, dt);
            // The pivot turns only for real, nonzero moves, so a teleport keeps the current
            // facing. The direction is in root space because the pivot's local rotation is what
            // gets set.
            if (velocity.sqrMagnitude > .000001f && velocity.sqrMagnitude < 1)
            {
                Vector3 local = transform.InverseTransformDirection(velocity);
                facing.localRotation = Quaternion.Slerp(facing.localRotation,
                    Quaternion.LookRotation(local), 1 - Mathf.Exp(-12 * dt));
            }
        }
    }

    /// <summary>
    /// The arrays run in parallel. Create reads Names and Controllers at the model's index, so each
    /// needs at least as many entries as Models.
    /// </summary>
    public sealed class InvestigatorCharacterLibrary : ScriptableObject
    {
        public GameObject[] Models;
        public RuntimeAnimatorController[] Controllers;
        public string[] Names;
        [TextArea] public string Attribution;
    }

    public static class InvestigatorModel
    {
        public static InvestigatorCharacterLibrary Library
        {
            // Loaded on every access rather than stored in a field.
            get { return Resources.Load<InvestigatorCharacterLibrary>("InvestigatorCharacters/Library"); }
        }

        public static GameObject Create(string name, int variation)
        {
            var catalog = Library;
            if (catalog == null || catalog.Models == null || catalog.Models.Length == 0)
                throw new InvalidOperationException("Imported investigator characters must be installed.");
            // A wrap that also handles negative values: with 3 models, variation -1 gives (-1 + 3)
            // % 3 = 2 and variation 7 gives 1.
            int index = ((variation % catalog.Models.Length) + catalog.Models.Length) % catalog.Models.Length;
            var root = new GameObject(name + " / " + catalog.Names[index]);
            var model = UnityEngine.Object.Instantiate(catalog.Models[index], root.transform, false);
            var animator = model.GetComponent<Animator>();
            if (animator == null) animator = model.AddComponent<Animator>();
            animator.runtimeAnimatorController = catalog.Controllers[index];
            // Root motion is off because InvestigatorAnimator reads speed from the transform.
            // AlwaysAnimate keeps off-screen bones updating for the head and foot heights.
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Destroy takes effect only at the end of the frame, so each collider is disabled
            // first to stop it colliding in the meantime.
            foreach (var collider in model.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
                UnityEngine.Object.Destroy(collider);
            }
            var link = root.AddComponent<InvestigatorAnimator>();
            // Initialize runs before Instrument and Beam are set; LateUpdate checks both for null.
            link.Initialize(animator, model.transform);
            House.Mat("Field instrument / rubber", new Color(.035f, .045f, .045f), 0);
            House.Mat("Field instrument / screen", new Color(.1f, .48f, .34f), .3f);
            var hand = Find(model.transform, "Bip01 R Hand");
            // Without a right-hand bone no instrument is made, and the animator skips its
            // instrument steps.
            if (hand != null)
            {
                var grip = new GameObject("Instrument grip").transform;
                grip.SetParent(hand, false);
                // The hand's local +X axis points away from the arm and matches
                // its finger extension.
                grip.localPosition = new Vector3(-.075f, .025f, 0);
                // Rotate the vertical gauge so it reads as held by its side
                // rather than floating above the palm as a headset-like object.
                grip.localRotation = Quaternion.Euler(0, 0, 90);
                link.Instrument = new GameObject("Carried field equipment");
                link.Instrument.transform.SetParent(grip, false);
                link.Instrument.AddComponent<EquipmentRack>().Initialize(false);
                // Turns off shadows on every renderer under the grip at this point.
                foreach (var visual in grip.GetComponentsInChildren<Renderer>())
                {
                    visual.shadowCastingMode =
                        UnityEngine.Rendering.ShadowCastingMode.Off;
                    visual.receiveShadows = false;
                }
            }
            // The base intensity of 1.5 matches the factor that InvestigatorAnimator multiplies by
            // the flicker each frame.
            var beam = new GameObject("Remote investigator beam");
            beam.transform.SetParent(root.transform, false);
            link.Beam = beam.AddComponent<Light>();
            link.Beam.type = LightType.Spot;
            link.Beam.range = 14;
            link.Beam.spotAngle = 48;
            link.Beam.intensity = 1.5f;
            link.Beam.color = new Color(.70f, .82f, 1);
            link.Beam.cookie = SurfaceMaterials.FlashlightCookie();
            link.Beam.shadows = LightShadows.None;
            return root;
        }

        /// <summary>
        /// Searches the whole hierarchy, root and inactive objects included, returns the first name
        /// match and returns null when none is found.
        /// </summary>
        public static Transform Find(Transform root, string name)
        {
            foreach (var child in root.GetComponentsInChildren<Transform>(true))
                if (child.name == name) return child;
            return null;
        }

    }
}
