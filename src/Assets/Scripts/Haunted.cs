/*
 * Presents the investigator and ghost bodies and mirrors shared house state onto the scene,
 * reading live game state from HauntGame.Instance. FirstPersonHands builds a first-person arm rig
 * once in Initialize, then in each LateUpdate poses both arms, mirrors finger animation from the
 * right hand to the left, and places the flashlight. ImportedGhostCharacter loads a ghost model
 * from Resources and strips it down to a visual, and CrouchPose bends an animated skeleton's legs
 * with IK. CrouchPose needs Initialize first, then RestoreBeforeAnimation before animation and
 * Apply after it each frame. The serializable classes hold electrical, equipment and cooperative
 * state, which ElectricalPresentation copies onto bulbs, fuses and levers every frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Hauntfall
{
    // First-person arms built from the investigator body's arm rig, posed
    // procedurally every frame after animation, with a handheld flashlight
    // held in the left hand and the current equipment attached to the right.
    [DefaultExecutionOrder(450)]
    public sealed class FirstPersonHands : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// The finger lists are parallel by index: each left bone sits beside its right-hand
        /// counterpart, and the rest lists hold the local rotations captured in Initialize.
        /// </summary>
        readonly List<Transform> leftFingers=new List<Transform>();
        readonly List<Transform> rightFingers=new List<Transform>();
        readonly List<Quaternion> leftRest=new List<Quaternion>();
        readonly List<Quaternion> rightRest=new List<Quaternion>();
        /// <summary>
        /// rig is the equipment transform passed to Initialize, reparented under the right hand.
        /// </summary>
        Transform rightUpper,rightLower,leftUpper,leftLower,rig;
        GameObject arms,torch;
        /// <summary>
        /// last is the player position from the previous shown frame, used only to measure speed.
        /// </summary>
        Vector3 last;
        /// <summary>
        /// equip runs from 0 to 1 after each equipment change and starts at 1, so the hands begin
        /// settled.
        /// </summary>
        float motion,equip=1f;
        /// <summary>
        /// reach is set to 1 by Interact and falls back to 0 in about 0.31 seconds (1 / 3.2).
        /// </summary>
        float reach;
        Tool previous;
        int previousMask;
        public Animator Animator{get;private set;}
        public Transform RightHand{get;private set;}
        public Transform LeftHand{get;private set;}
        /// <summary>
        /// Must run before LateUpdate does anything, since LateUpdate returns while arms is null.
        /// Everything created here goes on layer 28, which the added point light alone is masked
        /// to.
        /// </summary>
        public void Initialize(Transform equipment)
        {
            rig=equipment;
            arms=Instantiate(Resources.Load<GameObject>("InvestigatorCharacters/FirstPersonArms"),transform,false);
            Animator=arms.GetComponent<Animator>();Animator.applyRootMotion=false;Animator.cullingMode=AnimatorCullingMode.AlwaysAnimate;
            RightHand=InvestigatorModel.Find(arms.transform,"Bip01 R Hand");LeftHand=InvestigatorModel.Find(arms.transform,"Bip01 L Hand");
            rightUpper=InvestigatorModel.Find(arms.transform,"Bip01 R UpperArm");rightLower=InvestigatorModel.Find(arms.transform,"Bip01 R Forearm");
            leftUpper=InvestigatorModel.Find(arms.transform,"Bip01 L UpperArm");leftLower=InvestigatorModel.Find(arms.transform,"Bip01 L Forearm");
            // Fixed 8-unit bounds around the mesh root stop culling from following the animated
            // pose, which the procedural posing moves anyway.
            foreach(Renderer renderer in arms.GetComponentsInChildren<Renderer>(true)){renderer.shadowCastingMode=ShadowCastingMode.Off;renderer.receiveShadows=false;if(renderer is SkinnedMeshRenderer skinned)skinned.localBounds=new Bounds(Vector3.zero,Vector3.one*8);}
            // Each left finger bone is paired with the right bone whose name has " L " replaced by
            // " R ". Bones without a match are skipped, so all four lists keep the same length.
            foreach(Transform source in LeftHand.GetComponentsInChildren<Transform>())if(source.name.Contains("Finger")){Transform mirrored=InvestigatorModel.Find(RightHand,source.name.Replace(" L "," R "));if(mirrored!=null){leftFingers.Add(source);rightFingers.Add(mirrored);leftRest.Add(source.localRotation);rightRest.Add(mirrored.localRotation);}}
            foreach(Transform child in arms.GetComponentsInChildren<Transform>(true))child.gameObject.layer=28;
            foreach(Transform child in equipment.GetComponentsInChildren<Transform>(true))child.gameObject.layer=28;
            Light reflected=new GameObject("First person reflected light").AddComponent<Light>();reflected.transform.SetParent(transform,false);
            // A cullingMask of 1<<28 means this dim light touches only the arms, equipment and
            // flashlight.
            reflected.transform.localPosition=new Vector3(0,-.1f,.03f);reflected.type=LightType.Point;reflected.range=1.5f;reflected.intensity=.4f;reflected.color=new Color(.62f,.69f,.76f);reflected.cullingMask=1<<28;reflected.shadows=LightShadows.None;
            // LateUpdate reads this offset and rotation back to compute the wrist target, so
            // changing them here also moves where the grip lands.
            rig.SetParent(RightHand,false);rig.localPosition=new Vector3(-.075f,.025f,0);rig.localRotation=Quaternion.Euler(0,0,90);
            torch=new GameObject("Handheld investigator flashlight");torch.transform.SetParent(transform,false);
            Material silver=House.Mat("Flashlight anodised aluminium",new Color(.035f,.042f,.045f));silver.SetFloat("_Metallic",.8f);silver.SetFloat("_Glossiness",.42f);
            // Each Vector3 is radius, length and forward offset. A Unity cylinder is 2 units tall,
            // so y*0.5 gives the length; rotating 90 degrees on X lays it along Z. The collider is
            // disabled before the deferred Destroy so it does nothing for the rest of the frame.
            foreach(Vector3 part in new[]{new Vector3(.023f,.15f,0),new Vector3(.035f,.037f,.088f),new Vector3(.038f,.012f,.112f)}){GameObject piece=GameObject.CreatePrimitive(PrimitiveType.Cylinder);piece.transform.SetParent(torch.transform,false);piece.transform.localPosition=new Vector3(0,0,part.z);piece.transform.localRotation=Quaternion.Euler(90,0,0);piece.transform.localScale=new Vector3(part.x*2,part.y*.5f,part.x*2);piece.GetComponent<Collider>().enabled=false;Destroy(piece.GetComponent<Collider>());Renderer r=piece.GetComponent<Renderer>();r.sharedMaterial=silver;r.shadowCastingMode=ShadowCastingMode.Off;r.receiveShadows=false;}
            foreach(Transform child in torch.GetComponentsInChildren<Transform>(true))child.gameObject.layer=28;
            // A thin lens disc caps the front of the flashlight body.
            GameObject lens=House.Box("Flashlight lens",Vector3.zero,new Vector3(.041f,.041f,.002f),House.Mat("Flashlight reflector",new Color(.38f,.42f,.43f),.15f));lens.layer=28;lens.transform.SetParent(torch.transform,false);lens.transform.localPosition=new Vector3(0,0,.119f);lens.GetComponent<Renderer>().shadowCastingMode=ShadowCastingMode.Off;
        }
        /// <summary>
        /// The extra push is applied in LateUpdate: 0.09 forward with a tool, 0.15 without.
        /// </summary>
        public void Interact()
        {
            reach=1;
        }
        /// <summary>
        /// Targets are in this object's local space. Each bone is moved outright to its point and
        /// then turned so its child aims at the next point, so bone lengths are not kept.
        /// </summary>
        void Pose(Transform upper,Transform lower,Transform hand,Vector3 shoulder,Vector3 elbow,Vector3 wrist,Quaternion handRotation)
        {
            upper.position=transform.TransformPoint(shoulder);
            upper.rotation=Quaternion.FromToRotation(lower.position-upper.position,transform.TransformPoint(elbow)-upper.position)*upper.rotation;
            lower.position=transform.TransformPoint(elbow);
            lower.rotation=Quaternion.FromToRotation(hand.position-lower.position,transform.TransformPoint(wrist)-lower.position)*lower.rotation;
            hand.position=transform.TransformPoint(wrist);hand.rotation=transform.rotation*handRotation;
        }
        void LateUpdate()
        {
            HauntGame game=HauntGame.Instance;
            if(game==null||arms==null)return;
            // The flashlight stays hidden while the Journal or the RitualKit is held.
            bool show=game.Playing&&!game.GhostRole&&!game.PlayerDead&&!game.LocalPossessed;arms.SetActive(show);torch.SetActive(show&&(!game.LocalHasTool||(game.Tool!=Tool.Journal&&game.Tool!=Tool.RitualKit)));
            if(!show)return;
            Vector3 delta=game.PlayerPosition-last;last=game.PlayerPosition;
            // A move of 1 unit or more in one frame counts as zero speed. Example: 0.05 in 0.016 s
            // gives about 3.1, clamped to a motion target of 1.
            float speed=delta.magnitude<1?delta.magnitude/Mathf.Max(.001f,Time.deltaTime):0;
            motion=Mathf.Lerp(motion,Mathf.Clamp01(speed/3),Time.deltaTime*8);
            int mask=game.LocalEquipmentMask;
            // Tracking the mask as well as the tool restarts the settle when the equipment changes
            // under the same tool.
            if(previous!=game.Tool||previousMask!=mask)
            {
                // Changing equipment swaps the attached object, so the hands
                // settle to it instead of snapping.
                equip=0;previous=game.Tool;previousMask=mask;
            }
            // At 4.5 per second the settle takes about 0.22 seconds.
            equip=Mathf.MoveTowards(equip,1,Time.deltaTime*4.5f);
            reach=Mathf.MoveTowards(reach,0,Time.deltaTime*3.2f);
            // settle is 0 at both ends and peaks at 0.15 when equip is 0.5, so the hand dips and
            // returns. bob is at most 0.008, scaled by motion, at 10 or 7 radians per second
            // depending on LocalSprint.
            float settle=Mathf.Sin(equip*Mathf.PI)*.15f;float bob=Mathf.Sin(Time.time*(game.LocalSprint<100?10:7))*.008f*motion;
            Vector3 right=new Vector3(.27f,-.29f-settle+bob,.52f+reach*.09f);
            // With nothing held, the right hand drops lower and nearer the body.
            if(!game.LocalHasTool)right=new Vector3(.29f,-.52f,.32f+reach*.15f);
            // Keep the right grip at this local offset while allowing the
            // manually posed hand to point in the equipment's own direction.
            Quaternion correction=Quaternion.Euler(-10,-12,-6)*Quaternion.Inverse(rig.localRotation);
            // Subtracting the rotated rig offset places the wrist so the equipment itself, not the
            // wrist, ends up at the right target.
            Pose(rightUpper,rightLower,RightHand,new Vector3(.46f,-.31f,-.04f),new Vector3(.43f,-.48f,.25f),right-correction*rig.localPosition,correction);
            bool torchStowed=game.LocalHasTool&&(game.Tool==Tool.Journal||game.Tool==Tool.RitualKit);
            // The left bob is negated so the two hands move opposite ways. When the flashlight is
            // stowed, the left hand moves toward the centre.
            Vector3 left=torchStowed?new Vector3(.12f,-.36f+bob,.5f):new Vector3(-.24f,-.31f-bob,.43f);
            for(int i=0;i<leftFingers.Count;i++)
            {
                // Mirror the animation's local rotational delta, not the
                // absolute local angle. Copying raw Mecanim Euler values makes
                // both first-person hands sweep downward together.
                Quaternion turn=Quaternion.Inverse(rightRest[i])*rightFingers[i].localRotation;
                // Negating y and z mirrors the right finger's change across the local X plane.
                // Without the rest rotations, the left fingers would copy raw angles instead of
                // the gesture.
                leftFingers[i].localRotation=leftRest[i]*new Quaternion(turn.x,-turn.y,-turn.z,turn.w);
            }
            Pose(leftUpper,leftLower,LeftHand,new Vector3(-.46f,-.3f,-.04f),new Vector3(-.39f,-.49f,.2f),left,Quaternion.Euler(0,170,-85));
            // The flashlight body follows the left hand target with a small fixed offset and tilt.
            torch.transform.localPosition=left+new Vector3(.015f,.025f,.045f);torch.transform.localRotation=Quaternion.Euler(-4,3,0);
            // The game's flashlight is placed 0.12 ahead of the flashlight body, or at a fixed
            // spot when it is stowed.
            game.LocalFlashlight.transform.localPosition=torchStowed?new Vector3(.18f,-.15f,.05f):torch.transform.localPosition+Vector3.forward*.12f;
        }
    }
    /// <summary>
    /// Ready needs both Model and Controller. Scale is kept at 0.01 or more in the inspector.
    /// </summary>
    [CreateAssetMenu(menuName="Hauntfall/Imported ghost character")]
    public sealed class GhostCharacterAsset : UnityEngine.ScriptableObject
    {
        public GameObject Model;
        public RuntimeAnimatorController Controller;
        [Min(.01f)]public float Scale=1;
        public Vector3 PositionOffset;
        public Vector3 RotationOffset;
        [TextArea]public string Attribution;
        public bool Ready=>Model!=null&&Controller!=null;
    }
    public static class ImportedGhostCharacter
    {
        /// <summary>
        /// Loads by the enum's name under GhostCharacters. The Default asset is used only when no
        /// asset of that name exists; a named asset that is not Ready returns null without falling
        /// back.
        /// </summary>
        public static GameObject Create(GhostKind appearance)
        {
            GhostCharacterAsset asset=Resources.Load<GhostCharacterAsset>("GhostCharacters/"+appearance);
            // Every ghost kind without its own asset falls back to the default character.
            if(asset==null)asset=Resources.Load<GhostCharacterAsset>("GhostCharacters/Default");
            if(asset==null||!asset.Ready)return null;
            GameObject root=new GameObject("Ghost / imported character / "+asset.Model.name);
            // The "Locomotion facing" node sits between the root and the model, so the asset's
            // offsets stay on the model while ImportedGhostMotion turns this node.
            Transform facing=new GameObject("Locomotion facing").transform;facing.SetParent(root.transform,false);
            GameObject model=UnityEngine.Object.Instantiate(asset.Model,facing,false);
            model.transform.localPosition=asset.PositionOffset;model.transform.localRotation=Quaternion.Euler(asset.RotationOffset);model.transform.localScale=Vector3.one*asset.Scale;
            // Colliders, rigidbodies, cameras and audio in the model are switched off, leaving it
            // purely visual.
            foreach(Collider collider in model.GetComponentsInChildren<Collider>(true)){collider.enabled=false;UnityEngine.Object.Destroy(collider);}
            foreach(Rigidbody body in model.GetComponentsInChildren<Rigidbody>(true)){body.isKinematic=true;body.detectCollisions=false;}
            foreach(Camera camera in model.GetComponentsInChildren<Camera>(true))camera.enabled=false;
            foreach(AudioSource audio in model.GetComponentsInChildren<AudioSource>(true))audio.enabled=false;
            // Models without an Animator get one so the asset's controller can still drive them.
            Animator animator=model.GetComponent<Animator>();if(animator==null)animator=model.AddComponent<Animator>();
            animator.runtimeAnimatorController=asset.Controller;animator.applyRootMotion=false;animator.cullingMode=AnimatorCullingMode.AlwaysAnimate;
            ImportedGhostMotion motion=root.AddComponent<ImportedGhostMotion>();motion.Initialize(animator,facing);return root;
        }
    }
    public static class GhostModel
    {
        /// <summary>
        /// Callers get an object or an exception, never null.
        /// </summary>
        public static GameObject Create(GhostKind appearance)=>ImportedGhostCharacter.Create(appearance)??throw new InvalidOperationException("A licensed imported ghost character must be installed in Resources/GhostCharacters/Default.");
    }
    // Knee and foot IK applied over the animated pose, so crouching lowers
    // the body while the feet keep their ground contact.
    public sealed class CrouchPose
    {
        Transform hips,leftThigh,leftCalf,leftFoot,rightThigh,rightCalf,rightFoot,spine;
        float blend;
        /// <summary>
        /// affected, positions and rotations are parallel arrays. applied records whether a
        /// snapshot is waiting to be restored.
        /// </summary>
        Transform[] affected;Vector3[]positions;Quaternion[]rotations;bool applied;
        public void RestoreBeforeAnimation()
        {
            // Restore only this body's previous result, so the hips cannot
            // carry the crouch downward on successive frames and make the
            // feet glide.
            if(!applied)return;
            // Missing bones stay null in affected and are skipped both here and when saving.
            for(int i=0;i<affected.Length;i++)if(affected[i]!=null){affected[i].localPosition=positions[i];affected[i].localRotation=rotations[i];}
            applied=false;
        }
        /// <summary>
        /// Bones not found stay null. Apply returns early if the hips or either foot is missing,
        /// and Leg skips a leg with any missing bone.
        /// </summary>
        public void Initialize(Transform root)
        {
            hips=InvestigatorModel.Find(root,"Bip01 Pelvis");spine=InvestigatorModel.Find(root,"Bip01 Spine1");
            leftThigh=InvestigatorModel.Find(root,"Bip01 L Thigh");leftCalf=InvestigatorModel.Find(root,"Bip01 L Calf");leftFoot=InvestigatorModel.Find(root,"Bip01 L Foot");
            rightThigh=InvestigatorModel.Find(root,"Bip01 R Thigh");rightCalf=InvestigatorModel.Find(root,"Bip01 R Calf");rightFoot=InvestigatorModel.Find(root,"Bip01 R Foot");
            affected=new[]{hips,leftThigh,leftCalf,leftFoot,rightThigh,rightCalf,rightFoot,spine};positions=new Vector3[affected.Length];rotations=new Quaternion[affected.Length];
        }
        /// <summary>
        /// target and rotation are the foot's saved world position and rotation. forward chooses
        /// which way the knee bends.
        /// </summary>
        static void Leg(Transform upper,Transform lower,Transform foot,Vector3 target,Quaternion rotation,Vector3 forward)
        {
            if(upper==null||lower==null||foot==null)return;
            // Two-bone IK keeps both the hip and ankle fixed while the knee and
            // thigh swing. Simply rotating the thigh towards the floor is not
            // allowed to move the foot back onto the ground plane.
            float thigh=Vector3.Distance(upper.position,lower.position),calf=Vector3.Distance(lower.position,foot.position);
            // Clamping to 0.05 up to thigh+calf-0.005 keeps the triangle solvable. Example: thigh
            // and calf 0.45 with a target 0.5 away give alongAxis 0.25 and sideOffset about 0.374.
            Vector3 axis=target-upper.position;float length=Mathf.Clamp(axis.magnitude,.05f,thigh+calf-.005f);Vector3 direction=axis.normalized;
            float alongAxis=(thigh*thigh-calf*calf+length*length)/(2*length);
            float sideOffset=Mathf.Sqrt(Mathf.Max(0,thigh*thigh-alongAxis*alongAxis));

            // The knee bulges along forward with its component on the hip-to-foot axis removed.
            Vector3 side=Vector3.ProjectOnPlane(forward,direction).normalized;
            Vector3 kneeBefore=upper.position+direction*alongAxis+side*sideOffset;
            upper.rotation=Quaternion.FromToRotation(lower.position-upper.position,kneeBefore-upper.position)*upper.rotation;
            // The calf is aimed after the thigh, since turning the thigh has just moved the knee.
            lower.rotation=Quaternion.FromToRotation(foot.position-lower.position,target-lower.position)*lower.rotation;
            foot.rotation=rotation;
        }
        public void Apply(bool crouched,Transform root,float dt)
        {
            // At 6 per second, entering or leaving a crouch takes about 0.17 seconds. The early
            // return below also covers standing, so no snapshot is taken.
            blend=Mathf.MoveTowards(blend,crouched?1:0,dt*6);
            if(hips==null||leftFoot==null||rightFoot==null||blend<=0)return;
            // The snapshot is taken after animation and before any change, which is what
            // RestoreBeforeAnimation puts back.
            for(int i=0;i<affected.Length;i++)if(affected[i]!=null){positions[i]=affected[i].localPosition;rotations[i]=affected[i].localRotation;}applied=true;
            // Existing floor contacts are captured before pelvis/spine motion.
            // IK therefore changes only the legs' joints, keeping the feet at
            // their animated positions.
            Vector3 pinLeft=leftFoot.position,pinRight=rightFoot.position;
            Quaternion leftRotation=leftFoot.rotation,rightRotation=rightFoot.rotation;
            // A modest lowering: the body drops without the feet leaving the floor.
            hips.position-=Vector3.up*.46f*blend;
            Leg(leftThigh,leftCalf,leftFoot,pinLeft,leftRotation,root.forward);
            Leg(rightThigh,rightCalf,rightFoot,pinRight,rightRotation,root.forward);
            // The upper spine pitches forward up to 11 degrees about the body's right axis.
            if(spine!=null)spine.rotation=Quaternion.AngleAxis(11*blend,root.right)*spine.rotation;
        }
    }
    public sealed class DeceptionAudio:UnityEngine.MonoBehaviour
    {
        Vector3 position;int step;float next;
        /// <summary>
        /// Each call spawns a self-destroying object that plays five steps at the given point.
        /// </summary>
        public static void Steps(Vector3 point)
        {
            var sound=new GameObject("False spectral footsteps").AddComponent<DeceptionAudio>();sound.position=point;sound.next=Time.time;
        }
        public static void Call(Vector3 point){HouseSoundscape.OneShot(HouseSoundscape.Clip("Manifest"),point+Vector3.up*1.45f,.25f,12,.97f);}
        void Update()
        {
            if(Time.time<next)return;next=Time.time+.48f;
            // Steps alternate 0.18 to the left and right of the point and play 0.48 seconds apart.
            HouseSoundscape.OneShot(HouseSoundscape.Step(position,step),position+Vector3.up*.1f+Vector3.right*(step%2==0?-.18f:.18f),.26f,12,1);
            // The object is destroyed after the fifth step.
            if(++step>=5)Destroy(gameObject);
        }
    }
    public sealed class HouseInteractable:MonoBehaviour
    {
        public HouseUse Kind;public int Id;
        /// <summary>
        /// Kind and Id live on the root, but the trigger box is on a child on layer 26.
        /// </summary>
        public static HouseInteractable Add(GameObject root,HouseUse kind,int id,Vector3 center,Vector3 size)
        {
            HouseInteractable interactable=root.AddComponent<HouseInteractable>();interactable.Kind=kind;interactable.Id=id;
            GameObject target=new GameObject("Interaction target"){layer=26};target.transform.SetParent(root.transform,false);
            var collider=target.AddComponent<BoxCollider>();collider.isTrigger=true;collider.center=center;collider.size=size;return interactable;
        }
    }
    // Serializable state of the house's electrical system and its spare fuses.
    [Serializable]public sealed class SpareFuse{public int id;public Vector3 position;public int owner=-1;}
    [Serializable]public sealed class ElectricalState
    {
        /// <summary>
        /// rooms is a bitmask with one bit per switch index. Its default of 37 sets bits 0, 2 and
        /// 5. A fuse owner of -1 means no one is holding it.
        /// </summary>
        public bool mainOn=true,blown;public int rooms=37;public float repair;public int flames=-1,repairPeer=-1;public SpareFuse[]fuses;
    }
    public sealed class ElectricalPresentation:MonoBehaviour
    {
        public static void PlaySound(string kind,Vector3 point)
        {
            // "fuseBlow" uses the slam clip with the largest values (0.38 and 18). "snuff" uses a
            // whisper and any other kind uses the latch. Only "powerRestore" plays at 0.92 rather
            // than 1.12.
            HouseSoundscape.OneShot(kind=="snuff"?HouseSoundscape.Clip("Whisper"):kind=="fuseBlow"?DoorAudio.SlamClip:DoorAudio.LatchClip,point,kind=="fuseBlow"?.38f:kind=="snuff"?.1f:.17f,kind=="fuseBlow"?18:8,kind=="powerRestore"?.92f:1.12f);
        }
        void Update()
        {
            HauntGame g=HauntGame.Instance;if(g==null||g.Electrical==null)return;
            foreach(var pair in g.House.Bulbs)
            {
                // Each bulb's emission is set from the lighting state of its room key.
                bool lit=g.RoomLightOn(pair.Key);pair.Value.material.SetColor("_EmissionColor",lit?new Color(.5f,.32f,.15f):Color.black);
            }
            for(int i=0;i<g.House.FuseViews.Count;i++)
            {
                // Fuse views and fuse state are matched by index. A view with no matching state
                // stays visible.
                SpareFuse f=g.Electrical.fuses!=null&&i<g.Electrical.fuses.Length?g.Electrical.fuses[i]:null;
                // A view shows only while its fuse is unowned and is moved to the stored position.
                GameObject view=g.House.FuseViews[i];view.SetActive(f==null||f.owner==-1);if(f!=null)view.transform.position=f.position;
            }
            if(g.House.PanelCore!=null)g.House.PanelCore.sharedMaterial.color=g.Electrical.blown?new Color(.055f,.035f,.02f):new Color(.66f,.63f,.5f);
            // The lever angle flips between -28 and 28 degrees with HousePower.
            if(g.House.PanelLever!=null)g.House.PanelLever.localRotation=Quaternion.Euler(g.HousePower?-28:28,0,0);
            // Each switch lever reads the bit of rooms at its key.
            foreach(var pair in g.House.SwitchLevers)pair.Value.localRotation=Quaternion.Euler((g.Electrical.rooms&(1<<pair.Key))!=0?-18:18,0,0);
        }
    }
    [Serializable]public sealed class WorldEquipment
    {
        /// <summary>
        /// holder starts at -1.
        /// </summary>
        public int id,tool,placedBy,holder=-1,water=3;public bool deployed;public Vector3 position;public Quaternion rotation=Quaternion.identity;
    }
    public sealed class EquipmentView:MonoBehaviour
    {
        public int Id;public Rigidbody Body;
    }
    // Progress of the optional cooperative procedures.
    [Serializable]public sealed class CooperativeState
    {
        public bool surveyDone,bindingDone,campLive,fieldLive,lowerLive,upperLive;
        public float survey,binding,relayCharge,relayLeft,groundCharge,groundLeft;
    }
}
