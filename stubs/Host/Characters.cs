// Stand-in for the host game's creatures: Character (health kept in its ZDO, damage, death,
// movement), Humanoid, Player, BaseAI and MonsterAI, and the HitData a blow carries.
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
	public struct DamageTypes
	{
		public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
		public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
	}
	public DamageTypes m_damage;
	public Vector3 m_point, m_dir;
	public float m_pushForce;
	public ZDOID m_attacker;
	public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None : ZDOID.None;
}

public class EffectList { public GameObject[] m_effectPrefabs = new GameObject[0]; }
/// <summary>The host's loot table for a creature; its drops are not modelled.</summary>
public class CharacterDrop : MonoBehaviour { }

public class Character : MonoBehaviour
{
	static readonly List<Character> characters = new List<Character>();
	public string m_name = "";
	public float m_health = 10;
	public bool m_boss;
	public float m_walkSpeed = 1.6f, m_speed = 4, m_runSpeed = 7;
	public EffectList m_deathEffects = new EffectList();
	protected ZNetView m_nview;
	Vector3 moveDir;
	bool run, dead;

	protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); characters.Add(this); }
	protected virtual void OnDestroy() => characters.Remove(this);
	public static List<Character> GetAllCharacters() => new List<Character>(characters);

	public float GetMaxHealth() => m_health;
	public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", GetMaxHealth()) : GetMaxHealth();
	public float GetHealthPercentage() => GetHealth() / GetMaxHealth();
	public void SetHealth(float health) { if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set("health", Mathf.Max(0, health)); }
	public bool IsDead() => dead;
	/// <summary>Takes the total of the blow off the health; the owner's next frame handles death.</summary>
	public virtual void Damage(HitData hit)
	{
		if (dead || !m_nview || !m_nview.IsOwner()) return;
		SetHealth(GetHealth() - hit.m_damage.GetTotalDamage());
	}
	public void SetMoveDir(Vector3 dir) => moveDir = Vector3.ClampMagnitude(dir, 1);
	public void SetRun(bool value) => run = value;
	public void SetLookDir(Vector3 dir, float transitionTime = 0)
	{
		dir.y = 0;
		if (dir.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
	}
	public virtual void Message(MessageHud.MessageType type, string msg) { }

	protected virtual void Update()
	{
		if (!m_nview || !m_nview.IsOwner()) return;
		if (!dead && GetHealth() <= 0) { dead = true; OnDeath(); return; }
		if (dead || moveDir.sqrMagnitude < 1e-6f) return;
		transform.position += moveDir * ((run ? m_runSpeed : m_speed) * Time.deltaTime);
		SetLookDir(moveDir);
	}
	protected virtual void OnDeath() => ZNetScene.instance.Destroy(gameObject);
}

public class Humanoid : Character
{
	public GameObject[] m_defaultItems = new GameObject[0];
	protected Inventory m_inventory = new Inventory();
	public Inventory GetInventory() => m_inventory;
	/// <summary>Eating food takes one from the stack; other items do nothing here.</summary>
	public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
	{
		inventory ??= m_inventory;
		if (item == null || !inventory.ContainsItem(item) || item.m_shared.m_food <= 0) return false;
		inventory.RemoveOneItem(item);
		Message(MessageHud.MessageType.TopLeft, "Ate " + item.m_shared.m_name);
		return true;
	}
	/// <summary>Takes an item lying in the world into the inventory.</summary>
	public bool Pickup(GameObject go)
	{
		ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
		if (!drop || !m_inventory.AddItem(drop.m_itemData)) return false;
		ZNetScene.instance.Destroy(go);
		return true;
	}
}

public class Player : Humanoid
{
	public static Player m_localPlayer;
	static readonly List<Player> players = new List<Player>();
	public static List<Player> GetAllPlayers() => players;

	protected override void Awake() { base.Awake(); players.Add(this); }
	protected override void OnDestroy() { base.OnDestroy(); players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
	public override void Message(MessageHud.MessageType type, string msg) { if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg); }
	/// <summary>Hotbar slots 1 to 8 use the first row of the inventory.</summary>
	void UseHotbarItem(int index)
	{
		ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
		if (item != null) UseItem(null, item, false);
	}
	/// <summary>False while a menu or the chat takes the keyboard.</summary>
	bool TakeInput() => !InventoryGui.IsVisible();
	/// <summary>A dead player stays in place until respawned.</summary>
	protected override void OnDeath() => Message(MessageHud.MessageType.Center, "You died");
}

public class BaseAI : MonoBehaviour
{
	protected Character m_character;
	protected ZNetView m_nview;
	protected virtual void Awake() { m_character = GetComponent<Character>(); m_nview = GetComponent<ZNetView>(); }
	void Update() { if (m_nview && m_nview.IsOwner() && !m_character.IsDead()) UpdateAI(Time.deltaTime); }
	protected virtual bool UpdateAI(float dt) => true;
	/// <summary>Heads for the point and stops within distance of it; true once there.</summary>
	protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
	{
		Vector3 to = point - transform.position;
		to.y = 0;
		if (to.magnitude <= dist) { m_character.SetMoveDir(Vector3.zero); return true; }
		m_character.SetRun(run);
		m_character.SetMoveDir(to.normalized);
		return false;
	}
}

public class MonsterAI : BaseAI
{
	public float m_viewRange = 30;
	/// <summary>Chases the nearest living player in view.</summary>
	protected override bool UpdateAI(float dt)
	{
		Player target = null;
		float best = m_viewRange;
		foreach (Player p in Player.GetAllPlayers())
			if (p && !p.IsDead() && Vector3.Distance(p.transform.position, transform.position) < best) { best = Vector3.Distance(p.transform.position, transform.position); target = p; }
		if (target) MoveTo(dt, target.transform.position, 1.5f, true);
		else m_character.SetMoveDir(Vector3.zero);
		return true;
	}
}
