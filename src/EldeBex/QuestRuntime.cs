using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EldeBex;

/// <summary>
/// Joins the legend catalog and its saved progress to the game: strikes are captured at the swing,
/// filled in on the way to the target, and turned into LegendEvents for the item whose id they
/// carry when the foe dies, a block succeeds or a resource breaks.
/// </summary>
internal static class QuestRuntime
{
    private const string IdKey = "EldeBex.Quenching.Id.v1";
    private const string PendingPrefix = "EldeBex.Legend.Pending.v1.";
    private const int MaxPending = 256;
    private const float LowHealth = 0.35f, ParryWindow = 30f, BurstWindow = 10f;
    private static readonly FieldInfo SecondaryAttack = AccessTools.Field(typeof(Humanoid), "m_currentAttackIsSecondary");
    private static readonly FieldInfo ItemByData = AccessTools.Field(typeof(ObjectDB), "m_itemByData");
    private static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// The event's flags in name order; a pending record stores them as a string of 0s and 1s.
    /// </summary>
    private static readonly FieldInfo[] EventFlags = typeof(LegendEvent)
        .GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
        .Where(f => f.FieldType == typeof(bool)).OrderBy(f => f.Name, StringComparer.Ordinal).ToArray();
    private static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, Dictionary<string, ItemDrop.ItemData.SharedData>> named = new();
    private static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData> plain = new();
    private static readonly Dictionary<ZDOID, double> parried = new();
    private static readonly Dictionary<string, HashSet<string>> swings = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, List<double>> bursts = new(StringComparer.Ordinal);
    // A random high half keeps swing numbers of this run apart from those of earlier runs still
    // stored in creature ledgers.
    private static long swing = (long)new System.Random().Next(1, int.MaxValue) << 32;

    private static bool Local(Player player) => player && player == Player.m_localPlayer;
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    private static string Kind(ItemDrop.ItemData item) => WeaponQuality.Definition(item)?.Kind;
    private static bool Legendary(string kind) => LegendRules.For(kind).Length > 0;
    private static string Saved(ItemDrop.ItemData item) =>
        item?.m_customData != null && item.m_customData.TryGetValue(LegendLedger.DataKey, out string value) ? value : null;
    // Creature names follow the ledger's rule, which also keeps ';' out of the pending record.
    private static bool Creature(string name) =>
        name == null || name.Length <= 128 && name.All(c => char.IsLetterOrDigit(c) || c == '_');

    internal static double Now() => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;

    /// <summary>
    /// Null unless the local player swings a weapon whose kind has legend trials and no award yet.
    /// The item gets the persistent id quenching uses, created as Quenching.Token does. secondary
    /// is read from the player's current attack when not given.
    /// </summary>
    internal static LegendStrike Capture(ItemDrop.ItemData item, Player player, bool? secondary)
    {
        string kind = Kind(item);
        if (!Local(player) || !Legendary(kind) || LegendLedger.AwardedName(kind, Saved(item)) != null) return null;
        if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
        if (!item.m_customData.TryGetValue(IdKey, out string id) || !QuenchingLedger.ValidId(id))
        { id = Guid.NewGuid().ToString("N"); item.m_customData[IdKey] = id; }
        bool second = secondary ?? (SecondaryAttack?.GetValue(player) is true);
        var strike = new LegendStrike { ItemId = id, Kind = kind, Swing = ++swing, Origin = player.transform.position };
        strike.Set(LegendStrike.Secondary, second);
        // A spear's secondary attack is its throw.
        strike.Set(LegendStrike.Thrown, kind == "Spear" && second);
        if (kind == "ArmourFang") strike.Set(ArmourFangMode.IsPick(item) ? LegendStrike.Pick : LegendStrike.Hammer, true);
        float max = player.GetMaxHealth();
        strike.Set(LegendStrike.LowHealth, max > 0f && player.GetHealth() / max < LowHealth);
        strike.Set(LegendStrike.NearBase, player.GetBaseValue() > 0);
        return strike;
    }

    /// <summary>
    /// A strike is valid with a quenching-style id, a legend kind, known flags, at most one face
    /// (faces only on the Armour Fang) and finite, non-negative distance and kill time.
    /// </summary>
    internal static bool Valid(LegendStrike strike) =>
        strike != null && QuenchingLedger.ValidId(strike.ItemId) && Legendary(strike.Kind) &&
        (strike.Flags & ~LegendStrike.All) == 0 && !strike.Has(LegendStrike.Hammer | LegendStrike.Pick) &&
        ((strike.Flags & (LegendStrike.Hammer | LegendStrike.Pick | LegendStrike.HammerUsed | LegendStrike.PickUsed)) == 0 ||
            strike.Kind == "ArmourFang") &&
        Finite(strike.Distance) && strike.Distance >= 0 && Finite(strike.KilledAt) && strike.KilledAt >= 0;

    /// <summary>
    /// Floats travel as their bits in an int or long, so the packet needs only ints, longs and
    /// strings.
    /// </summary>
    internal static void Write(ZPackage packet, LegendStrike strike)
    {
        packet.Write(strike.ItemId ?? ""); packet.Write(strike.Kind ?? ""); packet.Write(strike.Flags);
        packet.Write(strike.Swing); packet.Write(BitConverter.SingleToInt32Bits(strike.Distance));
        packet.Write(BitConverter.DoubleToInt64Bits(strike.KilledAt));
    }

    internal static LegendStrike Read(ZPackage packet)
    {
        var strike = new LegendStrike
        {
            ItemId = packet.ReadString(), Kind = packet.ReadString(), Flags = packet.ReadInt(), Swing = packet.ReadLong(),
            Distance = BitConverter.Int32BitsToSingle(packet.ReadInt()), KilledAt = BitConverter.Int64BitsToDouble(packet.ReadLong())
        };
        if (!Valid(strike)) throw new FormatException("Invalid legend strike");
        return strike;
    }

    internal static void Projectile(LegendStrike strike)
    {
        if (strike == null) return;
        if (strike.Kind == "Spear") strike.Set(LegendStrike.Thrown, true);
    }

    /// <summary>
    /// Runs on the attacker. Only a strike captured on this client (it has an origin) is measured
    /// and checked against this player's parries; forwarded ones keep what they carry.
    /// </summary>
    internal static void Outgoing(Character target, LegendStrike strike)
    {
        if (strike?.Origin is not Vector3 origin || !target) return;
        strike.Distance = Vector3.Distance(origin, target.transform.position);
        strike.Set(LegendStrike.AfterParry, parried.TryGetValue(target.GetZDOID(), out double at) && Now() - at <= ParryWindow);
    }

    /// <summary>
    /// Runs on the target's owner before the damage lands: a foe whose AI is not yet alerted takes
    /// an opening hit; a flying one is airborne.
    /// </summary>
    internal static void Incoming(Character target, LegendStrike strike)
    {
        if (strike == null || !target) return;
        BaseAI ai = target.GetBaseAI();
        strike.Set(LegendStrike.Unaware, ai != null && !ai.IsAlerted());
        strike.Set(LegendStrike.Airborne, target.IsFlying());
    }

    internal static void Accepted(Character target, LegendStrike strike)
    {
        if (strike != null && target) strike.Set(LegendStrike.Damage, true);
    }

    private static int Faces(LegendStrike strike) =>
        strike.Flags & (LegendStrike.HammerUsed | LegendStrike.PickUsed) | (!strike.Has(LegendStrike.Damage) ? 0 :
            (strike.Has(LegendStrike.Hammer) ? LegendStrike.HammerUsed : 0) | (strike.Has(LegendStrike.Pick) ? LegendStrike.PickUsed : 0));

    /// <summary>
    /// The kept contribution inherits the faces that earlier attributed damage of the same item
    /// used on this foe; everything else is the latest hit's.
    /// </summary>
    internal static void Merge(LegendStrike previous, LegendStrike current)
    {
        if (previous == null || current == null || previous == current || previous.ItemId != current.ItemId) return;
        current.Flags |= Faces(previous);
    }

    internal static void Killed(Player player, LegendStrike strike, string creature, string victimId)
    {
        if (!Local(player) || !Valid(strike) || !Creature(creature) || !LegendLedger.ValidEventId(victimId)) return;
        var e = new LegendEvent
        {
            Id = victimId, Enemy = creature, Action = LegendAction.Kill, Distance = strike.Distance,
            Secondary = strike.Has(LegendStrike.Secondary), Thrown = strike.Has(LegendStrike.Thrown),
            Unaware = strike.Has(LegendStrike.Unaware), Airborne = strike.Has(LegendStrike.Airborne),
            AfterParry = strike.Has(LegendStrike.AfterParry), NearBase = strike.Has(LegendStrike.NearBase),
            LowHealth = strike.Has(LegendStrike.LowHealth), Hammer = strike.Has(LegendStrike.Hammer),
            Pick = strike.Has(LegendStrike.Pick),
            BothFaces = Faces(strike) == (LegendStrike.HammerUsed | LegendStrike.PickUsed)
        };
        // Three different foes felled by one swing make a triple (once per swing); three kills by
        // one item within 10 s make a burst, after which the next burst starts afresh.
        string key = strike.ItemId + "/" + strike.Swing.ToString(CultureInfo.InvariantCulture);
        if (!swings.TryGetValue(key, out HashSet<string> victims))
        {
            if (swings.Count >= 512) swings.Clear();
            swings[key] = victims = new HashSet<string>(StringComparer.Ordinal);
        }
        e.TripleKill = victims.Add(victimId) && victims.Count == 3;
        if (!bursts.TryGetValue(strike.ItemId, out List<double> times))
        {
            if (bursts.Count >= 512) bursts.Clear();
            bursts[strike.ItemId] = times = new List<double>();
        }
        times.RemoveAll(t => Math.Abs(strike.KilledAt - t) > BurstWindow);
        times.Add(strike.KilledAt);
        if (times.Count >= 3) { e.QuickTriple = true; times.Clear(); }
        Credit(player, strike.ItemId, strike.Kind, e);
    }

    internal static void Harvested(Player player, string itemId, string kind, string eventId, bool ore)
    {
        if (!Local(player) || !QuenchingLedger.ValidId(itemId) || !Legendary(kind) || !LegendLedger.ValidEventId(eventId)) return;
        Credit(player, itemId, kind, new LegendEvent { Id = eventId, Action = ore ? LegendAction.Ore : LegendAction.Tree, Pick = ore });
    }

    /// <summary>
    /// A block is credited to the shield's quenching trial and to the blocker's legend. A parry
    /// is also remembered against the attacker, so a kill soon after counts as after a parry.
    /// </summary>
    internal static void Defended(Player player, ItemDrop.ItemData blocker, Character attacker, bool parry, bool projectile,
        bool heavy, float absorbed, float healthFraction, string id)
    {
        if (!Local(player) || blocker == null || !attacker) return;
        string enemy = Utils.GetPrefabName(attacker.gameObject);
        if (parry)
        {
            if (parried.Count >= 256) parried.Clear();
            parried[attacker.GetZDOID()] = Now();
        }
        Quenching.CreditDefence(player, blocker, enemy, id, parry, projectile, heavy);
        string kind = Kind(blocker);
        if (!Legendary(kind)) return;
        Apply(player, blocker, kind, new LegendEvent
        {
            Id = id, Enemy = enemy, Action = LegendAction.Defence, Parry = parry, Projectile = projectile, Heavy = heavy,
            LowHealth = healthFraction < LowHealth, BlockedDamage = absorbed
        });
    }

    /// <summary>
    /// The event goes to the item with this id in the inventory; when no such item is there it is
    /// kept on the player until Flush finds the item again.
    /// </summary>
    private static void Credit(Player player, string itemId, string kind, LegendEvent e)
    {
        if (Apply(player, itemId, kind, e)) return;
        Dictionary<string, string> data = player.m_customData;
        if (data == null || data.Keys.Count(x => x.StartsWith(PendingPrefix, StringComparison.Ordinal)) >= MaxPending) return;
        // The key holds item and event id, so the same event recorded twice keeps one entry.
        data[PendingPrefix + itemId + "." + e.Id] = string.Join(";", kind, ((int)e.Action).ToString(CultureInfo.InvariantCulture),
            e.Enemy ?? "", string.Concat(EventFlags.Select(f => (bool)f.GetValue(e) ? '1' : '0')),
            e.Distance.ToString("R", CultureInfo.InvariantCulture), e.BlockedDamage.ToString("R", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// True when the item was found, whether or not the event moved it; an item of another kind
    /// under the same id drops the event.
    /// </summary>
    private static bool Apply(Player player, string itemId, string kind, LegendEvent e)
    {
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (item.m_customData == null || !item.m_customData.TryGetValue(IdKey, out string id) || id != itemId) continue;
            if (Kind(item) == kind) Apply(player, item, kind, e);
            return true;
        }
        return false;
    }

    private static void Apply(Player player, ItemDrop.ItemData item, string kind, LegendEvent e)
    {
        if (!LegendLedger.Apply(kind, Saved(item), e, out string updated, out string award)) return;
        if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
        item.m_customData[LegendLedger.DataKey] = updated;
        if (award != null)
        {
            item.m_customData[LegendLedger.UnlockKey] = award;
            WeaponQuality.Refresh(item);
            item.m_shared = NamedShared(item, item.m_shared);
            player.Message(MessageHud.MessageType.Center, "Legend earned: " + award);
        }
        InventoryRefresh.Notify(player.GetInventory());
    }

    internal static void Flush(Player player)
    {
        if (!Local(player) || player.m_customData == null) return;
        foreach (KeyValuePair<string, string> pending in player.m_customData
                     .Where(x => x.Key.StartsWith(PendingPrefix, StringComparison.Ordinal)).Take(MaxPending).ToArray())
        {
            // The key remainder is the 32-character item id, a dot and the event id. Malformed
            // records are deleted.
            string rest = pending.Key.Substring(PendingPrefix.Length);
            string[] part = pending.Value?.Split(';');
            var e = new LegendEvent();
            if (rest.Length < 34 || rest[32] != '.' || !QuenchingLedger.ValidId(rest.Substring(0, 32)) || part == null ||
                part.Length != 6 || !int.TryParse(part[1], NumberStyles.None, CultureInfo.InvariantCulture, out int action) ||
                part[3].Length != EventFlags.Length || part[3].Any(c => c != '0' && c != '1') ||
                !float.TryParse(part[4], NumberStyles.Float, CultureInfo.InvariantCulture, out e.Distance) ||
                !float.TryParse(part[5], NumberStyles.Float, CultureInfo.InvariantCulture, out e.BlockedDamage))
            { player.m_customData.Remove(pending.Key); continue; }
            e.Id = rest.Substring(33); e.Action = (LegendAction)action; e.Enemy = part[2].Length == 0 ? null : part[2];
            for (int i = 0; i < EventFlags.Length; i++) EventFlags[i].SetValue(e, part[3][i] == '1');
            if (!Legendary(part[0]) || Apply(player, rest.Substring(0, 32), part[0], e)) player.m_customData.Remove(pending.Key);
        }
    }

    /// <summary>
    /// The legend's progress, its award and the item id follow the upgraded item, which then
    /// shows its legend name at once.
    /// </summary>
    internal static void Transfer(ItemDrop.ItemData previous, ItemDrop.ItemData replacement)
    {
        if (previous?.m_customData == null || replacement == null || previous == replacement) return;
        if (replacement.m_customData == null) replacement.m_customData = new Dictionary<string, string>();
        foreach (string key in new[] { IdKey, LegendLedger.DataKey, LegendLedger.UnlockKey })
            if (previous.m_customData.TryGetValue(key, out string value)) replacement.m_customData[key] = value;
        if (replacement.m_shared != null) replacement.m_shared = NamedShared(replacement, replacement.m_shared);
    }

    /// <summary>
    /// With an award, a cached copy of the shared data named "Legend, Item"; without one the
    /// plain shared data. A copy passed back in is first traced to its plain data, so naming
    /// twice never stacks. Copies map to the same prefab in the item database.
    /// </summary>
    internal static ItemDrop.ItemData.SharedData NamedShared(ItemDrop.ItemData item, ItemDrop.ItemData.SharedData shared)
    {
        if (shared == null) return null;
        if (plain.TryGetValue(shared, out ItemDrop.ItemData.SharedData original)) shared = original;
        string legend = LegendLedger.AwardedName(Kind(item), Saved(item));
        if (legend == null) return shared;
        Dictionary<string, ItemDrop.ItemData.SharedData> copies = named.GetOrCreateValue(shared);
        if (!copies.TryGetValue(legend, out ItemDrop.ItemData.SharedData copy))
        {
            copies[legend] = copy = (ItemDrop.ItemData.SharedData)Clone.Invoke(shared, null);
            copy.m_name = legend + ", " + shared.m_name;
            plain.Add(copy, shared);
        }
        if (ObjectDB.instance && ItemByData?.GetValue(ObjectDB.instance) is Dictionary<ItemDrop.ItemData.SharedData, GameObject> pool &&
            pool.TryGetValue(shared, out GameObject prefab)) pool[copy] = prefab;
        return copy;
    }

    internal static string LegendDetails(ItemDrop.ItemData item)
    {
        string kind = Kind(item);
        return Legendary(kind) ? LegendLedger.DescribeAll(kind, Saved(item)) : null;
    }

    internal static string LegendView(ItemDrop.ItemData item) => LegendLedger.Describe(Kind(item), Saved(item));

    internal static string DisplayName(ItemDrop.ItemData item) => NamedShared(item, item?.m_shared)?.m_name ?? "";
}
