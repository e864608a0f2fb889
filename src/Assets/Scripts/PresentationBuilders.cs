/*
 * Builds character bodies from collider-free primitives, recolors whole bodies for an echo look,
 * and animates limbs by child name. Echo switches CharacterMotion and InvestigatorAnimator into
 * their spectral modes. CharacterMotion only touches direct children whose names start with "Leg "
 * or "Arm ", or that match the spectral head name exactly, so parts must be named that way to
 * move.
 */
using System;
using UnityEngine;

namespace Hauntfall
{
    public static class CharacterModels
    {
        public static GameObject Part(Transform root, string name, PrimitiveType shape, Vector3 position,
            Vector3 scale, Material material)
        {
            GameObject part = GameObject.CreatePrimitive(shape);
            part.name = name;
            // The collider is disabled at once because Destroy only takes effect at the end of the
            // frame.
            part.GetComponent<Collider>().enabled = false;
            UnityEngine.Object.Destroy(part.GetComponent<Collider>());
            part.transform.SetParent(root, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            part.GetComponent<Renderer>().sharedMaterial = material;
            return part;
        }

        static GameObject Joint(Transform root, string name, Vector3 a, Vector3 b, float width, Material material)
        {
            // A capsule's height is twice its y scale, so half the distance makes it span from a
            // to b.
            GameObject part = Part(root, name, PrimitiveType.Capsule, (a + b) * 0.5f,
                new Vector3(width, Vector3.Distance(a, b) * 0.5f, width), material);
            part.transform.localRotation = Quaternion.FromToRotation(Vector3.up, b - a);
            return part;
        }

        public static GameObject Ghost()
        {
            return GhostModel.Create(GhostKind.Banshee);
        }

        public static GameObject Investigator(string name, int variation)
        {
            return InvestigatorModel.Create(name, variation);
        }

        public static void Echo(GameObject body, Material material)
        {
            Renderer[] renderers = body.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                // Every slot on every renderer, inactive children included, gets the single echo
                // material.
                Material[] materials = renderers[i].sharedMaterials;
                for (int slot = 0; slot < materials.Length; slot++)
                    materials[slot] = material;
                renderers[i].sharedMaterials = materials;
            }
            CharacterMotion motion = body.GetComponent<CharacterMotion>();
            if (motion != null) motion.Spectral = true;
            InvestigatorAnimator poses = body.GetComponent<InvestigatorAnimator>();
            if (poses != null) poses.Echo = true;
        }
    }

    // Swings legs and arms while the body moves and gives spectral bodies a
    // slowly drifting head tilt.
    public sealed class CharacterMotion : MonoBehaviour
    {
        public bool Spectral;
        Vector3 last;
        float travel;

        void LateUpdate()
        {
            Vector3 motion = transform.position - last;
            motion.y = 0f;
            // Horizontal steps under 0.00001 squared count as standing. A step of 2 units or more
            // in one frame is treated as standing too.
            bool moving = motion.sqrMagnitude > 0.00001f && motion.sqrMagnitude < 4f;
            // Spectral bodies keep their facing.
            if (moving && !Spectral)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(motion), Time.deltaTime * 8f);
            // The swing phase runs six times faster while moving.
            travel += (moving ? Time.deltaTime * 6f : Time.deltaTime);
            foreach (Transform piece in transform)
            {
                if (piece.name.StartsWith("Leg "))
                    piece.localRotation = Quaternion.Euler(moving
                        ? Mathf.Sin(travel + (piece.name.Contains("-1") ? Mathf.PI : 0f)) * 24f
                        : 0f, 0f, 0f);
                if (piece.name.StartsWith("Arm "))
                    piece.localRotation = Quaternion.Euler(moving
                        ? -Mathf.Sin(travel + (piece.name.Contains("-1") ? Mathf.PI : 0f)) * 15f
                        : 0f, 0f, 0f);
                if (Spectral && piece.name == "Head / unnatural tilt")
                    piece.localRotation = Quaternion.Euler(
                        8f + Mathf.Sin(Time.time * 0.7f) * 4f,
                        Mathf.Sin(Time.time * 0.4f) * 8f,
                        -12f + Mathf.Sin(Time.time * 0.8f) * 6f);
            }
            // Recorded after animating, so the next frame's step is measured from here. The first
            // frame measures from the origin.
            last = transform.position;
        }
    }
}
