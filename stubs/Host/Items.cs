// Stand-in for the host game's items and world objects: ItemDrop and its item data, Inventory,
// the inventory screen, ObjectDB, Pickable, MessageHud, Minimap, TreeBase and Piece.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector2i
{
	public int x, y;
	public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
	public ItemData m_itemData = new ItemData();

	[Serializable]
	public class ItemData
	{
		public enum ItemType { None, Material, Consumable, OneHandedWeapon }

		[Serializable]
		public class SharedData
		{
			public string m_name = "";
			public string m_description = "";
			public int m_maxStackSize = 1;
			public float m_weight = 1;
			public ItemType m_itemType = ItemType.Material;
			public Sprite[] m_icons = new Sprite[0];
			public float m_food;
		}

		public SharedData m_shared = new SharedData();
		public int m_stack = 1;
		public Vector2i m_gridPos;
		public GameObject m_dropPrefab;
		public ItemData Clone() => (ItemData)MemberwiseClone();
	}

	/// <summary>Items dropped into the world remember the prefab they came from.</summary>
	void Awake()
	{
		if (m_itemData.m_dropPrefab || !ObjectDB.instance) return;
		string name = gameObject.name.Replace("(Clone)", "");
		m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(name);
	}
}

public class Inventory
{
	readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
	public int m_width = 8, m_height = 4;

	public List<ItemDrop.ItemData> GetAllItems() => items;
	public bool ContainsItem(ItemDrop.ItemData item) => items.Contains(item);
	public ItemDrop.ItemData GetItemAt(int x, int y) => items.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
	/// <summary>Fills stacks of the same item first, then the first free slots, row by row.</summary>
	public bool AddItem(ItemDrop.ItemData item)
	{
		int left = item.m_stack;
		foreach (ItemDrop.ItemData stack in items)
			if (left > 0 && stack.m_shared.m_name == item.m_shared.m_name && stack.m_stack < stack.m_shared.m_maxStackSize)
			{
				int moved = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
				stack.m_stack += moved; left -= moved;
			}
		for (int slot = 0; left > 0 && slot < m_width * m_height; slot++)
		{
			if (GetItemAt(slot % m_width, slot / m_width) != null) continue;
			ItemDrop.ItemData copy = item.Clone();
			copy.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
			copy.m_gridPos = new Vector2i(slot % m_width, slot / m_width);
			items.Add(copy);
			left -= copy.m_stack;
		}
		return left == 0;
	}
	public void RemoveOneItem(ItemDrop.ItemData item)
	{
		if (--item.m_stack <= 0) items.Remove(item);
	}
}

/// <summary>One grid of slots on the inventory screen.</summary>
public class InventoryGrid : MonoBehaviour { }

public class InventoryGui : MonoBehaviour
{
	public static InventoryGui instance { get; private set; }
	public bool m_visible;
	void Awake() => instance = this;
	public static bool IsVisible() => instance && instance.m_visible;
	/// <summary>A right click on a slot uses the item in it.</summary>
	void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
	{
		if (item != null && Player.m_localPlayer) Player.m_localPlayer.UseItem(Player.m_localPlayer.GetInventory(), item, true);
	}
}

public class ObjectDB : MonoBehaviour
{
	public static ObjectDB instance { get; private set; }
	public List<GameObject> m_items = new List<GameObject>();
	readonly Dictionary<int, GameObject> itemByHash = new Dictionary<int, GameObject>();

	void Awake() { instance = this; UpdateItemHashes(); }
	public void CopyOtherDB(ObjectDB other) { m_items = new List<GameObject>(other.m_items); UpdateItemHashes(); }
	void UpdateItemHashes()
	{
		itemByHash.Clear();
		foreach (GameObject item in m_items) if (item) itemByHash[item.name.GetStableHashCode()] = item;
	}
	public GameObject GetItemPrefab(string name) => itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null;
}

public class Pickable : MonoBehaviour
{
	public GameObject m_itemPrefab;
	public int m_amount = 1;
	bool m_picked;
	ZNetView m_nview;

	void Awake() => m_nview = GetComponent<ZNetView>();
	/// <summary>A player's pick, sent to the owner, who runs RPC_Pick.</summary>
	public bool Interact(Humanoid character)
	{
		if (m_picked || !m_nview || !m_nview.IsValid()) return false;
		RPC_Pick(ZDOMan.GetSessionID(), 0);
		return true;
	}
	/// <summary>Drops the item beside the plant and marks it picked.</summary>
	void RPC_Pick(long sender, int bonus)
	{
		if (!m_nview.IsOwner() || m_picked) return;
		for (int i = 0; i < m_amount + bonus; i++) Instantiate(m_itemPrefab, transform.position + Vector3.up * .2f, Quaternion.identity);
		m_picked = true;
		m_nview.GetZDO().Set("picked", true);
	}
}

public class MessageHud : MonoBehaviour
{
	public enum MessageType { TopLeft = 1, Center = 2 }
	public static MessageHud instance { get; private set; }
	/// <summary>Every message shown, in order.</summary>
	public readonly List<(MessageType, string)> m_shown = new List<(MessageType, string)>();
	void Awake() => instance = this;
	public void ShowMessage(MessageType type, string text) { m_shown.Add((type, text)); Console.WriteLine("[" + type + "] " + text); }
}

public class Minimap : MonoBehaviour
{
	public static Minimap instance { get; private set; }
	public GameObject m_smallRoot;
	void Awake() => instance = this;
}

/// <summary>A tree standing in the world.</summary>
public class TreeBase : MonoBehaviour { }
/// <summary>Something a player has built.</summary>
public class Piece : MonoBehaviour { }
