// Stand-in for the Unity project's Resources folder (and the engine's built-in resources): blank placeholders,
// registered under the paths the game loads. Nothing here is art: shaders and materials are names over the
// Standard shader, audio clips are one silent second, models are untextured boxes on the bones the game looks up,
// controllers are empty, and the libraries hold only the ids and slots the game's code asks for.
using System;
using System.Collections.Generic;
using Hauntfall;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace UnityPlayer
{
    static class Placeholders
    {
        internal static void Register()
        {
            // Shaders loaded by name (Resources.Load<Shader>).
            foreach (string name in new[] { "BreathVapor", "CandleFlame", "Diagnostics/OcclusionMarker", "Diagnostics/PossessionTV",
                "PracticalGlass", "ScareApparition", "ThermalPresence", "WorldText", "WorldTextLit" })
                Resources.Register(name, NamedShader(name));

            // Materials loaded by name.
            foreach (string name in new[] { "RuntimeSurface", "HouseArt/AgedCeiling", "HouseArt/PaintedCornice" })
                Resources.Register(name, Blank(Leaf(name)));

            // Silent one-second mono clips: door foley and the house soundscape (HouseSoundscape.Clip, Step).
            var clips = new List<string> { "Audio/Doors/CreakOpen", "Audio/Doors/CreakClose", "Audio/Doors/Latch", "Audio/Doors/Slam" };
            foreach (string name in new[] { "Interior", "Exterior", "Timber0", "Timber1", "Timber2", "Knock", "Radio", "Presence", "Whisper", "Manifest" })
                clips.Add("Audio/House/" + name);
            foreach (string floor in new[] { "wood", "concrete", "grass" })
                for (int i = 0; i < 4; i++) clips.Add("Audio/House/Step_" + floor + i);
            foreach (string path in clips)
                Resources.Register(path, AudioClip.Create(Leaf(path), 44100, 1, 44100, false, null));

            // Built-in font and the packaged development app id (Steam's public development app).
            Resources.Register("LegacyRuntime.ttf", NamedFont("LegacyRuntime"));
            Resources.Register("SteamDevelopmentAppId", new TextAsset("480") { name = "SteamDevelopmentAppId" });

            // Environment art: the six surface materials, one box per furniture id the house places, and the post-processing resources.
            var art = ScriptableObject.CreateInstance<EnvironmentArtLibrary>(); art.name = "Library";
            art.Floor = Blank("Floor"); art.Wallpaper = Blank("Wallpaper"); art.Wood = Blank("Wood");
            art.Fabric = Blank("Fabric"); art.Tile = Blank("Tile"); art.Plaster = Blank("Plaster");
            art.Ids = new[] { "gothic_coffee_table", "antique_ceramic_vase_01", "Rockingchair_01", "vintage_oil_lamp", "vintage_day_bed",
                "vintage_cabinet_01", "wooden_bookshelf_worn", "sofa_03", "fancy_picture_frame_01", "book_encyclopedia_set_01" };
            art.Furniture = Array.ConvertAll(art.Ids, id => { GameObject model = Prefab(id); Box(model.transform, id, Vector3.zero, Vector3.one, Blank(id)); return model; });
            art.PostProcessing = ScriptableObject.CreateInstance<PostProcessResources>(); art.PostProcessing.name = "PostProcessResources";
            Resources.Register("HouseArt/Library", art);

            // Investigators: the menu offers four field investigators (indices 0-3), each a box figure with an empty controller.
            var team = ScriptableObject.CreateInstance<InvestigatorCharacterLibrary>(); team.name = "Library";
            team.Names = new[] { "Investigator 1", "Investigator 2", "Investigator 3", "Investigator 4" };
            team.Models = Array.ConvertAll(team.Names, n => Figure(n));
            team.Controllers = Array.ConvertAll(team.Names, n => EmptyController(n));
            team.Attribution = "";
            Resources.Register("InvestigatorCharacters/Library", team);

            // First-person arms: the arm chains FirstPersonHands poses, with the Animator it reads.
            GameObject arms = Prefab("FirstPersonArms"); Arms(arms.transform, Blank("FirstPersonArms"));
            arms.AddComponent<Animator>().runtimeAnimatorController = EmptyController("FirstPersonArms");
            Resources.Register("InvestigatorCharacters/FirstPersonArms", arms);

            // Ghost: every appearance falls back to GhostCharacters/Default (ImportedGhostCharacter.Create).
            var ghost = ScriptableObject.CreateInstance<GhostCharacterAsset>(); ghost.name = "Default";
            ghost.Model = Figure("Ghost"); ghost.Controller = EmptyController("Ghost"); ghost.Attribution = "";
            Resources.Register("GhostCharacters/Default", ghost);

            // The menu's Banshee sculpt preview ("rig pending"): one unrigged box, instantiated as it is.
            GameObject sculpt = Prefab("Banshee"); Box(sculpt.transform, "Banshee", new Vector3(0, .9f, 0), new Vector3(.5f, 1.8f, .35f), Blank("Banshee"));
            Resources.Register("GhostSculpts/Banshee", sculpt);
        }

        static string Leaf(string path) { int slash = path.LastIndexOf('/'); return slash < 0 ? path : path.Substring(slash + 1); }

        static Shader NamedShader(string name) { return new Shader(name); }
        static Font NamedFont(string name) { return new Font(name); }
        static RuntimeAnimatorController EmptyController(string name) { return new RuntimeAnimatorController { name = name }; }

        // A blank material: the Standard shader, nothing set.
        static Material Blank(string name) { return new Material(Shader.Find("Standard")) { name = name }; }

        // A prefab root: an asset, outside the scene until the game instantiates it.
        static GameObject Prefab(string name) { GameObject go = new GameObject(name); go.MakeAsset(); return go; }

        static Transform Bone(Transform parent, string name, Vector3 localPosition)
        {
            var bone = new GameObject(name).transform; bone.SetParent(parent, false); bone.localPosition = localPosition; return bone;
        }

        // An untextured unit-cube mesh under parent, no collider.
        static void Box(Transform parent, string name, Vector3 center, Vector3 size, Material material)
        {
            var box = new GameObject(name); box.transform.SetParent(parent, false);
            box.transform.localPosition = center; box.transform.localScale = size;
            box.AddComponent<MeshFilter>().sharedMesh = Mesh.CreatePrimitiveMesh(PrimitiveType.Cube);
            box.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        // A box per segment, from a bone to its child bone's offset.
        static Transform Segment(Transform parent, string name, Vector3 localPosition, Vector3 toChild, float width, Material material)
        {
            Transform bone = Bone(parent, name, localPosition);
            Vector3 size = new Vector3(Mathf.Max(width, Mathf.Abs(toChild.x)), Mathf.Max(width, Mathf.Abs(toChild.y)), Mathf.Max(width, Mathf.Abs(toChild.z)));
            Box(bone, "Box", toChild * .5f, size, material);
            return bone;
        }

        // Arm chains: upper arm, forearm, hand, each side; shoulders at +-0.2 m.
        static void Arms(Transform parent, Material material)
        {
            foreach (string side in new[] { "L", "R" })
            {
                float x = side == "L" ? -.2f : .2f;
                Transform upper = Segment(parent, "Bip01 " + side + " UpperArm", new Vector3(x, 0, 0), new Vector3(0, -.28f, 0), .09f, material);
                Transform fore = Segment(upper, "Bip01 " + side + " Forearm", new Vector3(0, -.28f, 0), new Vector3(0, -.25f, 0), .08f, material);
                Segment(fore, "Bip01 " + side + " Hand", new Vector3(0, -.25f, 0), new Vector3(0, -.1f, 0), .07f, material);
            }
        }

        // A standing box figure (about 1.8 m, feet at the root) with an Animator and no controller, as an imported model arrives;
        // bones named as the game looks them up: pelvis, spine, head, arms, and thigh/calf/foot legs.
        static GameObject Figure(string name)
        {
            GameObject root = Prefab(name); Material material = Blank(name);
            Transform pelvis = Segment(root.transform, "Bip01 Pelvis", new Vector3(0, .95f, 0), new Vector3(0, .25f, 0), .3f, material);
            Transform spine = Segment(pelvis, "Bip01 Spine1", new Vector3(0, .25f, 0), new Vector3(0, .3f, 0), .34f, material);
            Segment(spine, "Bip01 Head", new Vector3(0, .4f, 0), new Vector3(0, .24f, 0), .2f, material);
            var shoulders = Bone(spine, "Shoulders", new Vector3(0, .28f, 0)); Arms(shoulders, material);
            foreach (string side in new[] { "L", "R" })
            {
                float x = side == "L" ? -.1f : .1f;
                Transform thigh = Segment(pelvis, "Bip01 " + side + " Thigh", new Vector3(x, 0, 0), new Vector3(0, -.45f, 0), .13f, material);
                Transform calf = Segment(thigh, "Bip01 " + side + " Calf", new Vector3(0, -.45f, 0), new Vector3(0, -.42f, 0), .1f, material);
                Segment(calf, "Bip01 " + side + " Foot", new Vector3(0, -.42f, 0), new Vector3(0, -.08f, .2f), .09f, material);
            }
            root.AddComponent<Animator>();
            return root;
        }
    }
}
