/*
 * Clones the vanilla Mushroom item into a single-stack heart item, and builds a persistent
 * networked decoration prefab that carries HomeMykorr. Both are registered with ObjectDB and
 * ZNetScene. On the client, Harmony prefixes catch uses of the heart from UseItem, the hotbar, an
 * inventory right-click or a fallback key. TryUse then measures a spot in front of the player and
 * routes a toggle request to the server. Toggle checks the sender's own player ZDO and allows one
 * request per peer every two seconds. It then destroys every decoration tagged with that
 * character's ID, or spawns a new one tagged with the character, birth time and a seed. Results
 * come back as centre-screen notices through NoticeRpc, or are shown directly on a host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EvreRia.Nature;

internal static class Companion
{
    /// <summary>
    /// Pet and Seed are prefab names, looked up through Plugin.Hash in the prefab map and in ZDO
    /// prefab checks.
    /// </summary>
    internal const string Pet = "BR_MiniMykorr";
    internal const string Seed = "BR_MykorrHeart";
    internal const float Height = 1.1f;
    /// <summary>
    /// Routed RPCs are registered by name, so client and server must agree on these two strings.
    /// </summary>
    private const string ToggleRpc = "BR_MiniMykorr_Home_02";
    private const string NoticeRpc = "BR_MiniMykorr_Notice_02";

    private static ConfigEntry<KeyCode> fallbackKey;
    /// <summary>
    /// Set after the first exception in ClientTick; it keeps the fallback key off until Reset.
    /// </summary>
    private static bool keyUnavailable;
    private static GameObject itemRoot;
    private static GameObject seed;
    /// <summary>
    /// Maps sender peer ID to the Brain.Now time of that peer's last accepted toggle request.
    /// </summary>
    private static readonly Dictionary<long, double> lastRequest = new();
    /// <summary>
    /// The next five handles are resolved by reflection and may be null. Toggle reports the
    /// registry as unavailable when destroy, setOwner or objects is missing, ClientTick does
    /// nothing without takeInput, and Connected accepts any peer without getPeer.
    /// </summary>
    private static readonly MethodInfo destroy = AccessTools.Method(typeof(ZDOMan), "DestroyZDO", new[] { typeof(ZDO) });
    private static readonly MethodInfo setOwner = AccessTools.Method(typeof(ZDO), "SetOwner", new[] { typeof(long) });
    private static readonly MethodInfo getPeer = AccessTools.Method(typeof(ZNet), "GetPeer", new[] { typeof(long) });
    private static readonly FieldInfo objects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
    private static readonly MethodInfo takeInput = AccessTools.Method(typeof(Player), "TakeInput");
    /// <summary>
    /// When ZDOVars is absent, the lookup runs against Companion, which has no s_playerID, so the
    /// field is null and CharacterId falls back to the "playerID" string key.
    /// </summary>
    private static readonly FieldInfo playerIdField = AccessTools.Field(AccessTools.TypeByName("ZDOVars") ?? typeof(Companion), "s_playerID");

    internal static void Configure(ConfigFile config)
    {
        fallbackKey = config.Bind("Companion", "SummonKey", KeyCode.J, "Optional fallback key for placing or dismissing Mini Mykorr while carrying a heart. None disables it.");
    }

    internal static void Reset()
    {
        lastRequest.Clear();
        keyUnavailable = false;
    }

    internal static void RegisterRpc(ZRoutedRpc rpc)
    {
        rpc.Register<ZPackage>(ToggleRpc, Toggle);
        rpc.Register<ZPackage>(NoticeRpc, Notice);
    }

    private static void Send(long peer, string message)
    {
        // On a host the target can be the local server peer, so the notice is shown directly
        // instead of routed through NoticeRpc.
        if (peer == Plugin.ServerPeerId() && Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
        else
        {
            var package = new ZPackage();
            package.Write(message);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, NoticeRpc, package);
        }
    }

    private static void Notice(long sender, ZPackage p)
    {
        // Only messages from the server peer are shown, so no other peer can post notices on this
        // client.
        if (sender != Plugin.ServerPeerId() || !Player.m_localPlayer) return;
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, p.ReadString());
    }

    private static GameObject EnsureSeed(GameObject original)
    {
        // The heart is built once and cached. Later calls return the cache even when original is
        // null.
        if (seed) return seed;
        if (!original) return null;
        itemRoot = new GameObject("BR Nature items");
        // The inactive, scene-surviving root keeps the template out of play. Its own active flag
        // is set true so instantiated copies are active.
        itemRoot.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(itemRoot);
        seed = UnityEngine.Object.Instantiate(original, itemRoot.transform, false);
        seed.name = Seed;
        seed.SetActive(true);
        var drop = seed.GetComponent<ItemDrop>();
        drop.m_itemData = drop.m_itemData.Clone();
        drop.m_itemData.m_dropPrefab = seed;
        var cloneMethod = AccessTools.Method(typeof(object), "MemberwiseClone");
        // m_shared is replaced with its own shallow copy, so the edits below go to an object
        // belonging to the heart.
        drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)cloneMethod.Invoke(drop.m_itemData.m_shared, null);
        var shared = drop.m_itemData.m_shared;
        shared.m_name = "Heart of Mykorr";
        shared.m_description = "A living fragment of the Lord of Mycelium. Use to place or dismiss a talking decoration. Stand on a clear floor and face your chosen spot. One per character in each world. Not consumed.";
        shared.m_maxStackSize = 1;
        shared.m_weight = 0.5f;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        foreach (string name in new[] { "m_food", "m_foodStamina", "m_foodEitr", "m_foodBurnTime", "m_foodRegen" })
        {
            var field = AccessTools.Field(shared.GetType(), name);
            // Only fields that exist and are floats are zeroed; missing names are skipped.
            if (field != null && field.FieldType == typeof(float)) field.SetValue(shared, 0f);
        }
        // The icon is loaded only when graphics are available. If decoding fails, the texture is
        // destroyed and the cloned icons stay. Exceptions are logged.
        if (Plugin.Graphics)
            try
            {
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (ImageConversion.LoadImage(tex, File.ReadAllBytes(Path.Combine(Plugin.Assets, "companion_icon.png"))))
                    shared.m_icons = new[] { Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(.5f, .5f)) };
                else UnityEngine.Object.Destroy(tex);
            }
            catch (Exception ex)
            {
                Plugin.Error(ex);
            }
        return seed;
    }

    private static void RegisterItem(ObjectDB db)
    {
        if (!db || db.m_items == null) return;
        var item = EnsureSeed(db.m_items.Find(x => x && x.name == "Mushroom"));
        if (!item) return;
        // Awake and CopyOtherDB both call this, and the Contains check keeps the heart from being
        // added twice. UpdateItemHashes then rebuilds the lookup tables so they include it.
        if (!db.m_items.Contains(item)) db.m_items.Add(item);
        AccessTools.Method(typeof(ObjectDB), "UpdateItemHashes")?.Invoke(db, null);
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private class DbAwake
    {
        private static void Postfix(ObjectDB __instance) => RegisterItem(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    private class DbCopy
    {
        private static void Postfix(ObjectDB __instance) => RegisterItem(__instance);
    }

    internal static void Register(ZNetScene scene, Transform parent, Dictionary<int, GameObject> map)
    {
        var item = EnsureSeed(scene.GetPrefab("Mushroom"));
        // Prefabs already in the map are skipped, so repeated calls do not add duplicates to the
        // map or to m_prefabs.
        if (item && !map.ContainsKey(Plugin.Hash(Seed)))
        {
            map.Add(Plugin.Hash(Seed), item);
            scene.m_prefabs.Add(item);
        }
        if (ObjectDB.instance) RegisterItem(ObjectDB.instance);
        if (map.ContainsKey(Plugin.Hash(Pet))) return;
        var go = new GameObject(Pet);
        // Created inactive so the ZNetView and HomeMykorr are attached before either component
        // wakes. The ZNetView is persistent, so placed copies are saved with the world.
        go.SetActive(false);
        go.transform.SetParent(parent, false);
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<HomeMykorr>();
        go.SetActive(true);
        map.Add(Plugin.Hash(Pet), go);
        scene.m_prefabs.Add(go);
        Plugin.Log("Registered BR_MiniMykorr and BR_MykorrHeart");
    }

    internal static void BossLoot(Vector3 p, string type)
    {
        var scene = ZNetScene.instance;
        var heart = scene.GetPrefab(Seed);
        // The heart drops 0.6 above the point.
        if (heart) UnityEngine.Object.Instantiate(heart, p + Vector3.up * .6f, Quaternion.identity);
        // The boss's mushroom type is used if it is a harvest mushroom, otherwise Mushroom.
        // Random.Range with ints excludes the maximum, so 12 to 18 copies scatter within a 0.9
        // radius at height 0.55.
        var food = scene.GetPrefab(Plugin.IsHarvestMushroom(type) ? type : "Mushroom");
        if (!food || !food.GetComponent<ItemDrop>()) return;
        var count = UnityEngine.Random.Range(12, 19);
        for (var i = 0; i < count; i++)
        {
            var offset = UnityEngine.Random.insideUnitCircle * .9f;
            UnityEngine.Object.Instantiate(food, p + new Vector3(offset.x, .55f, offset.y), Quaternion.identity);
        }
    }

    private static bool IsHeart(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        if (item.m_dropPrefab)
        {
            var name = item.m_dropPrefab.name;
            // Instantiated copies carry a "(Clone)" suffix. The display-name check is used when
            // the drop prefab does not match.
            if (name == Seed || name == Seed + "(Clone)") return true;
        }
        return item.m_shared != null && item.m_shared.m_name == "Heart of Mykorr";
    }

    private static bool TryUse(Humanoid player, ItemDrop.ItemData item, string route)
    {
        // Returning false lets the game handle the item as usual; returning true makes the calling
        // prefix skip the game's own use. Non-local players, non-heart items and items outside the
        // inventory pass through.
        if (!player || player != Player.m_localPlayer || !IsHeart(item)) return false;
        var inventory = player.GetInventory();
        if (inventory == null || !inventory.GetAllItems().Contains(item)) return false;
        // A dead player's use is swallowed without doing anything.
        if (Player.m_localPlayer.IsDead()) return true;
        try
        {
            var zn = player.GetComponent<ZNetView>();
            if (!zn || !zn.IsValid() || !zn.IsOwner() || !ZNet.instance)
            {
                player.Message(MessageHud.MessageType.Center, "Mini Mykorr: player connection is not ready.");
                return true;
            }

            Plugin.EnsureBus();
            var server = Plugin.ServerPeerId();
            if (server == 0 || ZRoutedRpc.instance == null)
            {
                player.Message(MessageHud.MessageType.Center, "Mini Mykorr: server connection is not ready.");
                return true;
            }

            var forward = player.transform.forward;
            forward.y = 0f;
            forward = forward.normalized;
            var place = player.transform.position + forward * 1.35f;
            // The spot is 1.35 ahead along the flattened facing. It must find ground within 1.8
            // and lie less than 1.65 above or below the player.
            var ok = Brain.Ground(ref place, 1.8f) && Mathf.Abs(place.y - player.transform.position.y) < 1.65f;
            // A 0.22-radius capsule from 0.25 to 0.9 above the spot must hit no piece, static or
            // default collider. A failed check is still sent, because the server ignores ok when
            // it is dismissing.
            if (ok) ok = !Physics.CheckCapsule(place + Vector3.up * .25f, place + Vector3.up * .9f, .22f, LayerMask.GetMask("piece", "static_solid", "Default"), QueryTriggerInteraction.Ignore);
            var request = new ZPackage();
            request.Write(zn.GetZDO().m_uid);
            request.Write(ok);
            request.Write(place);
            request.Write(forward);
            Plugin.Log("[BR Companion] Heart used via " + route + "; requesting toggle.");
            // A host calls Toggle directly with a new package built from the written bytes, so
            // reading starts at the beginning.
            if (ZNet.instance.IsServer()) Toggle(server, new ZPackage(request.GetArray()));
            else ZRoutedRpc.instance.InvokeRoutedRPC(server, ToggleRpc, request);
        }
        catch (Exception ex)
        {
            Plugin.Error(ex);
            player.Message(MessageHud.MessageType.Center, "Mini Mykorr: summon failed. See BepInEx log.");
        }
        return true;
    }

    [HarmonyPatch(typeof(Humanoid), "UseItem", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) })]
    private class Use
    {
        [HarmonyPrepare]
        private static bool Prepare() => AccessTools.Method(typeof(Humanoid), "UseItem", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) }) != null;
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData __1) => !TryUse(__instance, __1, "UseItem");
    }

    [HarmonyPatch(typeof(Player), "UseHotbarItem", new[] { typeof(int) })]
    private class HotbarUse
    {
        [HarmonyPrepare]
        private static bool Prepare() => AccessTools.Method(typeof(Player), "UseHotbarItem", new[] { typeof(int) }) != null;
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(Player __instance, int __0) => __instance != Player.m_localPlayer || __0 < 1 || __0 > 8 || !TryUse(__instance, __instance.GetInventory()?.GetItemAt(__0 - 1, 0), "hotbar");
    }

    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem", new[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i) })]
    private class InventoryUse
    {
        [HarmonyPrepare]
        private static bool Prepare() => AccessTools.Method(typeof(InventoryGui), "OnRightClickItem", new[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i) }) != null;
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(ItemDrop.ItemData __1) => !TryUse(Player.m_localPlayer, __1, "inventory");
    }

    internal static void ClientTick()
    {
        // The key is ignored without graphics, when set to None, or once an error has disabled it.
        if (keyUnavailable || !Plugin.Graphics || !Player.m_localPlayer || fallbackKey == null || fallbackKey.Value == KeyCode.None || takeInput == null) return;
        try
        {
            if (!Input.GetKeyDown(fallbackKey.Value)) return;
            var player = Player.m_localPlayer;
            // TakeInput is false while menus or chat hold input, so the key does nothing then.
            // Only the first heart found is used.
            if (!(bool)takeInput.Invoke(player, null) || player.IsDead()) return;
            var inventory = player.GetInventory();
            if (inventory == null) return;
            foreach (var item in inventory.GetAllItems())
                if (IsHeart(item))
                {
                    TryUse(player, item, "fallback key");
                    break;
                }
        }
        catch (Exception ex)
        {
            keyUnavailable = true;
            Plugin.Error(ex);
        }
    }
    /// <summary>
    /// The server peer always counts as connected. When GetPeer could not be resolved, every peer
    /// counts.
    /// </summary>
    private static bool Connected(long peer) => peer == Plugin.ServerPeerId() || getPeer == null || getPeer.Invoke(ZNet.instance, new object[] { peer }) != null;

    private static ZDO PlayerData(long peer, ZDOID id)
    {
        var z = ZDOMan.instance.GetZDO(id);
        // Ties the request to the sender's own player object. Another peer's ZDO ID, or a
        // non-player ZDO, yields null.
        return z != null && z.GetOwner() == peer && z.GetPrefab() == Plugin.Hash("Player") && Connected(peer) ? z : null;
    }

    private static bool Alive(ZDOID id, ZDO z)
    {
        // A loaded Player object gives the most current death state. Otherwise the ZDO health is
        // read, defaulting to alive when unset.
        foreach (var player in Player.GetAllPlayers())
            if (player)
            {
                var view = player.GetComponent<ZNetView>();
                if (view && view.IsValid() && view.GetZDO().m_uid.Equals(id)) return !player.IsDead();
            }
        return z.GetFloat("health", 1f) > 0f;
    }

    private static long CharacterId(ZDO z)
    {
        if (playerIdField?.GetValue(null) is int hash) return z.GetLong(hash, 0);
        return z.GetLong("playerID", 0);
    }

    private static bool Finite(Vector3 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

    private static bool Retire(ZDO z)
    {
        try
        {
            // Ownership moves to this session before DestroyZDO is called.
            setOwner.Invoke(z, new object[] { ZDOMan.GetSessionID() });
            destroy.Invoke(ZDOMan.instance, new object[] { z });
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Error(ex);
            return false;
        }
    }

    private static void Toggle(long sender, ZPackage p)
    {
        // Runs only on the server.
        if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
        try
        {
            var owner = p.ReadZDOID();
            var ok = p.ReadBool();
            var place = p.ReadVector3();
            var aim = p.ReadVector3();
            var data = PlayerData(sender, owner);
            if (data == null || !Alive(owner, data))
            {
                Send(sender, "Mini Mykorr: player not ready.");
                return;
            }
            var character = CharacterId(data);
            if (character == 0)
            {
                Send(sender, "Mini Mykorr: character ID not ready.");
                return;
            }
            var now = Brain.Now;
            // Validation runs before the rate limit, so rejected requests do not use up the
            // window. Example: requests at 10.0, 11.5 and 12.1 are accepted, ignored without a
            // message, and accepted.
            if (lastRequest.TryGetValue(sender, out var last) && now - last < 2) return;
            lastRequest[sender] = now;
            if (destroy == null || setOwner == null || !(objects?.GetValue(ZDOMan.instance) is IDictionary all))
            {
                Send(sender, "Mini Mykorr: world registry unavailable. Check the BepInEx log.");
                Plugin.Log("[BR Home] Missing native ZDO registry/cleanup API.");
                return;
            }
            var owned = new List<ZDO>();
            // Scans the whole ZDO registry, so a decoration far from the player is still found.
            // Every match is removed, which keeps at most one per character.
            foreach (var entry in all.Values)
                if (entry is ZDO candidate && candidate.GetPrefab() == Plugin.Hash(Pet) && candidate.GetLong("br_home_character", 0) == character) owned.Add(candidate);
            if (owned.Count > 0)
            {
                var allOk = true;
                foreach (var z in owned)
                    if (!Retire(z)) allOk = false;
                Send(sender, allOk ? "Mini Mykorr: Fine. Back into the dirt!" : "Mini Mykorr: dismissal failed. See log.");
                return;
            }
            // The position is checked against the server-side player position with a 3.5 limit. A
            // unit aim has squared length 1, which fits the allowed range of 0.25 to 2.
            if (!ok || !Finite(place) || !Finite(aim) || Vector3.Distance(data.GetPosition(), place) > 3.5f || aim.sqrMagnitude < .25f || aim.sqrMagnitude > 2)
            {
                Send(sender, "Find a clear floor in front of you to place Mini Mykorr.");
                return;
            }
            var prefab = ZNetScene.instance.GetPrefab(Pet);
            if (!prefab)
            {
                Send(sender, "Mini Mykorr: decoration prefab unavailable.");
                return;
            }
            aim.y = 0f;
            // An aim that was mostly vertical is dropped here without a message.
            if (aim.sqrMagnitude < .25f) return;
            // The decoration faces opposite to aim, toward the player.
            var spot = UnityEngine.Object.Instantiate(prefab, place, Quaternion.LookRotation(-aim.normalized, Vector3.up));
            var view = spot.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
            {
                UnityEngine.Object.Destroy(spot);
                Send(sender, "Mini Mykorr: network spawn failed.");
                return;
            }
            var spawned = view.GetZDO();
            spawned.Set("br_home_character", character);
            // Birth is stored in milliseconds of Brain.Now; HomeMykorr reads it back as the
            // decoration's age. The seed, from 1 to 9,999,999, offsets which line is spoken.
            spawned.Set("br_birth", (long)(now * 1000.0));
            spawned.Set("br_home_seed", UnityEngine.Random.Range(1, 10000000));
            Plugin.Log("[BR Home] Placed BR_MiniMykorr");
            Send(sender, "Mini Mykorr: I demand a throne!");
        }
        catch (Exception ex)
        {
            Plugin.Error(ex);
            Send(sender, "Mini Mykorr: placement failed. See BepInEx log.");
        }
    }
}
