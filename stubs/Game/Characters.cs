// Stand-in for the game's characters (global namespace): Character, Humanoid, Player (the local viking) and BaseAI.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public bool m_hideHud;
    [NonSerialized] public ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public bool IsDead() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_dead);
}

public class Humanoid : Character
{
}

/// <summary>A viking. The local one steers the ship whose rudder it holds with the Forward, Backward, Left and
/// Right buttons, and rides along with the ship it stands on.</summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;
    [NonSerialized] public ShipControlls m_doodadController;
    internal Ship standingOn;
    Vector3 shipPosition;
    Quaternion shipRotation = Quaternion.identity;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, "...") : "...";

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public bool TakeInput() => !IsDead() && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !Menu.IsVisible() && !Console.IsVisible() && !Game.IsPaused();

    public Ship GetControlledShip()
    {
        ShipControlls controls = m_doodadController;
        return controls != null && controls.m_ship != null && controls.GetUser() == GetPlayerID() ? controls.m_ship : null;
    }

    /// <summary>Stands on the ship at a point given in the ship's own space.</summary>
    internal void StandOn(Ship ship, Vector3 local)
    {
        standingOn = ship;
        shipPosition = local;
        shipRotation = Quaternion.identity;
        Follow();
    }

    void Update()
    {
        Ship ship = this == m_localPlayer && TakeInput() ? GetControlledShip() : null;
        if (ship == null)
            return;
        if (ZInput.GetButtonDown("Forward"))
            ship.Forward();
        if (ZInput.GetButtonDown("Backward"))
            ship.Backward();
        ship.ApplyControlls(new Vector3((ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f), 0f, 0f));
    }

    void LateUpdate() => Follow();

    void Follow()
    {
        if (standingOn == null)
            return;
        Transform ship = standingOn.transform;
        transform.SetPositionAndRotation(ship.TransformPoint(shipPosition), ship.rotation * shipRotation);
    }
}

/// <summary>
/// IsEnemy here compares factions alone, unlike the game's own check, which also weighs tamed
/// creatures.
/// </summary>
public class BaseAI : MonoBehaviour
{
    /// <summary>Characters of different factions are enemies.</summary>
    public static bool IsEnemy(Character a, Character b) => a != null && b != null && a != b && a.GetFaction() != b.GetFaction();
}
