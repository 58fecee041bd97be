/*
 * Sends the weapon hits of melee and area attacks through one function before they reach their
 * target. The function turns them into chop or pickaxe damage with a tool tier set by quality. A
 * pick-mode Armour Fang is converted against ore first. The custom axes are then converted against
 * trees and ore, and the result goes to LegendHarvest.Damage. The transpiler puts this function in
 * place of the native IDestructible.Damage call in each patched method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace EldeBex
{
	internal static class AxeHarvesting
	{
		/// <summary>
		/// Resource returns 0 for targets that are neither.
		/// </summary>
		internal const int Wood = 1, Ore = 2;
		internal static bool IsAxe(string prefab)
			=> prefab == "EldeBex_DaneAxe" || prefab == "EldeBex_BeardedAxe" || prefab == "EldeBex_BerserkerAxes";

		/// <summary>
		/// Ore tiers are 2, 3 and 6, and wood tiers 3, 4 and 6, with steps at quality 4 and 8;
		/// quality 5 on wood gives 4.
		/// </summary>
		internal static int Tier(int quality, int resource)
		{
			switch (resource)
			{
				case Ore: return quality >= 8 ? 6 : quality >= 4 ? 3 : 2;
				case Wood: return quality >= 8 ? 6 : quality >= 4 ? 4 : 3;
				default: return 0;
			}
		}

		/// <summary>
		/// Takes the larger of the native tool damage and blunt + slash + pierce. It zeroes those
		/// five types and puts the amount into chop or pickaxe; slash 40 with chop 10 gives chop
		/// 40. Other damage types are kept, and a failure leaves the hit unchanged.
		/// </summary>
		internal static bool Convert(HitData hit, int quality, int resource)
		{
			if (hit == null || resource != Wood && resource != Ore) return false;
			var damage = hit.m_damage;
			float legacy = damage.m_blunt + damage.m_slash + damage.m_pierce;
			float amount = Math.Max(resource == Wood ? damage.m_chop : damage.m_pickaxe, legacy);
			if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return false;
			damage.m_blunt = damage.m_slash = damage.m_pierce = 0f;
			damage.m_chop = damage.m_pickaxe = 0f;
			if (resource == Wood) damage.m_chop = amount; else damage.m_pickaxe = amount;
			hit.m_damage = damage;
			hit.m_toolTier = (short)Tier(quality, resource);
			return true;
		}

		internal static int Resource(IDestructible target)
		{
			if (target is TreeBase || target is TreeLog) return Wood;
			if (target is MineRock || target is MineRock5) return Ore;
			// Objects that are part of a build piece or have WearNTear are not treated as
			// resources.
			if (!(target is Destructible destructible) || !destructible || destructible.GetComponentInParent<Piece>() || destructible.GetComponentInParent<WearNTear>()) return 0;
			if ((destructible.m_destructibleType & DestructibleType.Tree) != 0) return Wood;
			// Counts as ore when pickaxe works, chop is immune, and it needs a tool tier or drops
			// items when destroyed.
			if (destructible.m_damages.m_pickaxe != HitData.DamageModifier.Immune && destructible.m_damages.m_chop == HitData.DamageModifier.Immune && (destructible.m_minToolTier > 0 || destructible.GetComponent<DropOnDestroyed>())) return Ore;
			return 0;
		}

		internal static void Damage(IDestructible target, HitData hit, ItemDrop.ItemData weapon)
		{
			// A converted pick hit then fails IsAxe, because the fang's prefab name is not in that
			// list.
			if (ArmourFangMode.ConvertResource(target, hit, weapon, out var altered)) hit = altered;
			if (hit != null && weapon?.m_dropPrefab && IsAxe(weapon.m_dropPrefab.name) && Resource(target) is var resource && resource != 0)
			{
				var clone = hit.Clone();
				var quality = hit.m_itemLevel > 0 ? hit.m_itemLevel : weapon.m_quality;
				if (Convert(clone, quality, resource)) hit = clone;
			}
			LegendHarvest.Damage(target, hit, weapon);
		}
	}

	[HarmonyPatch]
	internal static class AxeResourceHits
	{
		/// <summary>
		/// Patches DoMeleeAttack and every method whose name starts with the checkHits prefix for
		/// DoAreaAttack.
		/// </summary>
		internal static IEnumerable<MethodBase> TargetMethods()
		{
			foreach (var method in typeof(Attack).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				if (method.Name == "DoMeleeAttack" || method.Name.StartsWith("<DoAreaAttack>g__checkHits", StringComparison.Ordinal)) yield return method;
		}

		/// <summary>
		/// With the target and hit already on the stack, the call is replaced by loading this
		/// Attack's m_weapon and calling Damage(target, hit, weapon). Each method must contain
		/// exactly one such call, or patching throws.
		/// </summary>
		internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			var weapon = typeof(Attack).GetField("m_weapon", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			var dispatch = typeof(AxeHarvesting).GetMethod("Damage", BindingFlags.Static | BindingFlags.NonPublic);
			int count = 0;
			foreach (var instruction in instructions)
			{
				if ((instruction.opcode == System.Reflection.Emit.OpCodes.Callvirt || instruction.opcode == System.Reflection.Emit.OpCodes.Call) && instruction.operand is MethodInfo method && method.DeclaringType == typeof(IDestructible) && method.Name == "Damage")
				{
					// Reusing the original instruction keeps its labels, so jumps that led to the
					// call now reach the new sequence.
					instruction.opcode = System.Reflection.Emit.OpCodes.Ldarg_0;
					instruction.operand = null;
					yield return instruction;
					yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldfld, weapon);
					yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, dispatch);
					count++;
					continue;
				}
				yield return instruction;
			}
			if (count != 1) throw new InvalidOperationException("Expected one native resource damage dispatch, found " + count);
		}
	}
}
