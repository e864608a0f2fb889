/*
 * Builds six tool models under this object and shows at most one, matching the game's current
 * tool. Initialize must run first: it creates the models, turns off their shadows and selects the
 * EMF meter. In first person, LateUpdate follows the game's tool each frame and, at most every
 * 0.15 seconds, turns the game's reading string into fixed display text.
 */
using UnityEngine;
namespace Hauntfall {
public sealed class EquipmentRack:MonoBehaviour {readonly GameObject[] tools=new GameObject[6];bool firstPerson;Tool selected=(Tool)(-1);float next;TextMesh reading;
 public void Initialize(bool local){firstPerson=local;for(int i=0;i<6;i++){tools[i]=EquipmentModel.Create((Tool)i);tools[i].transform.SetParent(transform,false);tools[i].SetActive(false);foreach(var r in tools[i].GetComponentsInChildren<Renderer>(true)){r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;}}Select(Tool.EMFMeter);}
 /// <summary>
 /// The display keeps the last matching TextMesh; if none matches, it stays null and LateUpdate
 /// writes nothing.
 /// </summary>
 public void Select(Tool tool){if(selected==tool)return;selected=tool;for(int i=0;i<6;i++)tools[i].SetActive(i==(int)tool);reading=null;foreach(var text in tools[(int)tool].GetComponentsInChildren<TextMesh>())if(text.name=="Live instrument display"||text.name=="Active ghost writing")reading=text;}
 /// <summary>
 /// Unmatched readings fall to the last text, so a thermometer without "-6.4" or "8.2" shows "17.6
 /// C".
 /// </summary>
 void LateUpdate(){if(!firstPerson)return;var game=HauntGame.Instance;if(game==null)return;Select(game.Tool);for(int i=0;i<6;i++)tools[i].SetActive(game.Playing&&!game.GhostRole&&!game.PlayerDead&&!game.LocalPossessed&&game.LocalHasTool&&i==(int)game.Tool);if(reading==null||Time.time<next)return;next=Time.time+.15f;reading.text=game.Tool==Tool.Thermometer?(game.Reading.Contains("-6.4")?"-6.4 C":game.Reading.Contains("8.2")?"8.2 C":"17.6 C"):game.Tool==Tool.EMFMeter?(game.Reading.Contains("EMF 5")?"5.0 mG":game.Reading.Contains("EMF 2")?"2.0 mG":"1.0 mG"):game.Tool==Tool.Journal?(game.Reading.Contains("IT KNOWS")?"IT KNOWS\nYOUR NAME":" "):(game.Reading.Contains("LET ME")?"RESPONSE":"87.5 FM");}
}
}
