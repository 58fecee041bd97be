/*
 * Tracks which local player's weapon damaged a creature so that kill credit can later reach that
 * player's client. Harmony patches push a thread-static scope around melee, area, projectile and
 * burning or poison code, and they tag HitData, projectiles and status effects with a Source. The
 * Character.Damage prefix sends the hit and its serialized source over a per-character RPC to the
 * creature's owner. The owner replays native RPC_Damage inside that scope, and once health drops
 * it adds the source to a capped ledger kept in the creature's ZDO. On death the owner sets a ZDO
 * flag once and routes one credit packet per ledger entry to the attacker's peer, which accepts it
 * only if it remembers sending damage from that same source to that victim.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EldeBex
{
    // Quenching is a combat capability, not a guaranteed kill command. The first
    // successful native damage interaction captures a distinct provenance. ZDOs
    // then carry a bounded, deduplicated ordered ledger: subsequent torch or
    // poison ticks join the oldest contribution instead of displacing it.
    // The owner credits only the kill that produced the creature's first
    // death effect, even if several releases race.
    internal static class QuenchingCombat
    {
        /// <summary>
        /// Identifies who caused a hit: an optional weapon token, an optional legend record, and
        /// the attacker's ZDOID, owning peer and player id, which Valid requires to be set.
        /// </summary>
        internal sealed class Source
        {
            internal QuenchingToken Token;
            internal LegendStrike Legend;
            internal ZDOID Attacker;
            /// <summary>
            /// Owner id of the attacker's ZDO at capture time; credit is routed to this peer, and
            /// received damage is rejected unless the RPC sender equals it.
            /// </summary>
            internal long Peer;
            internal long PlayerId;
        }

        /// <summary>
        /// The context installed by Push and restored by Pop. Null Sources means no provenance.
        /// Anonymous marks a status-effect tick, whose hits carry no tag, so Applied credits every
        /// listed source instead of looking up the hit.
        /// </summary>
        internal sealed class Scope
        {
            internal List<Source> Sources;
            internal bool Anonymous;
        }

        /// <summary>
        /// Attacker-side record of a creature this client sent damage to; Sources holds SourceKey
        /// strings so that an incoming credit can be matched to damage this client actually sent.
        /// </summary>
        private sealed class PendingVictim
        {
            internal string Creature;
            internal readonly HashSet<string> Sources = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Written at the head of every damage packet, ledger blob and credit packet; readers drop
        /// the metadata when the value differs.
        /// </summary>
        private const int Protocol = 2;
        /// <summary>
        /// Caps ledger entries and per-effect source lists, and it also serves as the maximum
        /// creature-name length accepted in ReceiveCredit.
        /// </summary>
        private const int MaxContributions = 128;
        private const int MaxPacket = 65536;
        private const string DamageRpc = "EldeBex.QuenchDamage.v2";
        private const string CreditRpc = "EldeBex.QuenchCredit.v2";
        private const string LedgerKey = "EldeBex.QuenchContributors.v2";
        private const string DeathKey = "EldeBex.QuenchDeath.v2";

        /// <summary>
        /// Weak tables attach sources to native objects without keeping them alive; an entry
        /// disappears together with its HitData, projectile or effect.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, Source> hits = new ConditionalWeakTable<HitData, Source>();
        private static readonly ConditionalWeakTable<Projectile, Source> projectiles = new ConditionalWeakTable<Projectile, Source>();
        private static readonly ConditionalWeakTable<StatusEffect, List<Source>> effects = new ConditionalWeakTable<StatusEffect, List<Source>>();
        /// <summary>
        /// pendingOrder keeps victims in insertion order for eviction. Credited victims leave
        /// pending but stay queued, so the queue can grow longer than the dictionary.
        /// </summary>
        private static readonly Dictionary<ZDOID, PendingVictim> pending = new Dictionary<ZDOID, PendingVictim>();
        private static readonly Queue<ZDOID> pendingOrder = new Queue<ZDOID>();
        /// <summary>
        /// Delegates bound to private Character methods: nativeDamage runs the original damage RPC
        /// once metadata is handled, and weakSpot resolves the weak-spot index before a hit is
        /// serialized.
        /// </summary>
        private static readonly Action<Character, long, HitData> nativeDamage =
            AccessTools.MethodDelegate<Action<Character, long, HitData>>(AccessTools.Method(typeof(Character), "RPC_Damage"));
        private static readonly Func<Character, Collider, short> weakSpot =
            AccessTools.MethodDelegate<Func<Character, Collider, short>>(AccessTools.Method(typeof(Character), "FindWeakSpotIndex"));
        /// <summary>
        /// Per-thread, so nested Push and Pop calls on one thread never see another thread's scope.
        /// </summary>
        [ThreadStatic] private static Scope current;
        /// <summary>
        /// The router that received the CreditRpc registration; a new router instance triggers one
        /// registration and clears the pending victim state.
        /// </summary>
        private static ZRoutedRpc registeredRouter;

        private static ZNetView View(Character c) => (bool)(UnityEngine.Object)c ? c.GetComponent<ZNetView>() : null;
        private static bool Owned(Character c)
        {
            ZNetView v = View(c);
            return (bool)(UnityEngine.Object)v && v.IsValid() && v.IsOwner();
        }
        /// <summary>
        /// True only for a live, untamed non-player target that is not the player itself and that
        /// BaseAI reports as hostile to the player.
        /// </summary>
        internal static bool IsEnemy(Character target, Player player) =>
            (bool)(UnityEngine.Object)target && (bool)(UnityEngine.Object)player && !target.IsPlayer() &&
            !target.IsTamed() && (object)target != player && BaseAI.IsEnemy(player, target);

        // Origin is captured immediately after native damage selects a valid
        // controlled-player weapon occurrence. Player ZDOIDs are stable.
        private static Source Capture(ItemDrop.ItemData item, Character character)
        {
            // Returns null unless the character is the local player and this client owns its ZDO,
            // so only the attacker's own client creates sources.
            Player player = character as Player;
            if (!(bool)(UnityEngine.Object)player || player != Player.m_localPlayer) return null;
            ZNetView view = View(player);
            if (!(bool)(UnityEngine.Object)view || !view.IsValid() || !view.IsOwner()) return null;
            QuenchingToken token = Quenching.Token(item);
            // A token that fails validation, or a shield token, is dropped while the source is
            // still built, so the legend and the attacker identity survive without it.
            if (token != null && (!Quenching.ValidToken(token) || token.Shield)) token = null;
            return new Source
            {
                Token = token,
                Legend = QuestRuntime.Capture(item, player, null),
                Attacker = player.GetZDOID(),
                Peer = view.GetZDO().GetOwner(),
                PlayerId = player.GetPlayerID()
            };
        }

        /// <summary>
        /// A source that has neither token nor legend still passes; it then identifies only the
        /// attacker, and SourceKey renders it as "actor".
        /// </summary>
        private static bool Valid(Source s) => s != null && (s.Token == null || Quenching.ValidToken(s.Token)) &&
                                               (s.Legend == null || QuestRuntime.Valid(s.Legend)) &&
                                               !s.Attacker.IsNone() && s.Peer != 0L && s.PlayerId != 0L;

        /// <summary>
        /// When both sources have legends, the legend item id alone decides identity. Otherwise
        /// token item, token target and legend id must all match, with null equal to null. A
        /// legend-less source and a legend source from the same token therefore differ.
        /// </summary>
        private static bool Same(Source a, Source b) =>
            a.Attacker == b.Attacker &&
            (a.Legend != null && b.Legend != null
                ? a.Legend.ItemId == b.Legend.ItemId
                : a.Token?.ItemId == b.Token?.ItemId && a.Token?.Target == b.Token?.Target &&
                  a.Legend?.ItemId == b.Legend?.ItemId);

        /// <summary>
        /// Example: player 42 with token item "a" aimed at target 3 and no legend gives
        /// "42/a/3/none"; without a token it gives "42/actor/none". Both sides compute it from
        /// deserialized values.
        /// </summary>
        private static string SourceKey(Source s) =>
            s.PlayerId + "/" + (s.Token == null ? "actor" : s.Token.ItemId + "/" + s.Token.Target) + "/" +
            (s.Legend?.ItemId ?? "none");
        /// <summary>
        /// World uid, or 0 without ZNet, joined to the victim id; the receiver rebuilds it from the
        /// victim id and requires an exact match.
        /// </summary>
        private static string DeathIdentity(ZDOID victim)
        {
            string world = ((bool)(UnityEngine.Object)ZNet.instance ? ZNet.instance.GetWorldUID() : 0L)
                .ToString(CultureInfo.InvariantCulture);
            return world + ":" + victim;
        }

        /// <summary>
        /// Runs on the attacker's client just before damage is sent, so a later credit can be
        /// checked against it.
        /// </summary>
        private static void Remember(Character target, Source s)
        {
            if (!IsEnemy(target, Player.m_localPlayer)) return;
            ZDOID id = target.GetZDOID();
            if (!pending.TryGetValue(id, out PendingVictim victim))
            {
                while (pending.Count >= 2048 && pendingOrder.Count > 0) pending.Remove(pendingOrder.Dequeue());
                // At 4096 entries the queue is rebuilt from the live keys in dictionary
                // enumeration order, which drops stale ids so it cannot grow without bound.
                if (pendingOrder.Count >= 4096)
                {
                    pendingOrder.Clear();
                    foreach (ZDOID live in pending.Keys) pendingOrder.Enqueue(live);
                }
                pending[id] = victim = new PendingVictim { Creature = Utils.GetPrefabName(target.gameObject) };
                pendingOrder.Enqueue(id);
            }
            // A set, so repeated hits from one source to one victim add a single key.
            victim.Sources.Add(SourceKey(s));
        }

        private static void Put(HitData hit, Source source)
        {
            if (hit == null || !Valid(source)) return;
            // Remove comes first because ConditionalWeakTable.Add throws on an existing key; a
            // newer source replaces the old tag.
            hits.Remove(hit); hits.Add(hit, source);
        }

        /// <summary>
        /// Returns the previous scope, which the caller must hand back to Pop. The patches do this
        /// in Finalizers, so nesting unwinds correctly even when native code throws.
        /// </summary>
        internal static Scope Push(Source source)
        {
            Scope old = current;
            current = new Scope { Sources = source == null ? null : new List<Source> { source } };
            return old;
        }
        internal static Scope Push(Projectile projectile)
        {
            // An untagged projectile pushes a scope with null Sources, which hides any outer scope
            // from Provenance fallback.
            projectiles.TryGetValue(projectile, out Source source);
            return Push(source);
        }
        internal static Scope Push(StatusEffect effect)
        {
            Scope old = current;
            // The list stored in the effects table is shared with the scope, so sources
            // StatusAdded adds later are seen by the next tick.
            effects.TryGetValue(effect, out List<Source> sources);
            current = new Scope { Sources = sources, Anonymous = true };
            return old;
        }
        internal static void Pop(Scope old) => current = old;

        /// <summary>
        /// Capture returns null for any attacker other than the owned local player, and that still
        /// pushes an empty scope for the duration of the attack.
        /// </summary>
        internal static Scope AttackScope(Attack attack, Humanoid humanoid) =>
            Push(Capture(attack.GetWeapon(), humanoid));

        internal static void ProjectileSetup(Projectile projectile, Character owner, HitData hit, ItemDrop.ItemData item)
        {
            // Without a fresh capture, a projectile spawned inside a scope inherits that scope's
            // source only when exactly one is present; with several, none is chosen.
            Source source = Capture(item, owner) ?? (current?.Sources?.Count == 1 ? current.Sources[0] : null);
            if (source?.Legend != null) QuestRuntime.Projectile(source.Legend);
            // Any earlier tag is removed first, so a projectile that is set up again never keeps a
            // stale source.
            projectiles.Remove(projectile);
            if (Valid(source)) { projectiles.Add(projectile, source); Put(hit, source); }
        }
        internal static void Clone(HitData original, HitData copy)
        {
            // Keeps provenance on hits duplicated through HitData.Clone.
            if (hits.TryGetValue(original, out Source source)) Put(copy, source);
        }
        private static Source Provenance(HitData hit)
        {
            if (hit == null) return null;
            // A tag counts only while its attacker still equals hit.m_attacker; otherwise the
            // first scope source with that attacker is used and cached on the hit.
            if (hits.TryGetValue(hit, out Source source) && source.Attacker == hit.m_attacker) return source;
            if (current?.Sources != null)
                foreach (Source fallback in current.Sources)
                    if (fallback.Attacker == hit.m_attacker) { Put(hit, fallback); return fallback; }
            return null;
        }

        /// <summary>
        /// Field order must match ReadSource exactly; the token and the legend are each preceded by
        /// a presence flag.
        /// </summary>
        private static void WriteSource(ZPackage p, Source s)
        {
            p.Write(s.Attacker); p.Write(s.Peer); p.Write(s.PlayerId);
            p.Write(s.Token != null);
            if (s.Token != null) { p.Write(s.Token.ItemId); p.Write(s.Token.Kind); p.Write(s.Token.Target); p.Write(s.Token.Shield); }
            p.Write(s.Legend != null);
            if (s.Legend != null) QuestRuntime.Write(p, s.Legend);
        }
        private static Source ReadSource(ZPackage p)
        {
            Source s = new Source { Attacker = p.ReadZDOID(), Peer = p.ReadLong(), PlayerId = p.ReadLong() };
            if (p.ReadBool()) s.Token = new QuenchingToken
                { ItemId = p.ReadString(), Kind = p.ReadString(), Target = p.ReadInt(), Shield = p.ReadBool() };
            if (p.ReadBool()) s.Legend = QuestRuntime.Read(p);
            // Throwing here lets every caller's catch discard the entire packet or ledger instead
            // of keeping a partial source.
            if (!Valid(s)) throw new FormatException("Invalid quenching source");
            return s;
        }

        /// <summary>
        /// Called from the Awake postfix for each character. The damage RPC is registered per view,
        /// and the credit RPC once per router instance.
        /// </summary>
        internal static void Register(Character character)
        {
            ZNetView view = View(character);
            if ((bool)(UnityEngine.Object)view && view.IsValid())
                view.Register<ZPackage>(DamageRpc, (sender, p) => ReceiveDamage(character, sender, p));
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (!ReferenceEquals(router, null) && !ReferenceEquals(router, registeredRouter))
            {
                pending.Clear(); pendingOrder.Clear();
                router.Register<ZPackage>(CreditRpc, ReceiveCredit);
                registeredRouter = router;
            }
        }

        /// <summary>
        /// The return value is the Harmony prefix result: true lets native Damage run unchanged,
        /// and false skips it because the hit travels through DamageRpc instead.
        /// </summary>
        internal static bool SendDamage(Character target, HitData hit)
        {
            if (!IsEnemy(target, hit?.GetAttacker() as Player)) return true;
            // Capture(null, ...) yields a tokenless source, so hits without tagged provenance
            // still name the local attacker.
            Source source = Provenance(hit) ?? Capture(null, hit?.GetAttacker());
            if (source == null) return true;
            // A fresh Source around Legend.Copy() is sent, rather than the instance tagged on the
            // hit or projectile.
            source = new Source
            {
                Token = source.Token,
                Legend = source.Legend?.Copy(),
                Attacker = source.Attacker,
                Peer = source.Peer,
                PlayerId = source.PlayerId
            };
            QuestRuntime.Outgoing(target, source.Legend);
            ZNetView view = View(target);
            if (!(bool)(UnityEngine.Object)view || !view.IsValid()) return true;
            // Recorded before the RPC goes out, so the pending entry exists before any credit for
            // this victim can come back.
            Remember(target, source);
            // Set before serialization so the weak-spot index travels in the packet along with the
            // hit.
            hit.m_weakSpot = weakSpot(target, hit.m_hitCollider);
            ZPackage packet = new ZPackage();
            // Packet layout: native hit, then Protocol, then source; ReceiveDamage reads the
            // fields in this order.
            hit.Serialize(ref packet);
            packet.Write(Protocol);
            WriteSource(packet, source);
            view.InvokeRPC(DamageRpc, packet);
            return false;
        }

        private static void ReceiveDamage(Character target, long sender, ZPackage packet)
        {
            // Only the creature's owner applies the damage; other holders of the view return.
            if (!Owned(target) || packet == null || packet.Size() > MaxPacket) return;
            Source source = null;
            HitData hit;
            try { hit = new HitData(); hit.Deserialize(ref packet); }
            catch (Exception ex) { Plugin.Log?.LogWarning("Ignored malformed native damage payload: " + ex.Message); return; }
            try
            {
                if (packet.ReadInt() != Protocol) throw new FormatException("Unsupported quenching metadata version");
                source = ReadSource(packet);
                // The claimed attacker must match the hit, and the RPC sender must be the source
                // peer, the owner of the attacker's ZDO and the holder of the player id.
                if (hit.m_attacker != source.Attacker || sender != source.Peer)
                    throw new FormatException("Quenching attacker mismatch");
                Player attacker = hit.GetAttacker() as Player;
                ZNetView view = View(attacker);
                if (!(bool)(UnityEngine.Object)attacker || attacker.GetPlayerID() != source.PlayerId ||
                    !(bool)(UnityEngine.Object)view || !view.IsValid() || view.GetZDO().GetOwner() != sender)
                    throw new FormatException("Quenching sender mismatch");
            }
            catch (Exception ex) { source = null; Plugin.Log?.LogWarning("Ignored quenching metadata; native damage retained: " + ex.Message); }
            if (source?.Legend != null) QuestRuntime.Incoming(target, source.Legend);
            // Put ignores a null source, so a rejected packet leaves the hit untagged.
            Put(hit, source);
            // The source stays in scope during native damage, so Applied and any projectile
            // spawned there can see it.
            Scope old = Push(source);
            try { nativeDamage(target, sender, hit); }
            finally { Pop(old); }
        }

        private static List<Source> Ledger(Character target)
        {
            List<Source> sources = new List<Source>();
            ZNetView view = View(target);
            if (!(bool)(UnityEngine.Object)view || !view.IsValid()) return sources;
            byte[] raw = view.GetZDO().GetByteArray(LedgerKey, null);
            // Missing, empty or oversized blobs read as an empty ledger.
            if (raw == null || raw.Length == 0 || raw.Length > MaxPacket) return sources;
            try
            {
                ZPackage p = new ZPackage(raw);
                if (p.ReadInt() != Protocol) return sources;
                int count = p.ReadInt();
                if (count < 0 || count > MaxContributions) return sources;
                for (int i = 0; i < count; i++) sources.Add(ReadSource(p));
            }
            catch { sources.Clear(); }
            return sources;
        }

        private static void Add(Character target, Source source)
        {
            if (!Owned(target) || !Valid(source) || target.IsPlayer() || target.IsTamed()) return;
            // The attacker must be loaded in this scene as a hostile Player; otherwise no
            // contribution is stored.
            GameObject attacker = (bool)(UnityEngine.Object)ZNetScene.instance ? ZNetScene.instance.FindInstance(source.Attacker) : null;
            Player player = (bool)(UnityEngine.Object)attacker ? attacker.GetComponent<Player>() : null;
            if (!IsEnemy(target, player)) return;
            List<Source> ledger = Ledger(target);
            int contribution = ledger.FindIndex(existing => Same(existing, source));
            // A repeat contributor keeps its original slot, so ledger order reflects first
            // contribution. The legends are merged, the entry is replaced by the newer source, and
            // that source inherits the old token when it has none.
            if (contribution >= 0)
            {
                QuestRuntime.Merge(ledger[contribution].Legend, source.Legend);
                if (source.Token == null) source.Token = ledger[contribution].Token;
                ledger[contribution] = source;
            }
            else
            {
                if (ledger.Count >= MaxContributions) return; // Keep the oldest auditable scars.
                ledger.Add(source);
            }
            // The whole ledger is rewritten into the ZDO on every change.
            ZPackage p = new ZPackage();
            p.Write(Protocol); p.Write(ledger.Count);
            foreach (Source live in ledger) WriteSource(p, live);
            View(target).GetZDO().Set(LedgerKey, p.GetArray());
        }

        internal static void Applied(Character target, HitData hit, float before)
        {
            // before is the health recorded by the ApplyDamage prefix; nothing is credited unless
            // health actually fell from a positive, non-NaN value.
            if (!Owned(target) || before <= 0f || float.IsNaN(before) || !(target.GetHealth() < before)) return;
            // Anonymous scopes skip hit lookup entirely, because status ticks carry no per-source
            // tag.
            Source source = current?.Anonymous == true ? null : Provenance(hit);
            if (source != null) { QuestRuntime.Accepted(target, source.Legend); Add(target, source); return; }
            if (current?.Anonymous == true && current.Sources != null)
                foreach (Source live in current.Sources)
                {
                    QuestRuntime.Accepted(target, live.Legend);
                    // A shared delayed pulse cannot expose its per-source
                    // damage, so damage attribution is withheld whenever
                    // several sources ride in this scope.
                    if (current.Sources.Count > 1) live.Legend?.Set(LegendStrike.Damage, false);
                    Add(target, live);
                }
        }

        internal static void StatusAdded(StatusEffect effect, bool accepted)
        {
            if (!accepted || !(bool)(UnityEngine.Object)effect || current?.Sources == null) return;
            // Accepted means SE_Burning returned true, or the poison's remaining damage increased.
            List<Source> sources = effects.GetOrCreateValue(effect);
            foreach (Source live in current.Sources)
            {
                int contribution = sources.FindIndex(old => Same(old, live));
                if (contribution >= 0)
                {
                    QuestRuntime.Merge(sources[contribution].Legend, live.Legend);
                    sources[contribution] = live;
                }
                else if (sources.Count < MaxContributions) sources.Add(live);
            }
        }

        /// <summary>
        /// Runs as the OnDeath prefix, and only on the owner of a dead, untamed non-player.
        /// </summary>
        internal static void Death(Character target)
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (ReferenceEquals(router, null) || !Owned(target) || target.IsPlayer() || target.IsTamed() ||
                target.GetHealth() > 0f) return;
            ZDO zdo = View(target).GetZDO();
            if (zdo.GetBool(DeathKey)) return; // Repeated release still has one irreversible death effect.
            // The flag is set before any packet is sent, so a repeated call sends nothing.
            zdo.Set(DeathKey, true);
            string victimIdentity = DeathIdentity(target.GetZDOID());
            string creature = Utils.GetPrefabName(target.gameObject);
            foreach (Source source in Ledger(target))
            {
                // Stamped on the freshly deserialized ledger copy, which is then written into the
                // credit packet.
                if (source.Legend != null) source.Legend.KilledAt = QuestRuntime.Now();
                ZPackage p = new ZPackage();
                p.Write(Protocol); WriteSource(p, source); p.Write(creature); p.Write(victimIdentity);
                p.Write(target.GetZDOID());
                // One routed packet per ledger entry, each addressed to the peer recorded in that
                // source.
                router.InvokeRoutedRPC(source.Peer, CreditRpc, p);
            }
        }
        /// <summary>
        /// Runs on the attacker's client; any malformed field lands in the catch and is ignored.
        /// </summary>
        private static void ReceiveCredit(long sender, ZPackage packet)
        {
            Player player = Player.m_localPlayer;
            if (!(bool)(UnityEngine.Object)player || !Owned(player) || packet == null || packet.Size() > MaxPacket) return;
            try
            {
                if (packet.ReadInt() != Protocol) return;
                Source source = ReadSource(packet);
                string creature = packet.ReadString();
                string victim = packet.ReadString();
                ZDOID victimId = packet.ReadZDOID();
                // Rejects credit meant for another player or peer, a missing victim id, a
                // mismatched world identity, or an oversized creature name.
                if (source.PlayerId != player.GetPlayerID() || source.Peer != View(player).GetZDO().GetOwner() ||
                    victimId.IsNone() || victim != DeathIdentity(victimId) || creature.Length > MaxContributions) return;
                // Credit needs the pending record created when this client sent damage, with the
                // same prefab name and source key.
                if (!pending.TryGetValue(victimId, out PendingVictim record) ||
                    record.Creature != creature || !record.Sources.Contains(SourceKey(source))) return;
                ZDO victimZdo = ZDOMan.instance?.GetZDO(victimId);
                if (victimZdo != null && victimZdo.GetOwner() != sender) return; // Duplicate credit from a stale source owner.
                if (source.Token != null) Quenching.Credit(player, source.Token, creature, victim);
                if (source.Legend != null) QuestRuntime.Killed(player, source.Legend, creature, victim);
                // Removing the key makes a repeated credit for the same source fail the Contains
                // check; the record is dropped once it is empty.
                record.Sources.Remove(SourceKey(source));
                if (record.Sources.Count == 0) pending.Remove(victimId);
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("Ignored malformed quenching credit: " + ex.Message); }
        }
    }

    /// <summary>
    /// Every character registers its damage RPC as soon as it wakes.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class QuenchingCharacterRpc
    { private static void Postfix(Character __instance) => QuenchingCombat.Register(__instance); }

    /// <summary>
    /// __0 is the incoming hit; a false return skips native Damage in favour of the RPC envelope.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class QuenchingDamageEnvelope
    { private static bool Prefix(Character __instance, HitData __0) => QuenchingCombat.SendDamage(__instance, __0); }

    /// <summary>
    /// __state carries pre-damage health from Prefix to Postfix, so Applied can detect real loss.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class QuenchingAcceptedDamage
    {
        private static void Prefix(Character __instance, out float __state) => __state = __instance.GetHealth();
        private static void Postfix(Character __instance, HitData __0, float __state) =>
            QuenchingCombat.Applied(__instance, __0, __state);
    }

    /// <summary>
    /// Prefix, so credit is sent before native death handling runs.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class QuenchingDeathCredit
    { private static void Prefix(Character __instance) => QuenchingCombat.Death(__instance); }

    /// <summary>
    /// The Finalizer always pops the attack scope and returns the exception unchanged, so Harmony
    /// rethrows it.
    /// </summary>
    [HarmonyPatch]
    internal static class QuenchingAttackContext
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Attack), "DoMeleeAttack");
            yield return AccessTools.Method(typeof(Attack), "DoAreaAttack");
        }
        private static void Prefix(Attack __instance, Humanoid ___m_character, out QuenchingCombat.Scope __state) =>
            __state = QuenchingCombat.AttackScope(__instance, ___m_character);
        private static Exception Finalizer(Exception __exception, QuenchingCombat.Scope __state)
        { QuenchingCombat.Pop(__state); return __exception; }
    }

    /// <summary>
    /// Positional arguments: __0 is the owner, __3 the hit and __4 the firing item.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class QuenchingProjectileOrigin
    {
        private static void Postfix(Projectile __instance, Character __0, HitData __3, ItemDrop.ItemData __4) =>
            QuenchingCombat.ProjectileSetup(__instance, __0, __3, __4);
    }

    /// <summary>
    /// Projectile hits and area effects run inside the projectile's tagged scope.
    /// </summary>
    [HarmonyPatch]
    internal static class QuenchingProjectileContext
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Projectile), "OnHit");
            yield return AccessTools.Method(typeof(Projectile), "DoAOE");
        }
        private static void Prefix(Projectile __instance, out QuenchingCombat.Scope __state) =>
            __state = QuenchingCombat.Push(__instance);
        private static Exception Finalizer(Exception __exception, QuenchingCombat.Scope __state)
        { QuenchingCombat.Pop(__state); return __exception; }
    }

    /// <summary>
    /// Copies the source tag onto every clone the native code makes of a hit.
    /// </summary>
    [HarmonyPatch(typeof(HitData), "Clone")]
    internal static class QuenchingClonedHit
    { private static void Postfix(HitData __instance, HitData __result) => QuenchingCombat.Clone(__instance, __result); }

    /// <summary>
    /// __result reports whether the burning effect accepted the added damage.
    /// </summary>
    [HarmonyPatch]
    internal static class QuenchingBurningSource
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(SE_Burning), "AddFireDamage");
            yield return AccessTools.Method(typeof(SE_Burning), "AddSpiritDamage");
        }
        private static void Postfix(SE_Burning __instance, bool __result) =>
            QuenchingCombat.StatusAdded(__instance, __result);
    }

    [HarmonyPatch(typeof(SE_Poison), "AddDamage")]
    internal static class QuenchingPoisonSource
    {
        /// <summary>
        /// Remaining poison damage is sampled before and after; an increase means the addition was
        /// accepted.
        /// </summary>
        private static void Prefix(float ___m_damageLeft, out float __state) => __state = ___m_damageLeft;
        private static void Postfix(SE_Poison __instance, float ___m_damageLeft, float __state) =>
            QuenchingCombat.StatusAdded(__instance, ___m_damageLeft > __state);
    }

    /// <summary>
    /// Each damage-over-time tick runs inside an anonymous scope holding the effect's sources.
    /// </summary>
    [HarmonyPatch]
    internal static class QuenchingStatusContext
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(SE_Burning), "UpdateStatusEffect");
            yield return AccessTools.Method(typeof(SE_Poison), "UpdateStatusEffect");
        }
        private static void Prefix(StatusEffect __instance, out QuenchingCombat.Scope __state) =>
            __state = QuenchingCombat.Push(__instance);
        private static Exception Finalizer(Exception __exception, QuenchingCombat.Scope __state)
        { QuenchingCombat.Pop(__state); return __exception; }
    }

    /// <summary>
    /// Runs after the named plugin's patch at last priority, so this label text is written last.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe"), HarmonyAfter("Evtemex.EldeBex.Odds"), HarmonyPriority(Priority.Last)]
    internal static class QuenchingCraftDisplay
    {
        /// <summary>
        /// Remembers the label and its text before replacement, so the original can be restored
        /// later.
        /// </summary>
        private sealed class DisplayState
        {
            internal TMP_Text Label;
            internal string BaseText;
            internal string Rendered;
        }

        internal const string LockedMessage = "Steel needs Quenching.";
        private static readonly FieldInfo SelectedRecipe = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        private static readonly PropertyInfo SelectedItem = SelectedRecipe.FieldType.GetProperty("ItemData");
        private static readonly ConditionalWeakTable<InventoryGui, DisplayState> States =
            new ConditionalWeakTable<InventoryGui, DisplayState>();

        /// <summary>
        /// Locks crafting only for a WeaponQuality item that Quenching refuses to upgrade.
        /// </summary>
        private static void Postfix(InventoryGui __instance, Player __0)
        {
            if (!(bool)(UnityEngine.Object)__0) return;
            DisplayState state = States.GetValue(__instance, _ => new DisplayState());
            TMP_Text label = __instance.m_itemCraftType;
            ItemDrop.ItemData selected = SelectedItem.GetValue(SelectedRecipe.GetValue(__instance)) as ItemDrop.ItemData;
            if (selected == null || !WeaponQuality.Is(selected) || Quenching.CanUpgrade(selected, out _))
            {
                // The text is restored only while the label still shows this message, so text
                // written by others is never overwritten.
                if ((bool)(UnityEngine.Object)label && label == state.Label && label.text == state.Rendered)
                    label.text = state.BaseText;
                state.Label = null; state.BaseText = state.Rendered = null;
                return;
            }

            // The complete native crafting button is one disabled affordance;
            // only the requirement row text is replaced.
            if ((bool)(UnityEngine.Object)__instance.m_craftButton) __instance.m_craftButton.interactable = false;
            if (!(bool)(UnityEngine.Object)label) return;
            // If the label still shows last frame's message, the earlier base text is kept instead
            // of capturing the message as the base.
            string baseText = ReferenceEquals(state.Label, label) && label.text == state.Rendered
                ? state.BaseText : label.text ?? string.Empty;
            const string replacement = LockedMessage;
            state.Label = label; state.BaseText = baseText; state.Rendered = replacement;
            if (label.text != replacement) label.text = replacement;
        }
    }

    // Native crafting produces a brand-new visible item. Quality 1->2 is the
    // only native surface whose semantics are this exact transformation, so
    // preserve character ownership rather than making old and new scars live in
    // two separate inventory rows.
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class QuenchingCraftIdentity
    {
        /// <summary>
        /// Read from the gui at each AddItem call site and passed along as the previous item.
        /// </summary>
        private static readonly FieldInfo Previous = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        private static readonly MethodInfo Add = AccessTools.Method(typeof(Inventory), "AddItem",
            new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string),
                    typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) });
        private static readonly MethodInfo Replacement = AccessTools.Method(typeof(QuenchingCraftIdentity), nameof(AddPreserving));

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            PreserveCode(instructions);

        /// <summary>
        /// Each matched AddItem call is rewritten in place. Its instruction becomes ldarg.0,
        /// keeping any labels, then loads the upgrade-item field and calls AddPreserving with the
        /// original ten arguments plus that item. Any count other than four throws, which makes
        /// patching fail instead of leaving a partial rewrite.
        /// </summary>
        internal static IEnumerable<CodeInstruction> PreserveCode(IEnumerable<CodeInstruction> instructions)
        {
            int sites = 0;
            foreach (CodeInstruction code in instructions)
                if (code.operand is MethodInfo method && ReferenceEquals(method, Add))
                {
                    sites++;
                    code.opcode = OpCodes.Ldarg_0; // Both upgrade and create paths have the owning gui.
                    code.operand = null;
                    yield return code;
                    yield return new CodeInstruction(OpCodes.Ldfld, Previous);
                    yield return new CodeInstruction(OpCodes.Call, Replacement);
                }
                else yield return code;
            if (sites != 4) throw new InvalidOperationException("Expected four native crafting AddItem sites, found " + sites);
        }

        /// <summary>
        /// Transfers state only when the previous item is a WeaponQuality item of the same prefab
        /// and the new quality is exactly one higher, for example 1 to 2. The int.MaxValue check
        /// keeps the +1 from overflowing.
        /// </summary>
        internal static ItemDrop.ItemData AddPreserving(Inventory inventory, string prefab, int stack, int quality,
            int variant, long crafterId, string crafterName, Vector2i position, bool worldLevelBased,
            bool dropIfFull, bool save, ItemDrop.ItemData previous)
        {
            ItemDrop.ItemData added = inventory.AddItem(prefab, stack, quality, variant, crafterId, crafterName,
                position, worldLevelBased, dropIfFull, save);
            if (added != null && WeaponQuality.Is(previous) && previous.m_dropPrefab.name == prefab &&
                previous.m_quality < int.MaxValue && quality == previous.m_quality + 1)
                Quenching.Transfer(previous, added);
            return added;
        }
    }
}
