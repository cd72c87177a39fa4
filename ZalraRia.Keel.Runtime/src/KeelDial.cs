/*
 * Draws a compass ring around the ship wind indicator and keeps it turned to the camera's heading.
 * Update hides the ring when there is no HUD wind root, the kit is off or the product is inactive,
 * and rebuilds it whenever the wind root object changes. Create places a frame beside the wind
 * root, sizes it from the root's rect and lays the letters on a circle under a rotating Rose.
 * Update then turns the Rose to the camera yaw and turns each letter the opposite way.
 */
using System;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Keel.Runtime;

/// <summary>
///  Four compass points on a drawn ring centred on the vanilla wind indicator.
///  The ring turns with the camera heading, and each letter turns back so it
///  stays upright.
/// </summary>
internal static class KeelDial
{
  const float LetterBand=30f;
  static readonly string[] Points={"N","E","S","W"};
  static readonly Color LetterColour=new Color(0.93f,0.86f,0.70f,1f);
  static Image dial;
  static RectTransform rose,wind;
  /// <summary>
  /// NaN means no rotation has been applied yet. Create, Hide and Dispose reset it so the next
  /// Update always writes the rotation.
  /// </summary>
  static float heading=float.NaN;

  public static RectTransform Shown =>dial!=null&&dial.gameObject.activeInHierarchy?dial.rectTransform:null;

  public static void Update()
  {
    var hud=Hud.instance;
    var root=hud!=null?hud.m_shipWindIndicatorRoot:null;
    if(root==null||!KitForged.On||!KeelModules.ProductActive(out _)){Hide();return;}
    if(dial==null||wind!=root){Dispose();if(!Create(root))return;}
    if(!dial.gameObject.activeSelf)dial.gameObject.SetActive(true);
    var cam=GameCamera.instance;
    if(cam==null)return;
    var forward=cam.transform.forward;
    // The yaw comes from the forward vector's x and z: forward (0,0,1) gives 0 degrees and (1,0,0)
    // gives 90.
    float degrees=Mathf.Atan2(forward.x,forward.z)*Mathf.Rad2Deg;
    // DeltaAngle handles the wrap at 180, so headings of 179.8 and -179.9 count as 0.3 apart and
    // the update is skipped.
    if(!float.IsNaN(heading)&&Mathf.Abs(Mathf.DeltaAngle(degrees,heading))<0.5f)return;
    heading=degrees;
    rose.localRotation=Quaternion.Euler(0f,0f,degrees);
    foreach(RectTransform point in rose)point.localRotation=Quaternion.Euler(0f,0f,-degrees);
  }

  static bool Create(RectTransform root)
  {
    var parent=root.parent as RectTransform;
    if(parent==null)return false;
    wind=root;
    var frame=new GameObject("Keel_DialFrame",typeof(RectTransform),typeof(Image));
    frame.layer=root.gameObject.layer;
    var rect=(RectTransform)frame.transform;
    rect.SetParent(parent,false);
    // Taking the root's sibling index puts the frame just before the root, so the frame draws
    // beneath it.
    rect.SetSiblingIndex(root.GetSiblingIndex());
    rect.anchorMin=root.anchorMin;rect.anchorMax=root.anchorMax;rect.pivot=new Vector2(.5f,.5f);
    // Kit's Ring is drawn with its own margins and border built in. Sizing it to
    // the wind alone stops short of Points and dial by that margin.
    float core=Mathf.Max(root.rect.width,root.rect.height),size=(core+60f)/0.8359375f;
    rect.sizeDelta=new Vector2(size,size);
    // Offsetting by the root's rotated rect centre keeps the frame centred on the drawn wind even
    // when the root's pivot is off-centre.
    rect.localPosition=root.localPosition+root.localRotation*new Vector3(root.rect.center.x,root.rect.center.y,0);
    dial=frame.GetComponent<Image>();dial.raycastTarget=false;
    if(!KitForged.DialFrame(dial)){Dispose();return false;}
    rose=new GameObject("Rose",typeof(RectTransform)).GetComponent<RectTransform>();
    rose.gameObject.layer=frame.layer;rose.SetParent(rect,false);
    rose.anchorMin=rose.anchorMax=rose.pivot=new Vector2(.5f,.5f);rose.sizeDelta=Vector2.zero;
    // The radius puts each letter's middle 15 units past the wind's edge, which is half of
    // LetterBand.
    float radius=core/2f+15f;
    for(int i=0;i<Points.Length;i++)
    {
      var text=KitCanvas.Text(rose,Points[i],Points[i],16f,LetterColour,
        TextAlignmentOptions.Center,false);
      var rt=text.rectTransform;
      rt.pivot=rt.anchorMin=rt.anchorMax=new Vector2(.5f,.5f);
      rt.sizeDelta=new Vector2(LetterBand,LetterBand);
      float angle=-i*90f*Mathf.Deg2Rad;
      // For i=1 the angle is -90 degrees, so x=radius and y=0 and "E" lands on the right. For i=2,
      // y=-radius and "S" lands at the bottom.
      rt.anchoredPosition=new Vector2(-Mathf.Sin(angle)*radius,Mathf.Cos(angle)*radius);
      text.fontStyle=FontStyles.Bold;text.raycastTarget=false;
    }
    heading=float.NaN;
    return true;
  }

  static void Hide()
  {
    if(dial!=null&&dial.gameObject.activeSelf)dial.gameObject.SetActive(false);
    heading=float.NaN;
  }

  public static void Dispose()
  {
    // Destroying the frame also takes the Rose and the letters, which are its children.
    if(dial!=null)UnityEngine.Object.Destroy(dial.gameObject);
    dial=null;rose=null;wind=null;heading=float.NaN;
  }
}
