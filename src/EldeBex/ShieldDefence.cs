/*
 * Rewrites Humanoid.BlockAttack so a call to Observe runs just before its single "return true".
 * Observe receives the defender, hit, attacker and four locals. ValidateNative checks the method's
 * signature and local types, and Code checks that the anchor calls appear exactly once. Either one
 * throws rather than inject into an unexpected layout. Observe credits each hit at most once. It
 * gives only the local, owning player a block event with a unique id, forwarded to
 * QuestRuntime.Defended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;

namespace EldeBex {
    internal static class ShieldDefence {
        /// <summary>
        /// Credited is set once an id is issued, so a second pass over the same HitData earns no
        /// second credit.
        /// </summary>
        private sealed class EventIdentity { internal bool Credited; internal string Id; }
        /// <summary>
        /// Keyed weakly by HitData, so entries disappear along with the hit objects.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, EventIdentity> Events = new ConditionalWeakTable<HitData, EventIdentity>();
        /// <summary>
        /// A per-process random token, so event ids from separate runs can't coincide even though
        /// the sequence restarts at zero.
        /// </summary>
        private static readonly string Session = Guid.NewGuid().ToString("N");
        private static long sequence;
        /// <summary>
        /// Reflection handles to the labels and exception-block lists on CodeInstruction, used by
        /// MoveMetadata.
        /// </summary>
        private static readonly FieldInfo Labels = typeof(CodeInstruction).GetField("labels");
        private static readonly FieldInfo Blocks = typeof(CodeInstruction).GetField("blocks");
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        internal static void Observe(Humanoid defender, HitData hit, Character attacker, ItemDrop.ItemData blocker,
            bool timed, float absorbed, bool success) {
            // Ignores failed blocks, non-players, remote players, missing hits, non-finite or
            // non-positive absorbed damage, and attackers that QuenchingCombat does not count as
            // enemies.
            if (!success || !(defender is Player player) || !player || player != Player.m_localPlayer || hit == null || !Finite(absorbed) ||
                absorbed <= 0f || !QuenchingCombat.IsEnemy(attacker, player)) return;
            var network = player.GetComponent<ZNetView>();
            if (!network || !network.IsValid() || !network.IsOwner()) return;
            // Only blockers with a weapon definition from WeaponQuality take part.
            if (blocker == null || WeaponQuality.Definition(blocker) == null) return;
            float health = player.GetHealth(), max = player.GetMaxHealth();
            // The health and max checks also keep the later health / max ratio from dividing by
            // zero.
            if (!Finite(health) || !Finite(max) || health <= 0f || max <= 0f) return;
            var identity = Events.GetValue(hit, _ => new EventIdentity());
            if (identity.Credited) return;
            // The id takes the form world UID, ":block:", session and sequence. The world part is
            // 0 when no ZNet instance exists. Interlocked keeps the counter unique even if called
            // from several threads.
            identity.Id = (ZNet.instance ? ZNet.instance.GetWorldUID() : 0L) + ":block:" + Session + ":" + Interlocked.Increment(ref sequence);
            identity.Credited = true;
            string prefab = Utils.GetPrefabName(attacker.gameObject);
            // These attacker prefabs count as heavy blows, matched exactly by name.
            bool heavy = prefab == "Troll" || prefab == "GoblinBrute" || prefab == "SeekerBrute" || prefab == "Lox" || prefab == "Morgen" || prefab == "Morgen_NonSleeping";
            // A timed block earns the bonus only when the shield's timed-block multiplier is above
            // 1.
            bool timedBonus = timed && blocker.m_shared != null && blocker.m_shared.m_timedBlockBonus > 1f;
            // The health fraction is capped at 1. A failure inside quest credit is logged and
            // swallowed, so the block itself still completes.
            try { QuestRuntime.Defended(player, blocker, attacker, timedBonus, hit.m_ranged, heavy, absorbed, Math.Min(1f, health / max), identity.Id); }
            catch (Exception exception) { Plugin.Log?.LogWarning("Defence quest credit skipped: " + exception.Message); }
        }

        internal static void ValidateNative(MethodBase method) {
            var parameters = method?.GetParameters();
            var locals = method?.GetMethodBody()?.LocalVariables;
            var definition = method as MethodInfo;
            // Locals 0, 1, 7 and 12 must be ItemData, bool, float and bool. They are later passed
            // as blocker, timed, absorbed and success.
            if (definition == null || definition.DeclaringType != typeof(Humanoid) || definition.Name != "BlockAttack" ||
                definition.ReturnType != typeof(bool) || parameters == null || parameters.Length != 2 ||
                parameters[0].ParameterType != typeof(HitData) || parameters[1].ParameterType != typeof(Character) ||
                locals == null || locals.Count <= 12 || locals[0].LocalType != typeof(ItemDrop.ItemData) ||
                locals[1].LocalType != typeof(bool) || locals[7].LocalType != typeof(float) || locals[12].LocalType != typeof(bool))
                throw new InvalidOperationException("Native BlockAttack layout changed; defence quest hook requires review.");
        }

        internal static IEnumerable<CodeInstruction> Code(IEnumerable<CodeInstruction> instructions) {
            var codes = instructions.ToList();
            var block = AccessTools.Method(typeof(HitData), nameof(HitData.BlockDamage), new[] { typeof(float) });
            var blocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"); var stamina = AccessTools.Method(typeof(Character), nameof(Character.HaveStamina), new[] { typeof(float) });
            int blockCalls = codes.Count(c => (c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt) && Equals(c.operand, block));
            int blockerCalls = codes.Count(c => (c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt) && Equals(c.operand, blocker));
            int staminaCalls = codes.Count(c => (c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt) && Equals(c.operand, stamina));
            // Looks for an ldc.i4.1 directly followed by ret, meaning "return true". A second
            // match throws, because the injection point would be ambiguous.
            int end = -1; for (int i = 0; i + 1 < codes.Count; i++) if (codes[i].opcode == OpCodes.Ldc_I4_1 && codes[i + 1].opcode == OpCodes.Ret) { if (end >= 0) throw new InvalidOperationException("Ambiguous native block return."); end = i; }
            // BlockDamage, GetCurrentBlocker and HaveStamina must each be called exactly once, or
            // the layout is treated as changed.
            if (blockCalls != 1 || blockerCalls != 1 || staminaCalls != 1 || end < 0)
                throw new InvalidOperationException("Native successful-block anchors changed; defence quest hook requires review.");
            var observe = AccessTools.Method(typeof(ShieldDefence), nameof(Observe));
            for (int i = 0; i < codes.Count; i++) {
                if (i == end) {
                    // Labels and exception blocks move from the original ldc.i4.1 to the first
                    // injected instruction. Branches that jumped to "return true" then run Observe
                    // first.
                    var injected = new CodeInstruction(OpCodes.Ldarg_0); MoveMetadata(Labels, codes[i], injected); MoveMetadata(Blocks, codes[i], injected); yield return injected;
                    yield return new CodeInstruction(OpCodes.Ldarg_1); yield return new CodeInstruction(OpCodes.Ldarg_2); yield return new CodeInstruction(OpCodes.Ldloc_0);
                    // Observe returns void, so the stack is empty again before the original
                    // ldc.i4.1 and ret are emitted.
                    yield return new CodeInstruction(OpCodes.Ldloc_1); yield return new CodeInstruction(OpCodes.Ldloc_S, (byte)7); yield return new CodeInstruction(OpCodes.Ldloc_S, (byte)12); yield return new CodeInstruction(OpCodes.Call, observe);
                }
                yield return codes[i];
            }
        }

        /// <summary>
        /// Appends every entry from the source list to the destination, then clears the source, so
        /// no label is left on two instructions.
        /// </summary>
        private static void MoveMetadata(FieldInfo field, CodeInstruction from, CodeInstruction to) {
            var source = (System.Collections.IList)field.GetValue(from);
            var destination = (System.Collections.IList)field.GetValue(to);
            foreach (object value in source) destination.Add(value);
            source.Clear();
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class ShieldDefencePatch {
        /// <summary>
        /// Validation runs before rewriting, so a mismatched method throws during patching instead
        /// of being altered.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
            ShieldDefence.ValidateNative(__originalMethod);
            return ShieldDefence.Code(instructions);
        }
    }
}
