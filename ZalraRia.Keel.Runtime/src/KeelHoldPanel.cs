using System;
using ZalraRia.Keel.Display;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Keel.Runtime;

/// <summary>
///  The container panel grows one slot to the right for each Hold column past
///  the standard eight when a wide ship inventory is open, and is kept on screen
///  between the character panel and the right margin.
/// </summary>
[HarmonyPatch(typeof(InventoryGui),"UpdateContainer")]
internal static class KeelHoldPanel
{
  const string ScrollName="ContainerScroll";
  static readonly Vector3[] corners=new Vector3[4];
  static RectTransform panel;
  static int shownColumns=HoldPanel.GameColumns;
  static float gameWidth,seenWidth=-1f;
  static Vector3 gameScale;
  static RectTransform scroll;
  static float scrollX;
  /// <summary>
  ///  What KeepOnScreen added to the panel's own x, so Unplace can take it back.
  /// </summary>
  static float shift;
  static readonly FeatureLink inventoryOwner=new FeatureLink(FeatureOwnerContract.Id("inventory"));
  /// <summary>
  ///  True while another module owns the inventory feature.
  /// </summary>
  static bool OwnedElsewhere
  {
    get
    {
      return inventoryOwner.TryOwned(CruciblePlugin.IsReady?CruciblePlugin.Services.Capabilities:null,out bool owned)&&owned;
    }
  }
  [HarmonyPostfix,HarmonyPriority(Priority.Low)]
  static void Postfix(InventoryGui __instance)
  {
    try{Apply(__instance);}
    catch(Exception){Restore();}
  }
  static void Apply(InventoryGui gui)
  {
    var current=gui.m_container;
    if(current==null||gui.m_containerGrid==null)return;
    if(current!=panel)
    {
      panel=current;gameWidth=current.sizeDelta.x;gameScale=current.localScale;
      scroll=current.Find(ScrollName) as RectTransform;
      scrollX=scroll!=null?scroll.anchoredPosition.x:0;
      shownColumns=HoldPanel.GameColumns;shift=0;seenWidth=-1f;
    }
    var open=gui.m_currentContainer;
    var inventory=open!=null?open.GetInventory():null;
    bool widen=(Plugin.Ready&&KeelCatalog.Active&&inventory!=null&&inventory.GetWidth()>HoldPanel.GameColumns&&
      open.GetComponentInParent<Ship>()!=null);
    if(OwnedElsewhere)
    {
      // The owning module lays out the panel. When its width changes, the
      // cached grid width is dropped once so the grid rebuilds for it.
      float width=current.rect.width;
      if(widen&&seenWidth>=0f&&Mathf.Abs(width-seenWidth)>0.5f)
        gui.m_containerGrid.m_width=0;
      seenWidth=width;
      return;
    }
    int columns=widen?inventory.GetWidth():HoldPanel.GameColumns;
    if(columns!=shownColumns)
    {
      float width=HoldPanel.Width(gameWidth,gui.m_containerGrid.m_elementSpace,columns);
      current.sizeDelta=new Vector2(width,current.sizeDelta.y);
      // The strip was centred on the panel as Vanilla drew it, so the extra
      // width moves its middle by half that difference.
      if(scroll!=null)
        scroll.anchoredPosition=new Vector2(
            scrollX+HoldPanel.CentreShift(gameWidth,width),scroll.anchoredPosition.y);
      gui.m_containerGrid.m_width=0;
      shownColumns=columns;
    }
    if(widen)
    {
      KeepOnScreen(gui,current);
    }
    else
      Unplace(current);
  }
  /// <summary>
  ///  Place the panel where it fits between the character's panel and the right
  ///  margin, scaling down rather than pushing past the left one.
  /// </summary>
  static void KeepOnScreen(InventoryGui gui,RectTransform current)
  {
    var root=gui.m_player!=null?gui.m_player.parent as RectTransform:null;
    if(root==null)return;
    current.GetWorldCorners(corners);
    float left=root.InverseTransformPoint(corners[0]).x;
    float right=root.InverseTransformPoint(corners[2]).x;
    float local=gameScale.x!=0?current.localScale.x/gameScale.x:1f;
    float extent=local>0?(right-left)/local:right-left;
    var (factor,centred)=HoldPanel.Place(left,extent,root.rect.xMin,root.rect.xMax,
      HoldPanel.ScreenMargin);
    var scale=gameScale*factor;
    if((current.localScale-scale).sqrMagnitude>1e-6f)current.localScale=scale;
    if(Mathf.Abs(centred)<0.5f||current.parent==null)return;
    float units=current.parent.InverseTransformVector(
      root.TransformVector(new Vector3(centred,0f,0f))).x;
    current.anchoredPosition+=new Vector2(units,0);
    shift+=units;
  }
  static void Unplace(RectTransform current)
  {
    if((current.localScale-gameScale).sqrMagnitude>1e-6f)current.localScale=gameScale;
    if(shift==0)return;
    current.anchoredPosition-=new Vector2(shift,0);
    shift=0;
  }
  public static void Restore()
  {
    var rt=panel;
    if(rt==null)return;
    try
    {
      if(!OwnedElsewhere&&shownColumns!=HoldPanel.GameColumns)
      {
        rt.sizeDelta=new Vector2(gameWidth,rt.sizeDelta.y);
        if(scroll!=null)
          scroll.anchoredPosition=new Vector2(scrollX,scroll.anchoredPosition.y);
        var gui=InventoryGui.instance;
        if(gui!=null&&gui.m_containerGrid!=null)
          gui.m_containerGrid.m_width=0;
      }
      if(!OwnedElsewhere)Unplace(rt);
    }catch(Exception){}
    panel=null;
  }
}
