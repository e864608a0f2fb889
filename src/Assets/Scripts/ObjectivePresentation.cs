/*
 * Builds four in-world objective stations and keeps their floating labels and status lamps in step
 * with the shared cooperative objective state. Start places the stations once. The first two get a
 * tripod instrument rig with a status lamp and a tool, the last two get a keepsake prop and no
 * lamp, and every station gets a text label parented under its root. Update then polls
 * HauntGame.Instance a few times a second to rewrite each label and tint the lamps. It relies on
 * Start having filled the labels and lamps arrays, which share the objective index.
 */
using UnityEngine;

namespace Hauntfall
{
    public sealed class ObjectivePresentation : MonoBehaviour
    {
        TextMesh[] labels;
        Renderer[] lamps;
        /// <summary>
        /// Time.time after which Update may refresh again, so text is rebuilt about every .15 s
        /// rather than every frame.
        /// </summary>
        float next;

        void Start()
        {
            labels = new TextMesh[4]; lamps = new Renderer[4];
            HauntGame g = HauntGame.Instance;
            // One painted-steel material is shared by every rig part, with its metallic and gloss
            // values set once here.
            Material apparatus = House.Mat("Field apparatus painted steel", new Color(.08f,.11f,.105f), 0);
            apparatus.SetFloat("_Metallic", .6f); apparatus.SetFloat("_Glossiness", .35f);
            for (int i = 0; i < 4; i++)
            {
                // Each station sits .75 units forward of its objective position, and every rig
                // part and label is offset from this point.
                Vector3 position = HauntGame.ObjectivePositions[i] + Vector3.forward * .75f;
                Transform root;
                // Indices 2 and 3 are the keepsake stations: the keepsake is picked by i - 2 (0 or
                // 1), and the null lamp makes Update skip tinting.
                if (i >= 2)
                {
                    HouseholdDressing.Keepsake(g.House, position, i - 2);
                    root = new GameObject(HauntGame.ObjectiveNames[i] + " instructions").transform;
                    lamps[i] = null;
                }
                else
                {
                    root = new GameObject(HauntGame.ObjectiveNames[i]).transform;
                    // The front legs are mirrored by side -1 and +1, placed .18 units out and
                    // rolled 14 degrees. The rear leg is tilted back by the same angle, so the
                    // three legs splay as a tripod under the console at .9.
                    foreach (float side in new[] { -1f, 1f })
                    {
                        GameObject leg = House.Box("Instrument tripod leg", position + new Vector3(side * .18f, .42f, 0), new Vector3(.035f, .84f, .035f), apparatus, true);
                        leg.transform.rotation = Quaternion.Euler(0, 0, -14f * side); leg.transform.SetParent(root, true);
                    }
                    GameObject rearLeg = House.Box("Instrument rear leg", position + new Vector3(0, .42f, .16f), new Vector3(.035f, .84f, .035f), apparatus, true);
                    rearLeg.transform.rotation = Quaternion.Euler(-14f, 0, 0); rearLeg.transform.SetParent(root, true);
                    HouseholdDressing.Part(root, "Worn field-console housing", position + Vector3.up * .9f, new Vector3(.62f, .18f, .38f), apparatus);
                    // Each lamp gets its own named material per index, so a color change in Update
                    // affects only that station.
                    GameObject lamp = House.Box("Instrument status lamp", position + new Vector3(.2f, 1f, .025f), new Vector3(.06f, .025f, .08f), House.Mat("Objective indicator " + i, new Color(.6f, .3f, .06f), .6f), false);
                    lamp.transform.SetParent(root, true); lamps[i] = lamp.GetComponent<Renderer>();
                    // Station 0 holds a spirit box and station 1 an EMF meter, tilted 45 degrees
                    // about the x axis above the console.
                    GameObject equipment = EquipmentModel.Create(i == 0 ? Tool.SpiritBox : Tool.EMFMeter);
                    equipment.transform.position = position + new Vector3(0, 1.04f, -.12f);
                    equipment.transform.rotation = Quaternion.Euler(45f, 0, 0); equipment.transform.SetParent(root, true);
                }
                // The label floats 1.38 units above the station point, clear of the console and
                // tool.
                TextMesh text = new GameObject("Live objective instructions").AddComponent<TextMesh>();
                text.transform.position = position + Vector3.up * 1.38f; text.characterSize = .018f; text.fontSize = 48;
                text.anchor = TextAnchor.MiddleCenter; text.alignment = TextAlignment.Center; text.color = new Color(.65f, .9f, .8f);
                WorldSign.Bind(text, false);
                text.transform.SetParent(root, true); labels[i] = text;
            }
        }

        void Update()
        {
            HauntGame g = HauntGame.Instance;
            if (g == null || labels == null || Time.time < next) return;
            next = Time.time + .15f;
            CooperativeState c = g.Objectives;
            for (int i = 0; i < 4; i++)
            {
                // Stations 0 and 1 share the survey flag and progress, and 2 and 3 share binding.
                // For example, station 1 records when fieldLive is set and either campLive is set
                // or relayLeft > 0, while station 3 needs upperLive and either lowerLive or
                // groundLeft > 0.
                bool done = i < 2 ? c.surveyDone : c.bindingDone;
                bool supporting = c.campLive || c.relayLeft > 0;
                bool ritual = c.lowerLive || c.groundLeft > 0;
                bool active = i < 2 ? supporting && c.fieldLive : ritual && c.upperLive;
                string carrier = i == 2 ? "CARRY RITUAL KIT" : i == 1 ? "CARRY EMF / FIELD READER" : i == 0 ? "CAMP OPERATOR" : "CARRY EMF";
                // An active station reads RECORDING. Any other station shows a hint picked by its
                // index and by which of the flags is missing.
                string state = !active ? (i == 2 ? (ritual ? "WAITING FOR NURSERY" : "HOLD C / STUDY IDLE") : i == 1 ? (!c.fieldLive ? "HOLD C / ARRAY IDLE" : "WAITING FOR CAMP") : i == 0 ? (!supporting ? "HOLD C / RELAY IDLE" : "WAITING FOR LIBRARY") : c.upperLive ? "WAITING FOR KITCHEN" : "HOLD C / STUDY IDLE") : "RECORDING";
                // Only stations 2 and 3 have candles, looked up as AnchorFlames[0] and [1]. An
                // unlit candle replaces that station's hint.
                bool candleBurning = i < 2 || g.FlameLit(g.House.AnchorFlames[i - 2]);
                string instructions = candleBurning ? state : "CANDLE EXTINGUISHED / E TO RELIGHT";
                // Example: if c.survey were 30 and ObjectiveSeconds 120, FloorToInt(25) shows 25%.
                // A completed pair shows the ward bonus text instead of carrier and progress.
                labels[i].text = HauntGame.ObjectiveNames[i] + "\n" + (done ? "COMPLETE / +60s WARD" : carrier + "\n" + instructions + " / " + Mathf.FloorToInt((i < 2 ? c.survey : c.binding) / HauntGame.ObjectiveSeconds * 100f) + "%");
                labels[i].gameObject.SetActive(true);
                // Copying the camera's rotation turns each label to face the viewer.
                if (g.ViewCamera != null) labels[i].transform.rotation = g.ViewCamera.transform.rotation;
                // Green means done, yellow-green means recording, and dim amber means anything
                // else. Renderer.material gives this renderer its own material instance.
                if (lamps[i] != null) lamps[i].material.color = done ? new Color(.2f, .8f, .5f) : active ? new Color(.65f, .8f, .25f) : new Color(.5f, .23f, .07f);
            }
        }
    }
}
