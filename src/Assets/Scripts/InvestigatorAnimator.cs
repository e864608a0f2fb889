/*
 * Animates an investigator character from how its transform moves each frame, not from any input.
 * LateUpdate turns the horizontal position change into a smoothed Speed parameter and turns the
 * root or the model child toward the motion. On top of the animated pose it applies the crouch
 * pose and rotates the head for view, yaw and possession. It then records head and foot heights,
 * shows the carried instrument and places the flickering flashlight beam. Initialize must run
 * first; until then LateUpdate does nothing. Update runs before the animator and LateUpdate after
 * it, which brackets the crouch pose around each animation pass.
 */
using UnityEngine;

namespace Hauntfall
{
    public sealed class InvestigatorAnimator : MonoBehaviour
    {
        /// <summary>
        /// Parameter hash computed once for all instances.
        /// </summary>
        static readonly int Speed = Animator.StringToHash("Speed");
        public Animator Animator { get; private set; }
        readonly CrouchPose crouchPose = new CrouchPose();
        Transform leftFoot;
        public GameObject Instrument;
        public Light Beam;
        /// <summary>
        /// These public fields are read each LateUpdate; this class never writes them.
        /// </summary>
        public bool Flashlight = true;
        public bool HasTool = true;
        public bool Crouching;
        public bool Possessed;
        public bool Echo;
        public bool Local;
        public bool NetworkFacing;
        public float ViewPitch;
        public float Interference;
        public Tool Tool;
        /// <summary>
        /// World heights written after posing each frame; they are 0 when a bone is missing.
        /// </summary>
        public float VisualHeadHeight;
        public float VisualFootHeight;
        /// <summary>
        /// -1 when the controller has no "Equipment hold" layer; the weight step is then skipped.
        /// </summary>
        int holdLayer;
        Transform model, head;
        Vector3 last;
        float speed;

        /// <summary>
        /// Bones are found by name. A missing bone stays null and the steps that use it are
        /// skipped.
        /// </summary>
        public void Initialize(Animator animator, Transform visual)
        {
            Animator = animator; model = visual;
            crouchPose.Initialize(visual);
            head = InvestigatorModel.Find(visual, "Bip01 Head");
            last = transform.position;
            leftFoot = InvestigatorModel.Find(visual, "Bip01 L Foot");
            holdLayer = animator.GetLayerIndex("Equipment hold");
        }

        /// <summary>
        /// Resetting last stops a reactivated character from reading its whole absence as one frame
        /// of motion.
        /// </summary>
        void OnEnable() { last = transform.position; speed = 0; }
        void Update()
        {
            crouchPose.RestoreBeforeAnimation();
        }

        void LateUpdate()
        {
            if (Animator == null) return;
            Vector3 velocity = transform.position - last;
            velocity.y = 0;
            // A 1 ms floor on dt avoids dividing by zero when deltaTime is 0.
            float dt = Mathf.Max(.001f, Time.deltaTime); last = transform.position;
            // Teleports and cross-round world shifts are not human movement.
            float raw = velocity.sqrMagnitude > 1 ? 0 : Mathf.Clamp(velocity.magnitude / dt, 0, 6);
            // Exponential smoothing at rate 10: at 60 fps each frame moves about 15% of the way to
            // raw. SetFloat then damps again over 0.12 s.
            speed = Mathf.Lerp(speed, raw, 1 - Mathf.Exp(-dt * 10));
            Animator.SetFloat(Speed, speed, .12f, dt);
            // Echo characters drop the equipment-hold layer, matching their hidden instrument.
            if (holdLayer >= 0) Animator.SetLayerWeight(holdLayer, Echo ? 0 : 1);
            // Without network facing, the root turns toward the motion. With it, the root's
            // rotation is left alone and only the model child turns, relative to the root, easing
            // back to identity when still. The speed and length thresholds keep LookRotation from
            // getting a zero vector.
            if (!NetworkFacing && speed > .15f && velocity.sqrMagnitude > .000001f)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(velocity), 1 - Mathf.Exp(-dt * 9));
            var modelFacing = Quaternion.identity;
            if (NetworkFacing && speed > .15f && velocity.sqrMagnitude > .000001f)
                modelFacing = Quaternion.LookRotation(transform.InverseTransformDirection(velocity));
            model.localRotation = Quaternion.Slerp(model.localRotation, modelFacing,
                1 - Mathf.Exp(-dt * 10));
            crouchPose.Apply(Crouching, transform, dt);
            if (head != null)
            {
                // turn is the yaw gap between model and root, clamped to ±55°, so the head keeps
                // looking along the root while the body turns. The possession roll swings 12 ± 4°
                // and pitch is clamped to -50..55°. All of it is applied on top of the animated
                // head rotation.
                float turn = Mathf.Clamp(Mathf.DeltaAngle(model.eulerAngles.y, transform.eulerAngles.y), -55, 55);
                head.rotation = Quaternion.AngleAxis(Possessed
                    ? 12 + Mathf.Sin(Time.time * 1.7f) * 4 : 0, transform.forward)
                    * Quaternion.AngleAxis(turn, Vector3.up)
                    * Quaternion.AngleAxis(Mathf.Clamp(ViewPitch, -50, 55), transform.right)
                    * head.rotation;
            }
            VisualHeadHeight = head != null ? head.position.y : 0;
            VisualFootHeight = leftFoot != null ? leftFoot.position.y : 0;
            if (Instrument != null)
            {
                // Toggles the instrument's parent, the grip, so the instrument must have one. The
                // tool is selected again every frame.
                Instrument.transform.parent.gameObject.SetActive(!Echo && HasTool);
                Instrument.GetComponent<EquipmentRack>().Select(Tool);
            }
            if (Beam != null)
            {
                Beam.intensity = 1.5f * HauntingPresence.Flicker(Interference,
                    HauntGame.Instance.MatchTime, 7);
                // The beam is hidden for the local character and for echoes. When possessed it
                // goes dark while sin(4t) > 0.72, which is about 24% of each 1.57 s cycle.
                Beam.enabled = Flashlight && !Echo && !Local
                    && !(Possessed && Mathf.Sin(Time.time * 4) > .72f);
                // The beam sits 0.1 m ahead of the instrument, or 1.3 m above the root when there
                // is none, and aims along the root's yaw tilted by ViewPitch.
                Beam.transform.position = (Instrument != null
                    ? Instrument.transform.position : transform.position + Vector3.up * 1.3f)
                    + transform.forward * .1f;
                Beam.transform.rotation = transform.rotation
                    * Quaternion.Euler(ViewPitch, 0, 0);
            }
        }
    }
}
