/*
 * Gives a door two child 3D sound emitters, one for hinge creaks and one for latch or slam
 * impacts, and plays them on request while counting each kind of sound. Initialize must run before
 * Creak, Contact or Update, since these use the sources and the owning door it sets up. The clips
 * are loaded from Resources on first use and shared by every instance. While either source plays,
 * Update checks line of sight from the door to the player's head and eases a low-pass filter and
 * the volumes toward muffled values if another object blocks it.
 */
using UnityEngine;

namespace Hauntfall
{
 public sealed class DoorAudio:MonoBehaviour
 {
  public AudioSource Motion{get;private set;}
  public AudioSource Impact{get;private set;}
  public int Creaks{get;private set;}
  public int Slams{get;private set;}
  public int Latches{get;private set;}
  /// <summary>
  /// Each cache reloads if its clip is null, which in Unity also covers a destroyed asset.
  /// </summary>
  static AudioClip openClip,closeClip,latchClip,slamClip;
  public static AudioClip OpenClip=>openClip!=null?openClip:openClip=Resources.Load<AudioClip>("Audio/Doors/CreakOpen");
  public static AudioClip CloseClip=>closeClip!=null?closeClip:closeClip=Resources.Load<AudioClip>("Audio/Doors/CreakClose");
  public static AudioClip LatchClip=>latchClip!=null?latchClip:latchClip=Resources.Load<AudioClip>("Audio/Doors/Latch");
  public static AudioClip SlamClip=>slamClip!=null?slamClip:slamClip=Resources.Load<AudioClip>("Audio/Doors/Slam");
  AudioLowPassFilter motionFilter,impactFilter;HouseDoor owner;
  public void Initialize(HouseDoor door)
  {
   owner=door;
   Motion=Source("Hinge creak",12f,out motionFilter);
   Impact=Source("Door impact",22f,out impactFilter);
  }
  AudioSource Source(string name,float range,out AudioLowPassFilter filter)
  {
   // The emitter sits 1.1 units above the door's origin and is switched on only after its
   // components are configured.
   var go=new GameObject(name);go.SetActive(false);go.transform.SetParent(transform,false);go.transform.localPosition=Vector3.up*1.1f;
   var audio=go.AddComponent<AudioSource>();
   audio.playOnAwake=false;audio.loop=false;audio.spatialBlend=1f;audio.dopplerLevel=0f;
   audio.rolloffMode=AudioRolloffMode.Linear;audio.minDistance=1.2f;audio.maxDistance=range;
   // In Unity a lower priority number wins, so impacts at 64 outrank creaks at 110 when voices run
   // short.
   audio.priority=name=="Door impact"?64:110;audio.clip=name=="Door impact"?LatchClip:OpenClip;
   filter=go.AddComponent<AudioLowPassFilter>();filter.cutoffFrequency=19000f;
   go.SetActive(true);
   return audio;
  }
  public void Creak(bool open)
  {
   Creaks++;Motion.Stop();
   // Pitch varies by door and creak count: Id 7 on the second creak gives 0.98+2*0.018+2*0.012 =
   // 1.04.
   Motion.pitch=0.98f+owner.Id%5*0.018f+Creaks%3*0.012f;
   Motion.clip=open?OpenClip:CloseClip;Motion.volume=0.34f;Motion.Play();
  }
  public void StopMotion(){Motion.Stop();}
  public void Contact(bool slam)
  {
   if(slam)Slams++;else Latches++;
   // An impact cuts off any creak that is still playing.
   Motion.Stop();Impact.Stop();
   Impact.clip=slam?SlamClip:LatchClip;
   Impact.pitch=slam?0.97f+owner.Id%3*0.01f:1f;
   Impact.volume=slam?0.78f:0.2f;
   Impact.Play();
  }
  public void StopAll(){Motion.Stop();Impact.Stop();}
  void Update()
  {
   if(!Motion.isPlaying&&!Impact.isPlaying)return;
   var game=HauntGame.Instance;if(game==null)return;
   var ear=game.PlayerPosition+Vector3.up*1.6f;var mouth=Motion.transform.position;
   // The ray starts 0.22 units toward the listener and hits on this door are ignored, so the door
   // never muffles itself; within 0.5 units there is no muffling at all.
   var from=mouth+(ear-mouth).normalized*0.22f;bool muffled=(ear-mouth).magnitude>0.5f&&Physics.Linecast(from,ear,out var hit,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore)&&hit.collider.GetComponentInParent<HouseDoor>()!=owner;
   float cutoff=muffled?1500f:19000f;
   // The cutoff eases at about 14 per second: at 60 fps one frame moves 19000 toward 1500 to
   // roughly 14917.
   motionFilter.cutoffFrequency=Mathf.Lerp(motionFilter.cutoffFrequency,cutoff,Time.unscaledDeltaTime*14f);
   impactFilter.cutoffFrequency=motionFilter.cutoffFrequency;
   // While sound plays, these values replace the volumes set in Creak and Contact each frame; a
   // muffled slam plays at 0.78*0.45 = 0.351.
   Motion.volume=muffled?0.15f:0.34f;Impact.volume=(Impact.clip==SlamClip?0.78f:0.2f)*(muffled?0.45f:1f);
  }
 }
}
