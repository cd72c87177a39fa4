/*
 * Interaction handle on a gate collider: it finds its KeelPen among its parents on each call,
 * shows the ship name with an open or close prompt while the pen is live, and passes a local
 * player's press to KeelPenCommands.Use with its Index.
 */
using ZalraRia.Keel.Localization;
using UnityEngine;

namespace ZalraRia.Keel.Runtime;

internal sealed class KeelPenGate : MonoBehaviour, Hoverable, Interactable
{
	[SerializeField]
	internal int Index;

	private KeelPen Pen => GetComponentInParent<KeelPen>();

	public string GetHoverName()
	{
		return Pen != null ? KeelCatalog.ShipName(
			Pen.GetComponentInParent<Ship>()) : "";
	}

	public float GetHoverOffset()
	{
		return 0.0F;
	}

	public string GetHoverText()
	{
		return Pen != null && Pen.Live ?
			GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " +
				KeelText.Text(Pen.Open(Index) ? "gate_close" : "gate_open") : "";
	}

	public bool Interact(Humanoid user, bool hold, bool alt)
	{
		return !hold && user == Player.m_localPlayer && Pen != null && KeelPenCommands.Use(Pen, Index);
	}

	public bool UseItem(Humanoid user, ItemDrop.ItemData item)
	{
		return false;
	}
}
