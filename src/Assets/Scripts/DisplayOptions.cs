/*
 * Keeps a list of selectable window sizes and, while the menu is visible, lets the arrow keys pick
 * a size and switch between windowed and borderless fullscreen. Apply changes the screen only as a
 * timed preview: it stores the prior size and mode, and Update restores them once 15 real-time
 * seconds pass without Confirm. Confirm writes the size and mode the screen actually has to
 * PlayerPrefs, and Start reapplies those saved values at launch. While a preview runs, the size
 * and mode choices cannot be changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Hauntfall
{
 public sealed class DisplayOptions:MonoBehaviour
 {
  public readonly List<Vector2Int>Resolutions=new List<Vector2Int>();
  const string Pref="Hauntfall.Display.";
  Vector2Int previousResolution;FullScreenMode previousMode;
  float deadline,settleUntil;
  public bool Visible{get;private set;}
  public bool Previewing{get;private set;}
  public int ResolutionIndex{get;private set;}
  public FullScreenMode PendingMode{get;private set;}
  /// <summary>
  /// Confirm is refused until half a second after Apply, so a quick repeated Return press cannot
  /// accept the preview at once.
  /// </summary>
  public bool CanConfirm=>Previewing&&Time.realtimeSinceStartup>=settleUntil;
  public float SecondsLeft=>Mathf.Max(0,deadline-Time.realtimeSinceStartup);
  public string Message{get;private set;}
  public Vector2Int PendingResolution=>Resolutions[ResolutionIndex];
  public string ModeLabel=>PendingMode==FullScreenMode.Windowed?"Windowed (resizable)":"Borderless fullscreen";
  void Awake()
  {
   // Add drops anything under 640x480 and any duplicate, and the desktop resolution is appended
   // only if it is new.
   foreach(var size in new[]{new Vector2Int(1024,640),new Vector2Int(1280,720),new Vector2Int(1280,800),new Vector2Int(1600,900),new Vector2Int(1920,1080),new Vector2Int(2560,1440)})Add(size);
   var current=Screen.currentResolution;Add(new Vector2Int(current.width,current.height));StageCurrent();
  }
  void Add(Vector2Int size){if(size.x>=640&&size.y>=480&&!Resolutions.Contains(size))Resolutions.Add(size);}
  void StageCurrent()
  {
   // A window under the minimum is not added, so IndexOf gives -1 and Max turns it into 0; a
   // 600x400 window stages the first entry, 1024x640.
   var current=new Vector2Int(Screen.width,Screen.height);Add(current);ResolutionIndex=Mathf.Max(0,Resolutions.IndexOf(current));
   // Any non-windowed mode is staged as borderless fullscreen, the only other mode ModeLabel and
   // ToggleMode know.
   PendingMode=Screen.fullScreenMode==FullScreenMode.Windowed?FullScreenMode.Windowed:FullScreenMode.FullScreenWindow;
  }
  void Update()
  {
   // This expiry check runs before the Visible test, so the revert still happens after the menu is
   // closed.
   if(Previewing&&SecondsLeft<=0)Revert();
   if(!Visible)return;
   if(!Previewing)
   {
    if(Input.GetKeyDown(KeyCode.LeftArrow))CycleResolution(-1);if(Input.GetKeyDown(KeyCode.RightArrow))CycleResolution(1);
    if(Input.GetKeyDown(KeyCode.UpArrow)||Input.GetKeyDown(KeyCode.DownArrow))ToggleMode();
   }
   if(Input.GetKeyDown(KeyCode.Return))
   {
    if(Previewing)Confirm();else Apply();
   }
  }
  public void Open(){StageCurrent();Message="Choose a size and window mode, then apply.";Visible=true;HauntGame.Instance.SetCursor();}
  public void Close(){if(Previewing)Revert();Visible=false;HauntGame.Instance.SetCursor();}
  /// <summary>
  /// The index wraps in both directions: with 7 sizes, index 0 and direction -1 give (0-1+7)%7 = 6.
  /// </summary>
  public void CycleResolution(int direction){if(!Previewing)ResolutionIndex=(ResolutionIndex+direction+Resolutions.Count)%Resolutions.Count;}
  public void ToggleMode(){if(Previewing)return;PendingMode=PendingMode==FullScreenMode.Windowed?FullScreenMode.FullScreenWindow:FullScreenMode.Windowed;}
  public void Apply()
  {
   if(Previewing)return;
   if(Application.isEditor){Message="Display changes apply in the standalone build. The Unity Game view controls editor resolution.";return;}
   previousResolution=new Vector2Int(Screen.width,Screen.height);previousMode=Screen.fullScreenMode;
   // Real time is used so a paused or slowed timeScale does not stop the countdown.
   Previewing=true;deadline=Time.realtimeSinceStartup+15;settleUntil=Time.realtimeSinceStartup+0.5f;
   Screen.SetResolution(PendingResolution.x,PendingResolution.y,PendingMode);
   Message="Keep this display setting? It reverts automatically in 15 seconds.";
  }
  public void Confirm()
  {
   if(!CanConfirm)return;
   // The saved values are the current Screen values, not the pending ones, so the file holds what
   // the display actually accepted.
   PlayerPrefs.SetInt(Pref+"Width",Screen.width);PlayerPrefs.SetInt(Pref+"Height",Screen.height);
   PlayerPrefs.SetInt(Pref+"Windowed",Screen.fullScreenMode==FullScreenMode.Windowed?1:0);PlayerPrefs.SetInt(Pref+"Saved",1);PlayerPrefs.Save();
   Previewing=false;StageCurrent();Message="Display setting saved.";
  }
  public void Revert()
  {
   if(!Previewing)return;Screen.SetResolution(previousResolution.x,previousResolution.y,previousMode);
   // The previous size is added back in case it is not in the list, and its original mode is
   // restored even if it is neither of the two menu modes.
   Previewing=false;Add(previousResolution);ResolutionIndex=Mathf.Max(0,Resolutions.IndexOf(previousResolution));PendingMode=previousMode;
   Message="Previous display setting restored.";
  }
  void Start()
  {
   var args=Environment.GetCommandLineArgs();
   // Saved settings are not applied in the editor or when a launch argument sets the size or
   // requests the smoke run.
   if(Application.isEditor||Array.IndexOf(args,"-screen-width")>=0||Array.IndexOf(args,"-hauntfall-smoke")>=0)return;
   if(PlayerPrefs.GetInt(Pref+"Saved",0)!=1)return;
   // Stored values are clamped, so a saved width of 10000 becomes 7680.
   int width=Mathf.Clamp(PlayerPrefs.GetInt(Pref+"Width",1280),640,7680);
   int height=Mathf.Clamp(PlayerPrefs.GetInt(Pref+"Height",800),480,4320);
   var mode=PlayerPrefs.GetInt(Pref + "Windowed", 1) == 1 ? FullScreenMode.Windowed : FullScreenMode.FullScreenWindow;
   Screen.SetResolution(width,height,mode);
  }
 }
}
