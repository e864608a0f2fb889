/*
 * Gives the ghost player its view of the house: a green light mounted on the camera with brighter
 * green ambient while night vision is on, and thermal silhouettes at the positions of heat
 * contacts. Awake saves the scene's ambient colors and builds the thermal material and the light,
 * which needs HauntGame.Instance and its camera to exist already. LateUpdate switches both effects
 * each frame. OnDestroy restores the saved ambient colors and destroys everything this component
 * created.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hauntfall
{
    /// <summary>
    /// Order 500 makes LateUpdate run after scripts at the default order.
    /// </summary>
    [DefaultExecutionOrder(500)]
    public sealed class SpectralVision : MonoBehaviour
    {
        readonly List<GameObject> silhouettes = new List<GameObject>();
        /// <summary>
        /// lit holds the ambient state last applied, so RenderSettings change only when vision
        /// toggles.
        /// </summary>
        Color sky, equator, ground; bool lit; Material thermal; Light nightLight;
        void Awake() { sky = RenderSettings.ambientSkyColor; equator = RenderSettings.ambientEquatorColor; ground = RenderSettings.ambientGroundColor; thermal = new Material(Resources.Load<Shader>("ThermalPresence")); nightLight = new GameObject("Ghost night vision illumination").AddComponent<Light>(); nightLight.transform.SetParent(HauntGame.Instance.ViewCamera.transform, false); nightLight.type = LightType.Point; nightLight.range = 24; nightLight.intensity = 1.8f; nightLight.color = new Color(.38f, .78f, .43f); nightLight.shadows = LightShadows.Soft; nightLight.shadowBias = .03f; nightLight.enabled = false; }

        void LateUpdate()
        {
            HauntGame g = HauntGame.Instance; if (g == null) return; g.UpdateDoorPhasing();
            bool ghostVision = g.Playing && g.GhostRole && g.Phase != Phase.Finished && g.NightVision;
            nightLight.enabled = ghostVision;
            if (ghostVision != lit) { lit = ghostVision; RenderSettings.ambientSkyColor = lit ? new Color(.38f, .50f, .35f) : sky; RenderSettings.ambientEquatorColor = lit ? new Color(.27f, .38f, .24f) : equator; RenderSettings.ambientGroundColor = lit ? new Color(.15f, .23f, .13f) : ground; }
            // A host or offline game computes contacts itself, while a non-host network client
            // uses the contacts it received. Outside ghost play the array is empty, which hides
            // every silhouette.
            Vector3[] contacts = g.Playing && g.GhostRole && g.Phase != Phase.Finished ? (g.Net.InMatch && !g.Net.IsHost ? g.NetworkHeatContacts : g.HeatContacts()) : new Vector3[0];
            // The pool grows to match the contact count and never shrinks; spare silhouettes are
            // deactivated below.
            while (silhouettes.Count < contacts.Length)
            {
                // Root motion is off so the model stays at the contact position set below.
                GameObject model = Object.Instantiate(InvestigatorModel.Library.Models[1]); model.name = "Heat silhouette / ghost-only pulse"; model.layer = 26; Animator animator = model.GetComponent<Animator>() ?? model.AddComponent<Animator>(); animator.runtimeAnimatorController = InvestigatorModel.Library.Controllers[1]; animator.applyRootMotion = false;
                foreach (Collider collider in model.GetComponentsInChildren<Collider>(true)) { collider.enabled = false; Object.Destroy(collider); }
                // All renderers share the single thermal material, so OnDestroy destroys it once.
                foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true)) { Material[] materials = renderer.sharedMaterials; for (int i = 0; i < materials.Length; i++) materials[i] = thermal; renderer.sharedMaterials = materials; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false; }
                silhouettes.Add(model);
            }
            for (int i = 0; i < silhouettes.Count; i++) { silhouettes[i].SetActive(i < contacts.Length); if (i < contacts.Length) silhouettes[i].transform.position = contacts[i]; }
        }
        void OnDestroy() { RenderSettings.ambientSkyColor = sky; RenderSettings.ambientEquatorColor = equator; RenderSettings.ambientGroundColor = ground; foreach (GameObject model in silhouettes) if (model != null) Object.Destroy(model); if (thermal != null) Object.Destroy(thermal); if (nightLight != null) Object.Destroy(nightLight.gameObject); }
    }
}
