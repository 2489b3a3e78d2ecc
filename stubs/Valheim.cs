// Stand-in for Valheim (the game this mod plugs into), written for this mod's callers only: the vanilla items
// and a player built in code, and the item, inventory, equip, attack, projectile, effect and reload logic that
// the mod patches. Methods a patch names keep the game's names and parameter names, and are never inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>The game's item database; on Awake it builds the vanilla items this mod clones and crafts from.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    private static GameObject s_prefabs;

    private void Awake()
    {
        instance = this;
        var bolt = Prefab("bow_projectile_bolt");
        bolt.AddComponent<Projectile>();
        bolt.AddComponent<MeshFilter>();
        bolt.AddComponent<MeshRenderer>().sharedMaterial = Material(new Color(.45f, .4f, .35f));
        var trail = new GameObject("trail");
        trail.transform.SetParent(bolt.transform, false);
        trail.AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>().sharedMaterial = Material(new Color(.8f, .8f, .8f));

        var boltBone = Item("BoltBone", ItemDrop.ItemData.ItemType.Ammo);
        boltBone.m_ammoType = "$ammo_bolts"; boltBone.m_damages.m_pierce = 32f; boltBone.m_attack.m_attackProjectile = bolt;

        var crossbow = Item("CrossbowArbalest", ItemDrop.ItemData.ItemType.Bow);
        crossbow.m_ammoType = "$ammo_bolts"; crossbow.m_damages.m_pierce = 100f; crossbow.m_attackForce = 40f;
        var attack = crossbow.m_attack;
        attack.m_requiresReload = true; attack.m_reloadTime = 3.4f; attack.m_reloadAnimation = "reload_crossbow"; attack.m_projectileVel = 200f;
        var attach = new GameObject("attach");
        attach.transform.SetParent(GetItemPrefab("CrossbowArbalest").transform, false);
        var mesh = new GameObject("crossbow");
        mesh.transform.SetParent(attach.transform, false);
        mesh.AddComponent<MeshFilter>();
        mesh.AddComponent<MeshRenderer>().sharedMaterial = Material(new Color(.35f, .25f, .15f));

        foreach (var material in new[] { "Copper", "Coal", "Resin", "Bronze", "FineWood", "DeerHide", "Tin", "Iron", "LeatherScraps", "SurtlingCore", "FreezeGland", "Ooze", "Silver" })
            Item(material, ItemDrop.ItemData.ItemType.Material);
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);

    /// <summary>A prefab kept under an inactive container, so it never wakes; copies made from it do.</summary>
    internal static GameObject Prefab(string name)
    {
        if (s_prefabs == null) { s_prefabs = new GameObject("_VanillaPrefabs"); s_prefabs.SetActive(false); }
        var prefab = new GameObject(name);
        prefab.transform.SetParent(s_prefabs.transform, false);
        return prefab;
    }

    private ItemDrop.ItemData.SharedData Item(string name, ItemDrop.ItemData.ItemType type)
    {
        var prefab = Prefab(name);
        var shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_itemType = type;
        m_items.Add(prefab);
        return shared;
    }

    private static Material Material(Color color)
    {
        var material = new Material(Shader.Find("Custom/Creature"));
        material.SetColor("_Color", color); material.SetTexture("_MainTex", Texture2D.whiteTexture);
        material.SetFloat("_Metallic", 0f); material.SetFloat("_Glossiness", .2f);
        return material;
    }
}

/// <summary>The game's session; on Awake it builds the player prefab: arm bones under an Animator, and the right hand's item slot.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    public GameObject m_playerPrefab;

    private void Awake()
    {
        instance = this;
        m_playerPrefab = ObjectDB.Prefab("Player");
        var visual = Child(m_playerPrefab.transform, "Visual", Vector3.zero);
        visual.gameObject.AddComponent<Animator>();
        var equipment = m_playerPrefab.AddComponent<VisEquipment>();
        foreach (var (side, x) in new[] { ("Right", .2f), ("Left", -.2f) })
        {
            var arm = Child(visual, side + "Arm", new Vector3(x, 1.45f, 0f));
            var hand = Child(Child(arm, side + "ForeArm", new Vector3(0f, -.28f, 0f)), side + "Hand", new Vector3(0f, -.26f, 0f));
            if (side == "Right") equipment.m_rightHand = Child(hand, "RightHand_Attach", new Vector3(0f, -.08f, 0f));
        }
        m_playerPrefab.AddComponent<Player>();
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        return child;
    }
}

public class Localization
{
    public static Localization instance { get; } = new();
    private readonly Dictionary<string, string> m_words = new();
    public void AddWord(string key, string value) => m_words[key] = value;
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}

public class Skills { public enum SkillType { None, Bows = 8 } }

public class Piece
{
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1, m_amountPerLevel = 1; public bool m_recover = true; }
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public string m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        [NonSerialized] public GameObject m_dropPrefab;

        /// <summary>A new stack of the same item: the shared data stays shared.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType { None, Material, OneHandedWeapon, Bow, TwoHandedWeapon, Ammo }
        public enum AnimationState { Unarmed, OneHanded }

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "", m_ammoType = "";
            public ItemType m_itemType, m_attachOverride;
            public AnimationState m_animationState;
            public Sprite[] m_icons = new Sprite[0];
            public Skills.SkillType m_skillType;
            public float m_weight = 1f, m_maxDurability = 100f, m_durabilityPerLevel, m_useDurabilityDrain, m_attackForce, m_backstabBonus = 1f;
            public int m_maxStackSize = 1, m_maxQuality = 1;
            public bool m_useDurability, m_canBeReparied, m_blockable, m_dodgeable, m_teleportable = true;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public EffectList m_startEffect = new(), m_holdStartEffect = new(), m_triggerEffect = new();
            public Attack m_attack = new();
        }
    }
}

public class HitData
{
    public DamageTypes m_damage;
    public float m_pushForce, m_skillRaiseAmount = 1f;

    [Serializable]
    public struct DamageTypes
    {
        /// <summary>
        /// This stub has five damage types, so Modify and Add scale and sum only these. Valheim's
        /// DamageTypes also carries base, blunt, slash, chop, pickaxe and lightning damage.
        /// </summary>
        public float m_pierce, m_fire, m_frost, m_poison, m_spirit;
        public void Modify(float multiplier) { m_pierce *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_poison *= multiplier; m_spirit *= multiplier; }
        public void Add(DamageTypes other) { m_pierce += other.m_pierce; m_fire += other.m_fire; m_frost += other.m_frost; m_poison += other.m_poison; m_spirit += other.m_spirit; }
    }
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData { public GameObject m_prefab; public bool m_enabled = true; }

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot) =>
        m_effectPrefabs.Where(effect => effect.m_enabled && effect.m_prefab != null).Select(effect => Object.Instantiate(effect.m_prefab, basePos, baseRot)).ToArray();
}

/// <summary>
/// In this stub ZNetView only holds a flag. In Valheim it ties the object to the game's network
/// sync.
/// </summary>
public class ZNetView : MonoBehaviour { public bool m_persistent = true; }

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;
    private float m_timeLeft;
    private void Awake() { if (m_triggerOnAwake) m_timeLeft = m_timeout; }
    private void Update() { if (m_timeLeft > 0f && (m_timeLeft -= Time.deltaTime) <= 0f) Destroy(gameObject); }
}

public class Projectile : MonoBehaviour
{
    public float m_gravity, m_rayRadius, m_ttl = 4f, m_aoe;
    public bool m_respawnItemOnHit = true, m_stayAfterHitDynamic, m_stayAfterHitStatic;
    public GameObject m_spawnOnHit;
    public HitData m_damage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // Only the hit data is kept in this stub: the owner, velocity, noise and items are
        // ignored, so a spawned bolt never moves. In Valheim, Setup launches the projectile with
        // the given velocity and records its owner.
        m_damage = hitData;
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    private GameObject m_rightItemInstance;

    /// <summary>Shows the item's `attach` part in the right hand.</summary>
    public void SetRightItem(ItemDrop.ItemData item)
    {
        if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
        m_rightItemInstance = item == null ? null : Instantiate(item.m_dropPrefab.transform.Find("attach").gameObject, m_rightHand);
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        // Each call here appends a new stack, with no grid slot, capacity or max-stack check.
        // Valheim's inventory places items in a grid and tops up existing stacks first.
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount; item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        return item;
    }

    public ItemDrop.ItemData GetAmmoItem(string ammoName) =>
        m_inventory.FirstOrDefault(item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && item.m_shared.m_ammoType == ammoName);

    public void RemoveItem(ItemDrop.ItemData item, int amount) { if ((item.m_stack -= amount) <= 0) m_inventory.Remove(item); }
}

public class Character : MonoBehaviour
{
    protected Vector3 m_lookDir = Vector3.forward;
    protected float m_attackAnimationLeft;

    public bool InAttack() => m_attackAnimationLeft > 0f;
    /// <summary>Nothing staggers a character in the stand-in.</summary>
    public bool IsStaggering() => false;
    public Vector3 GetCenterPoint() => transform.position + transform.up * .9f;
    public void SetLookDir(Vector3 direction) => m_lookDir = direction.normalized;
    public Vector3 GetAimDir(Vector3 fromPoint) => m_lookDir;
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem;
    protected readonly Inventory m_inventory = new();
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;
    protected ItemDrop.ItemData m_weaponLoaded;
    private const float AttackAnimationLength = .2f;

    protected virtual void Awake() => m_visEquipment = GetComponent<VisEquipment>();

    protected virtual void Update()
    {
        if (m_currentAttack != null && !m_currentAttack.Update(Time.deltaTime)) m_currentAttack = null;
        m_attackAnimationLeft -= Time.deltaTime;
    }

    public Inventory GetInventory() => m_inventory;
    public VisEquipment GetVisEquipment() => m_visEquipment;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;
    /// <summary>Nothing blocks in the stand-in: it has no block input.</summary>
    public bool IsBlocking() => false;
    public bool IsWeaponLoaded() => m_weaponLoaded != null && m_weaponLoaded == GetCurrentWeapon();

    /// <summary>A bow goes to the left hand, a one-handed weapon to the right, a two-handed one to the right with the left emptied.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Bow:
                if (m_rightItem?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) m_rightItem = null;
                m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon: m_rightItem = item; m_leftItem = null; break;
            default: return false;
        }
        // triggerEquipEffects is ignored, and only the right hand is redrawn, so in this stub a
        // bow in the left hand shows nothing. Valheim also shows the left-hand item and plays the
        // equip effects.
        m_visEquipment.SetRightItem(m_rightItem);
        return true;
    }

    /// <summary>Starts the current weapon's attack and its animation; frames then run it.</summary>
    public bool StartAttack()
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || m_currentAttack != null) return false;
        m_currentAttack = weapon.m_shared.m_attack.Clone();
        m_currentAttack.Start(this, weapon);
        m_attackAnimationLeft = AttackAnimationLength;
        return true;
    }
}

public class Player : Humanoid
{
    private readonly List<MinorActionData> m_actionQueue = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake() => base.Awake();

    protected override void Update()
    {
        base.Update();
        UpdateActionQueue(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueReloadAction()
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload || m_actionQueue.Exists(a => a.m_type == MinorActionData.ActionType.Reload)) return;
        m_actionQueue.Add(new MinorActionData
        {
            m_type = MinorActionData.ActionType.Reload, m_item = weapon, m_duration = weapon.m_shared.m_attack.m_reloadTime,
            m_doneAnimation = weapon.m_shared.m_attack.m_reloadAnimation + "_done"
        });
    }

    /// <summary>Plays the first action's start effect as it begins; a finished reload loads its weapon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0) return;
        var action = m_actionQueue[0];
        if (action.m_time == 0f) action.m_startEffect?.Create(transform.position, Quaternion.identity);
        action.m_time += dt;
        if (action.m_time <= action.m_duration) return;
        m_actionQueue.RemoveAt(0);
        if (action.m_type == MinorActionData.ActionType.Reload) m_weaponLoaded = action.m_item;
    }

    public class MinorActionData
    {
        public enum ActionType { Reload }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_time, m_duration;
        public EffectList m_startEffect;
        public string m_doneAnimation = "";
    }
}

/// <summary>A projectile attack: the first round on its trigger, then bursts every m_burstInterval; it ends with the attack animation.</summary>
[Serializable]
public class Attack
{
    public float m_attackStamina, m_attackStartNoise, m_attackHitNoise, m_projectileVel, m_projectileVelMin, m_projectileAccuracy, m_projectileAccuracyMin;
    public float m_burstInterval, m_reloadTime, m_recoilPushback, m_attackRange, m_attackHeight = 1f, m_attackOffset;
    public bool m_randomVelocity, m_skillAccuracy, m_requiresReload, m_bowDraw, m_perBurstResourceUsage, m_destroyPreviousProjectile;
    public int m_projectiles = 1, m_projectileBursts = 1;
    public string m_reloadAnimation = "", m_attackAnimation = "";
    public EffectList m_startEffect = new(), m_triggerEffect = new(), m_burstEffect = new();
    public GameObject m_attackProjectile;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon, m_lastUsedAmmo;
    private bool m_projectileAttackStarted, m_abortAttack, m_wasInAttack, m_attackDone;
    private int m_projectileBurstsFired;
    private float m_projectileFireTimer;

    public Attack Clone() => (Attack)MemberwiseClone();
    public void Start(Humanoid character, ItemDrop.ItemData weapon) { m_character = character; m_weapon = weapon; }
    public void Stop() { m_abortAttack = true; m_attackDone = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Update(float dt)
    {
        if (m_attackDone) return false;
        if (!m_projectileAttackStarted) OnAttackTrigger();
        if (m_character.InAttack()) m_wasInAttack = true;
        else if (m_wasInAttack) m_attackDone = true;
        if (!m_attackDone && m_projectileBurstsFired < m_projectileBursts && (m_projectileFireTimer -= dt) <= 0f)
        {
            m_projectileFireTimer += m_burstInterval;
            FireProjectileBurst();
        }
        return !m_attackDone;
    }

    private void OnAttackTrigger()
    {
        if (!UseAmmo(out m_lastUsedAmmo)) { Stop(); return; }
        m_projectileAttackStarted = true;
        m_projectileFireTimer = m_burstInterval;
        FireProjectileBurst();
    }

    /// <summary>Spawns m_projectiles copies of the ammo's projectile, each with the weapon's and the ammo's damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireProjectileBurst()
    {
        var origin = m_character.transform.position + Vector3.up * m_attackHeight;
        var aim = m_character.GetAimDir(origin);
        var rotation = Quaternion.LookRotation(aim, Vector3.up);
        // Every projectile leaves along the exact aim at m_projectileVel in this stub, so the
        // accuracy, minimum velocity, random-velocity and skill-accuracy fields have no effect.
        // Valheim spreads shots by accuracy and can pick a speed between the minimum and maximum
        // velocity.
        for (int i = 0; i < m_projectiles; i++)
        {
            var hit = new HitData { m_damage = m_weapon.m_shared.m_damages, m_pushForce = m_weapon.m_shared.m_attackForce + m_lastUsedAmmo.m_shared.m_attackForce };
            hit.m_damage.Add(m_lastUsedAmmo.m_shared.m_damages);
            Object.Instantiate(m_lastUsedAmmo.m_shared.m_attack.m_attackProjectile, origin, rotation).GetComponent<Projectile>()
                .Setup(m_character, aim * m_projectileVel, m_attackHitNoise, hit, m_weapon, m_lastUsedAmmo);
        }
        m_burstEffect.Create(origin, rotation);
        m_projectileBurstsFired++;
    }

    /// <summary>Takes one round of the weapon's ammo type from the character's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = m_character.GetInventory().GetAmmoItem(m_weapon.m_shared.m_ammoType);
        if (ammoItem == null) return false;
        m_character.GetInventory().RemoveItem(ammoItem, 1);
        return true;
    }
}
