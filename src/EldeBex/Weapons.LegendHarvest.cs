/*
 * Gives quest credit when a legendary weapon fells a tree or breaks an ore rock, by wrapping the
 * game's own damage RPCs. Damage arms a thread-static outgoing record around the target's Damage
 * call. The InvokeRPC prefix then replaces the native damage RPC with a custom one whose packet
 * carries the hit, the hit area and the attacker's strike. The target's owner runs the native
 * handler, compares health before and after, claims the kill once through a ZDO flag, and routes a
 * credit message to the attacker's peer. That peer accepts the credit only if it matches an
 * expectation recorded when the hit was sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EldeBex;

internal static class LegendHarvest
{
    /// <summary>
    /// Who struck: the captured strike plus the attacker's ZDOID, owning peer and player id, all of
    /// which Valid requires to be set.
    /// </summary>
    private sealed class Source
    {
        internal LegendStrike Strike;
        internal ZDOID Attacker;
        internal long Peer;
        internal long PlayerId;
    }

    /// <summary>
    /// Armed only while Damage runs, so Intercept can recognise the native RPC that this call
    /// produces.
    /// </summary>
    private sealed class Outgoing
    {
        internal Component Target;
        internal ZNetView View;
        internal Source Source;
        internal bool Ore;
    }

    /// <summary>
    /// Owner-side state for one native damage call; Destroying fills After and Claimed if the
    /// object is destroyed during the call.
    /// </summary>
    private sealed class Result
    {
        internal Component Target;
        internal ZNetView View;
        internal ZDO Data;
        internal float Before;
        internal float After;
        internal bool Claimed;
    }

    /// <summary>
    /// Sender-side expectation per target ZDOID: the player/item/kind keys that struck it and the
    /// owners it was sent to, checked when credit arrives.
    /// </summary>
    private sealed class Expected
    {
        internal bool Ore;
        internal readonly HashSet<string> Items = new(StringComparer.Ordinal);
        internal readonly HashSet<long> Owners = new();
    }

    private const int Protocol = 1;
    private const int MaxPacket = 64 * 1024;
    private const string DamageRpc = "EldeBex.LegendHarvestDamage.v1";
    private const string CreditRpc = "EldeBex.LegendHarvestCredit.v1";
    private const string ClaimKey = "EldeBex.LegendHarvestClaim.v1";
    /// <summary>
    /// Thread-static and saved and restored around each use, so nested calls leave the outer value
    /// in place afterwards.
    /// </summary>
    [ThreadStatic]
    private static Outgoing outgoing;
    [ThreadStatic]
    private static Result applying;
    /// <summary>
    /// Intercept evicts the oldest entries, in pendingOrder order, once 2048 are held.
    /// </summary>
    private static readonly Dictionary<ZDOID, Expected> pending = new();
    private static readonly Queue<ZDOID> pendingOrder = new();
    private static ZRoutedRpc router;
    /// <summary>
    /// Views that already carry the damage handler; a view takes each RPC name only once.
    /// </summary>
    private static readonly ConditionalWeakTable<ZNetView, Component> registered = new();
    /// <summary>
    /// Prefab names whose presence in a drop table marks a rock or destructible as ore.
    /// </summary>
    private static readonly HashSet<string> MineralDrops = new(StringComparer.Ordinal)
    {
        "CopperOre", "TinOre", "IronScrap", "SilverOre",
        "FlametalOre", "FlametalOreNew", "GoldOre", "BlackMetalScrap", "Obsidian"
    };
    /// <summary>
    /// Open-instance delegates to the game's private RPC handlers, so the owner can run native
    /// damage directly after unpacking the custom packet.
    /// </summary>
    private static readonly System.Action<TreeBase, long, HitData> TreeDamage =
        AccessTools.MethodDelegate<System.Action<TreeBase, long, HitData>>(
            AccessTools.Method(typeof(TreeBase), "RPC_Damage"));
    private static readonly System.Action<Destructible, long, HitData> DestructibleDamage =
        AccessTools.MethodDelegate<System.Action<Destructible, long, HitData>>(
            AccessTools.Method(typeof(Destructible), "RPC_Damage"));
    private static readonly System.Action<MineRock, long, HitData, int> RockDamage =
        AccessTools.MethodDelegate<System.Action<MineRock, long, HitData, int>>(
            AccessTools.Method(typeof(MineRock), "RPC_Hit"));
    private static readonly System.Action<MineRock5, long, HitData, int> Rock5Damage =
        AccessTools.MethodDelegate<System.Action<MineRock5, long, HitData, int>>(
            AccessTools.Method(typeof(MineRock5), "RPC_Damage"));
    private static readonly System.Func<MineRock, float> RockHealth =
        AccessTools.MethodDelegate<System.Func<MineRock, float>>(
            AccessTools.Method(typeof(MineRock), "GetHealth"));
    /// <summary>
    /// Reflection cache keyed by runtime type and field name; a missing field is cached as null, so
    /// the lookup is not repeated.
    /// </summary>
    private static readonly Dictionary<Type, Dictionary<string, FieldInfo>> fields = new();

    private static object Field(object value, string name)
    {
        if (value is null) return null;
        var type = value.GetType();
        if (!fields.TryGetValue(type, out var byName))
        {
            fields[type] = byName = new Dictionary<string, FieldInfo>();
        }
        if (!byName.TryGetValue(name, out var field))
        {
            byName[name] = field = AccessTools.Field(type, name);
        }
        return field?.GetValue(value);
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    private static float Number(object value, string name)
    {
        return Field(value, name) is float result ? result : float.NaN;
    }

    private static ZNetView View(Component component)
    {
        // The Unity bool check turns a destroyed component into null before GetComponent is
        // reached.
        return (component ? component : null) is { } found ? found.GetComponent<ZNetView>() : null;
    }

    private static string EventId(ZDOID id)
    {
        // The world UID, or 0 without ZNet, joined to the ZDOID by a colon; the receiver
        // recomputes this and rejects a mismatch.
        return $"{(ZNet.instance ? ZNet.instance.GetWorldUID() : 0).ToString(CultureInfo.InvariantCulture)}:{id}";
    }

    private static string ItemKey(Source source)
    {
        // Links a credit to an expectation through the same player id, item id and strike kind.
        return $"{source.PlayerId}/{source.Strike.ItemId}/{source.Strike.Kind}";
    }

    private static bool Valid(Source source)
    {
        return source is not null && QuestRuntime.Valid(source.Strike) &&
            !source.Attacker.IsNone() && source.Peer != 0 && source.PlayerId != 0;
    }

    private static bool Compatible(Source source, bool ore)
    {
        // Ore needs an ArmourFang strike for which Has(8) holds; wood needs a BeardedAxe strike.
        return Valid(source) &&
            (ore
                ? source.Strike.Kind == "ArmourFang" &&
                    source.Strike.Has(8)
                : source.Strike.Kind == "BeardedAxe");
    }

    private static bool DropsOre(object table)
    {
        if (Field(table, "m_drops") is not IEnumerable drops) return false;
        return drops.Cast<object>().Any(drop =>
            Field(drop, "m_item") is GameObject item && item &&
                MineralDrops.Contains(Utils.GetPrefabName(item)));
    }

    private static bool Resource(Component target, out bool ore)
    {
        ore = false;
        // Anything under a Piece or WearNTear is never a harvest target.
        if (!target || target.GetComponentInParent<Piece>() || target.GetComponentInParent<WearNTear>())
        {
            return false;
        }
        // Trees always count, as non-ore.
        if (target is TreeBase) return true;
        if (target is MineRock or MineRock5)
        {
            ore = true;
            return DropsOre(Field(target, "m_dropItems"));
        }
        // A destructible counts only when AxeHarvesting.Resource returns 2, it spawns nothing on
        // destruction, and its DropOnDestroyed table holds a mineral.
        if (target is Destructible && AxeHarvesting.Resource((IDestructible)target) == 2)
        {
            if (Field(target, "m_spawnWhenDestroyed") is GameObject spawned && spawned) return false;
            ore = true;
            var drop = target.GetComponent<DropOnDestroyed>();
            return drop && DropsOre(Field(drop, "m_dropWhenDestroyed"));
        }
        return false;
    }

    private static void RegisterRouter()
    {
        // Runs once per ZRoutedRpc instance; a new router drops the expectations recorded under
        // the old one before the credit handler is registered on it.
        if (ZRoutedRpc.instance is not { } current || current == router) return;
        pending.Clear();
        pendingOrder.Clear();
        current.Register<ZPackage>(CreditRpc, ReceiveCredit);
        router = current;
    }

    internal static void Register(Component target)
    {
        // Each view gets the handler once; the lambda captures this target so ReceiveDamage knows
        // which component was hit.
        if (View(target) is { } view && view.IsValid() && !registered.TryGetValue(view, out _))
        {
            registered.Add(view, target);
            view.Register<ZPackage>(DamageRpc, (sender, packet) => ReceiveDamage(target, sender, packet));
        }
        // Called even when the view is already registered, so a router created later still gets
        // the credit handler.
        RegisterRouter();
    }

    internal static void Damage(IDestructible target, HitData hit, ItemDrop.ItemData weapon)
    {
        var component = target as Component;
        var attacker = hit?.GetAttacker() as Player;
        var strike = QuestRuntime.Capture(weapon, attacker, null);
        var view = View(component);
        var playerView = View(attacker);
        // Outgoing is cleared first, so a failed check never leaves an outer record armed for this
        // target.
        var previous = outgoing;
        outgoing = null;
        // Only the client that owns the attacking player's view sends the custom RPC, so Peer is
        // that client's own owner id.
        if (strike is not null && component && Resource(component, out var ore) &&
            view && view.IsValid() && playerView && playerView.IsValid() && playerView.IsOwner())
        {
            var source = new Source
            {
                Strike = strike,
                Attacker = attacker.GetZDOID(),
                Peer = playerView.GetZDO().GetOwner(),
                PlayerId = attacker.GetPlayerID()
            };
            if (Compatible(source, ore))
            {
                Register(component);
                outgoing = new Outgoing
                {
                    Target = component,
                    View = view,
                    Source = source,
                    Ore = ore
                };
            }
        }
        // The finally block restores the outer record even if Damage throws.
        try { target.Damage(hit); }
        finally { outgoing = previous; }
    }

    private static bool NativeRpc(Component target, string name)
    {
        // MineRock's native damage RPC is named Hit; the other three types use RPC_Damage.
        return target is MineRock ? name == "Hit" : name == "RPC_Damage";
    }

    private static int AreaCount(Component target)
    {
        return Field(target, "m_hitAreas") is IList areas ? areas.Count : 0;
    }

    /// <summary>
    /// A rock addresses a hit area by an index from 0 to AreaCount-1; trees and destructibles carry
    /// no area, encoded as -1.
    /// </summary>
    private static bool ValidArea(Component target, int index)
    {
        return target is MineRock or MineRock5
            ? index >= 0 && index < AreaCount(target)
            : index == -1;
    }

    internal static bool Intercept(ZNetView view, string name, object[] args)
    {
        // Returning true lets the original InvokeRPC run unchanged, so any call not produced by
        // the armed Damage passes through.
        if (outgoing is not { } sent || sent.View != view ||
            !NativeRpc(sent.Target, name) || args is not { Length: >= 1 } ||
            args[0] is not HitData hit)
        {
            return true;
        }
        // For rocks the second argument is the hit area: args {hit, 3} on a rock with 5 areas
        // gives area 3, while a missing or non-int argument gives -1 and fails ValidArea.
        var area = sent.Target is MineRock or MineRock5
            ? args.Length == 2 && args[1] is int radius ? radius : -1
            : -1;
        // A hit attributed to a different attacker is left to the native path.
        if (!ValidArea(sent.Target, area) || hit.m_attacker != sent.Source.Attacker)
        {
            return true;
        }
        RegisterRouter();
        if (router is null) return true;
        var id = view.GetZDO().m_uid;
        // The first hit on a target creates its expectation; at 2048 entries, the oldest queued
        // ids are evicted first.
        if (!pending.TryGetValue(id, out var expected))
        {
            while (pending.Count >= 2048 && pendingOrder.Count > 0)
            {
                pending.Remove(pendingOrder.Dequeue());
            }
            // Ids removed on credit stay in the queue, so once it reaches 4096 entries it is
            // rebuilt from the live keys.
            if (pendingOrder.Count >= 4096)
            {
                pendingOrder.Clear();
                foreach (var stale in pending.Keys) pendingOrder.Enqueue(stale);
            }
            pending[id] = expected = new Expected { Ore = sent.Ore };
            pendingOrder.Enqueue(id);
        }
        // Caps of 128 item keys and 8 owners bound each entry; keys or owners beyond the caps are
        // not recorded, and credit naming them is refused.
        if (expected.Items.Count < 128) expected.Items.Add(ItemKey(sent.Source));
        if (expected.Owners.Count < 8) expected.Owners.Add(view.GetZDO().GetOwner());
        // Packet layout is hit, area, protocol, then source; ReceiveDamage reads the fields in
        // this order.
        var packet = new ZPackage();
        hit.Serialize(ref packet);
        packet.Write(area);
        packet.Write(Protocol);
        Write(packet, sent.Source);
        // Cleared during the send so the custom InvokeRPC passes through this prefix.
        var previous = outgoing;
        outgoing = null;
        try { view.InvokeRPC(DamageRpc, packet); }
        finally { outgoing = previous; }
        // False skips the original native RPC, so the damage now travels only through DamageRpc.
        return false;
    }

    private static void Write(ZPackage packet, Source source)
    {
        packet.Write(source.Attacker);
        packet.Write(source.Peer);
        packet.Write(source.PlayerId);
        QuestRuntime.Write(packet, source.Strike);
    }

    private static Source Read(ZPackage packet)
    {
        var source = new Source
        {
            Attacker = packet.ReadZDOID(),
            Peer = packet.ReadLong(),
            PlayerId = packet.ReadLong(),
            Strike = QuestRuntime.Read(packet)
        };
        // Throws so that callers' catch blocks treat an incomplete source like a malformed packet.
        if (!Valid(source)) throw new FormatException("Invalid harvest source");
        return source;
    }

    private static void Native(Component target, long sender, HitData hit, int area)
    {
        if (target is TreeBase tree) TreeDamage(tree, sender, hit);
        else if (target is Destructible resource) DestructibleDamage(resource, sender, hit);
        else if (target is MineRock rock) RockDamage(rock, sender, hit, area);
        else if (target is MineRock5 rock5) Rock5Damage(rock5, sender, hit, area);
    }

    private static float Health(Component target, ZDO data)
    {
        // Trees and destructibles keep health in the ZDO "health" float, falling back to the
        // prefab's m_health.
        if (target is TreeBase or Destructible) return data.GetFloat("health", Number(target, "m_health"));
        var areas = Field(target, "m_hitAreas") as IList;
        if (areas is null || areas.Count == 0) return float.NaN;
        // Rocks sum area health in a double: areas 30, -5 and 20 give 50, since negatives count as
        // 0; any NaN or infinite area, or a sum above float.MaxValue, gives NaN.
        double total = 0;
        for (var i = 0; i < areas.Count; i++)
        {
            // MineRock keeps per-area health in ZDO keys Health0, Health1 and so on, defaulting to
            // GetHealth; MineRock5 reads each area's m_health field.
            var value = target is MineRock rock
                ? data.GetFloat($"Health{i.ToString(CultureInfo.InvariantCulture)}", RockHealth(rock))
                : Number(areas[i], "m_health");
            if (!Finite(value)) return float.NaN;
            total += Math.Max(0, value);
        }
        return total <= float.MaxValue ? (float)total : float.NaN;
    }

    /// <summary>
    /// Called from the destroy prefixes while native damage runs, so health can still be read from
    /// the ZDO before the object is gone.
    /// </summary>
    internal static void Destroying(ZNetView view)
    {
        if (applying is not { } result ||
            result.View != view || result.Claimed) return;
        var after = Health(result.Target, result.Data);
        result.After = after;
        // Claims only an unclaimed drop from positive health to zero or below: a value of 40
        // before and 0 after sets the claim flag.
        if (Finite(result.Before) && Finite(after) && result.Before > 0 &&
            after <= 0 && after < result.Before && !result.Data.GetBool(ClaimKey))
        {
            result.Data.Set(ClaimKey, true);
            result.Claimed = true;
        }
    }

    private static void ReceiveDamage(Component target, long sender, ZPackage packet)
    {
        var view = View(target);
        // Only the target's owner applies damage; missing or oversized packets are ignored.
        if (!view || !view.IsValid() || !view.IsOwner() || packet is null || packet.Size() > MaxPacket) return;
        HitData hit;
        int area;
        try
        {
            hit = new HitData();
            hit.Deserialize(ref packet);
            area = packet.ReadInt();
            // A bad hit or area drops the whole message, so no damage is applied.
            if (!ValidArea(target, area)) return;
        }
        catch { return; }
        Source source = null;
        var expectedOre = false;
        try
        {
            // From here a failure only clears source: the native damage still runs, but no credit
            // is sent.
            if (packet.ReadInt() != Protocol) throw new FormatException("Unsupported harvest protocol");
            source = Read(packet);
            // The sender must own the attacking player's view and match the packet's peer,
            // attacker and player id, and the strike must suit this resource's ore or wood kind.
            if (!Resource(target, out expectedOre) || !Compatible(source, expectedOre) ||
                hit.m_attacker != source.Attacker || sender != source.Peer ||
                hit.GetAttacker() is not Player player || !player || player.GetPlayerID() != source.PlayerId ||
                View(player) is not { } playerView || !playerView.IsValid() ||
                playerView.GetZDO().GetOwner() != sender)
            {
                throw new FormatException("Harvest sender or resource mismatch");
            }
        }
        catch { source = null; }
        var data = view.GetZDO();
        var before = Health(target, data);
        var result = new Result
        {
            Target = target,
            View = view,
            Data = data,
            Before = before,
            After = before
        };
        var previous = applying;
        // Destroying reacts only while a hit with a valid source is being applied.
        applying = source is null ? null : result;
        try { Native(target, sender, hit, area); }
        finally { applying = previous; }
        // No credit is given without a valid source or a positive starting health.
        if (source is null || !Finite(result.Before) || result.Before <= 0) return;
        if (!result.Claimed) result.After = Health(target, data);
        // A value of 40 before and -2 after passes; an after value of 40, or a NaN after value,
        // does not.
        if (!Finite(result.After) || result.After > 0 || result.After >= result.Before) return;
        if (!result.Claimed)
        {
            // The ZDO claim flag limits credit to one per object, even across repeated hits.
            if (!view || !view.IsValid() || data.GetBool(ClaimKey)) return;
            data.Set(ClaimKey, true);
            result.Claimed = true;
        }
        var platform = ZRoutedRpc.instance;
        if (platform is null) return;
        var uid = data.m_uid;
        var payload = new ZPackage();
        // Credit layout is protocol, source, target ZDOID, event id, then ore flag; ReceiveCredit
        // reads the fields in the same order.
        payload.Write(Protocol);
        Write(payload, source);
        payload.Write(uid);
        payload.Write(EventId(uid));
        payload.Write(expectedOre);
        // Routed only to the attacker's peer recorded in the source.
        platform.InvokeRoutedRPC(source.Peer, CreditRpc, payload);
    }

    private static void ReceiveCredit(long sender, ZPackage packet)
    {
        // Runs on the attacker's client, which must own its local player's view.
        if (Player.m_localPlayer is not { } player || !player || View(player) is not { } view ||
            !view.IsValid() || !view.IsOwner() || packet is null || packet.Size() > MaxPacket) return;
        try
        {
            if (packet.ReadInt() != Protocol) return;
            var source = Read(packet);
            var id = packet.ReadZDOID();
            var key = packet.ReadString();
            var ore = packet.ReadBool();
            // Credit must name this player and peer and carry the event id this client recomputes.
            // It must also match a pending expectation for that target with the same ore flag and
            // item key, and with the sender among the recorded owners.
            if (source.PlayerId != player.GetPlayerID() || source.Peer != view.GetZDO().GetOwner() ||
                id.IsNone() || key != EventId(id) || !Compatible(source, ore) ||
                !pending.TryGetValue(id, out var expected) || expected.Ore != ore ||
                !expected.Items.Contains(ItemKey(source)) || !expected.Owners.Contains(sender))
            {
                return;
            }
            // If the target ZDO is still known locally, its current owner must be the sender.
            if (ZDOMan.instance?.GetZDO(id) is { } tracked && tracked.GetOwner() != sender) return;
            // A repeated credit for this target then finds no expectation and is ignored until the
            // target is struck again.
            pending.Remove(id);
            QuestRuntime.Harvested(player, source.Strike.ItemId, source.Strike.Kind, key, ore);
        }
        catch { Plugin.Log?.LogWarning("Ignored malformed legend harvest credit."); }
    }
}

[HarmonyPatch]
internal static class LegendResourceAwake
{
    /// <summary>
    /// MineRock is hooked on Start and the other types on Awake; a type that lacks the method is
    /// skipped.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var type in new[] { typeof(TreeBase), typeof(Destructible), typeof(MineRock), typeof(MineRock5) })
        {
            if (AccessTools.Method(type, type == typeof(MineRock) ? "Start" : "Awake") is { } method)
            {
                yield return method;
            }
        }
    }

    private static void Postfix(Component __instance)
    {
        LegendHarvest.Register(__instance);
    }
}

[HarmonyPatch(typeof(ZNetView), nameof(ZNetView.InvokeRPC), typeof(string), typeof(object[]))]
internal static class LegendResourceEnvelope
{
    /// <summary>
    /// __0 is the RPC name and __1 its arguments.
    /// </summary>
    private static bool Prefix(ZNetView __instance, string __0, object[] __1)
    {
        return LegendHarvest.Intercept(__instance, __0, __1);
    }
}

[HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Destroy))]
internal static class LegendResourceDestroyed
{
    /// <summary>
    /// Both destroy paths feed Destroying, so a kill that removes the object can still be claimed.
    /// </summary>
    private static void Prefix(ZNetView __instance)
    {
        LegendHarvest.Destroying(__instance);
    }
}

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy), typeof(GameObject))]
internal static class LegendResourceSceneDestroyed
{
    private static void Prefix(GameObject __0)
    {
        if (__0) LegendHarvest.Destroying(__0.GetComponent<ZNetView>());
    }
}
