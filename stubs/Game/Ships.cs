// Stand-in for the game's ships and building pieces (global namespace): Ship, ShipControlls, WearNTear, Piece, Container, wards.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>A floating hull: the owner moves it each fixed step by its sail, paddles, rudder and drag.</summary>
public class Ship : MonoBehaviour
{
    public enum Speed { Back, Stop, Slow, Half, Full }

    public static readonly List<Ship> Instances = new List<Ship>();

    public GameObject m_sailObject;
    public GameObject m_mastObject;
    public GameObject m_rudderObject;
    public ShipControlls m_shipControlls;
    public float m_sailForceFactor = 0.05f;
    public float m_sailForceOffset;
    public float m_stearForce = 0.01f;
    public float m_stearForceOffset = -4f;
    public float m_stearVelForceFactor = 0.002f;
    public float m_backwardForce = 0.01f;
    public float m_rudderSpeed = 0.5f;
    public float m_waterLevelOffset;
    public float m_dampingForward = 0.0006f;
    public float m_dampingSideway = 0.15f;
    public float m_angularDamping = 0.08f;
    public float m_waterImpactDamage = 10f;
    public float m_upsideDownDmg = 20f;
    public bool m_ashlandsReady;
    public List<Player> m_players = new List<Player>();
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Rigidbody m_body;
    [NonSerialized] public Speed m_speed = Speed.Stop;
    float rudderValue, rudderInput;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_shipControlls == null)
            m_shipControlls = GetComponentInChildren<ShipControlls>(true);
        if (m_nview.GetZDO() == null)
        {
            enabled = false;
            return;
        }
        Instances.Add(this);
    }

    void OnDestroy() => Instances.Remove(this);

    void FixedUpdate()
    {
        m_players.RemoveAll(p => p == null);
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    /// <summary>Forces are velocity changes per 20 ms step; drag along the keel goes with the square of the speed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        // Moves the hull only in the horizontal plane. It has no buoyancy, water-impact damage or
        // upside-down damage, and it never reads m_waterLevelOffset, m_sailForceOffset or
        // m_stearForceOffset. The game's ship, by contrast, floats on the water.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_body == null || dt <= 0f)
            return;
        float step = dt / 0.02f;
        rudderValue = Mathf.Clamp(rudderValue + rudderInput * m_rudderSpeed * dt, -1f, 1f);
        Vector3 forward = transform.forward;
        Vector3 push = Vector3.zero;
        if (m_speed == Speed.Half || m_speed == Speed.Full)
            push += GetSailForce(m_speed == Speed.Full ? 1f : 0.5f);
        else if (m_speed == Speed.Slow)
            push += forward * m_backwardForce;
        else if (m_speed == Speed.Back)
            push -= forward * m_backwardForce;
        m_body.AddForce(push * step, ForceMode.VelocityChange);

        Vector3 velocity = m_body.linearVelocity;
        velocity.y = 0f;
        float along = Vector3.Dot(velocity, forward);
        Vector3 side = velocity - forward * along;
        along *= 1f - Mathf.Clamp01(Mathf.Abs(along) * m_dampingForward * step);
        side *= 1f - Mathf.Clamp01(m_dampingSideway * step);
        m_body.linearVelocity = forward * along + side;

        float turn = rudderValue * (m_stearForce + Mathf.Abs(along) * m_stearVelForceFactor) * step * (along < 0f ? -1f : 1f);
        float yaw = (m_body.angularVelocity.y + turn) * (1f - Mathf.Clamp01(m_angularDamping * step));
        m_body.angularVelocity = new Vector3(0f, yaw, 0f);
    }

    /// <summary>The push of the sail: strongest running before the wind, none straight into it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetSailForce(float sailSize)
    {
        EnvMan env = EnvMan.instance;
        if (env == null)
            return Vector3.zero;
        Vector3 forward = transform.forward;
        float reach = Mathf.Clamp01(0.5f + 0.5f * Vector3.Dot(env.GetWindDir(), forward));
        return forward * (m_sailForceFactor * sailSize * reach * Mathf.Lerp(0.25f, 1f, env.GetWindIntensity()));
    }

    public float GetSpeed() => m_body != null ? Vector3.Dot(m_body.linearVelocity, transform.forward) : 0f;

    public void Forward() => m_speed = (Speed)Mathf.Min((int)m_speed + 1, (int)Speed.Full);
    public void Backward() => m_speed = (Speed)Mathf.Max((int)m_speed - 1, (int)Speed.Back);
    public void ApplyControlls(Vector3 dir) => rudderInput = Mathf.Clamp(dir.x, -1f, 1f);

    /// <summary>The ship the local player is aboard.</summary>
    public static Ship GetLocalShip()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
            return null;
        foreach (Ship ship in Instances)
            if (ship != null && ship.m_players.Contains(player))
                return ship;
        return null;
    }
}

/// <summary>The rudder: a player who uses it steers the ship; the user's id is kept on the ship's ZDO.</summary>
public class ShipControlls : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "$piece_rudder";
    public Ship m_ship;
    public float m_maxUseRange = 10f;
    ZNetView nview;

    void Awake()
    {
        if (m_ship == null)
            m_ship = GetComponentInParent<Ship>();
        nview = m_ship != null ? m_ship.GetComponent<ZNetView>() : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!InUseDistance(Player.m_localPlayer))
            return Localization.instance.Localize("<color=grey>$piece_toofar</color>");
        return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + m_hoverText);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => Localization.instance.Localize(m_hoverText);

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player) || !InUseDistance(player) || nview == null || !nview.IsValid())
            return false;
        long user = GetUser();
        if (user != 0L && user != player.GetPlayerID())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return false;
        }
        // Takes the helm by writing the user id straight onto the ship's ZDO. In the game, the
        // ship's owner is asked by RPC and grants control.
        nview.GetZDO().Set(ZDOVars.s_user, player.GetPlayerID());
        player.m_doodadController = this;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public long GetUser() => nview != null && nview.IsValid() ? nview.GetZDO().GetLong(ZDOVars.s_user) : 0L;

    internal void Release(Player player)
    {
        if (nview != null && nview.IsValid() && GetUser() == player.GetPlayerID())
            nview.GetZDO().Set(ZDOVars.s_user, 0L);
        if (player.m_doodadController == this)
            player.m_doodadController = null;
    }

    bool InUseDistance(Humanoid user) => user != null && Vector3.Distance(user.transform.position, transform.position) < m_maxUseRange;
}

[Serializable]
public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
}

/// <summary>A structure's health, kept on its ZDO; a hit arrives through the owner's RPC_Damage.</summary>
public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public float m_health = 100f;
    public bool m_noRoofWear = true;
    [NonSerialized] public float m_healthPercentage = 1f;
    [NonSerialized] public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
            return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        UpdateVisual();
    }

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid())
            m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || hit == null)
            return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f)
            return;
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        UpdateVisual();
        // At zero health the piece and its ZDO are simply removed, with no destroy effects or
        // resource drops, which the game's WearNTear produces.
        if (health <= 0f && ZNetScene.instance != null)
            ZNetScene.instance.Destroy(gameObject);
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 0f;

    void UpdateVisual()
    {
        m_healthPercentage = GetHealthPercentage();
        if (m_new != null) m_new.SetActive(m_healthPercentage > 0.75f);
        if (m_worn != null) m_worn.SetActive(m_healthPercentage <= 0.75f && m_healthPercentage > 0.25f);
        if (m_broken != null) m_broken.SetActive(m_healthPercentage <= 0.25f);
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

/// <summary>What the hammer can build.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    [NonSerialized] public ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Called when the player builds the piece.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
}

/// <summary>A chest; a ship's hold takes the ship's net view as its root and keeps its items on the ship's ZDO.</summary>
public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public ZNetView m_rootObjectOverride;
    [NonSerialized] public ZNetView m_nview;
    Inventory inventory;
    bool inUse, loading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        inventory = new Inventory(m_name, m_width, m_height);
        inventory.m_onChanged += Save;
        byte[] saved = m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetByteArray(ZDOVars.s_items) : null;
        if (saved == null)
            return;
        loading = true;
        inventory.Load(saved);
        loading = false;
    }

    public Inventory GetInventory() => inventory;
    public bool IsInUse() => inUse;
    internal void SetInUse(bool value) => inUse = value;

    void Save()
    {
        if (!loading && m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set(ZDOVars.s_items, inventory.Save());
    }
}

/// <summary>A ward: inside its radius only its creator and permitted players may act.</summary>
public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    [NonSerialized] public Piece m_piece;
    ZNetView nview;

    void Awake()
    {
        nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => nview != null && nview.IsValid() && nview.GetZDO().GetBool(ZDOVars.s_enabled);
    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    public bool IsPermitted(long playerID)
    {
        if (nview == null || !nview.IsValid())
            return false;
        int count = nview.GetZDO().GetInt(ZDOVars.s_permitted);
        for (int i = 0; i < count; i++)
            if (nview.GetZDO().GetLong(("pu_id" + i).GetStableHashCode()) == playerID)
                return true;
        return false;
    }
}
