/*
 * Computes per-quality weapon stats from a definition by straight-line interpolation over
 * qualities 1–10. Damage, block and durability are then multiplied by PotentialScaling.Factor for
 * qualities above 10. A missing end value means the stat stays flat at its start value.
 */
using System;

namespace EldeBex;

internal static class WeaponStatCurve
{
    /// <summary>
    /// Quality is clamped to 1–10 first. For start 10, end 28 and quality 4: t = 3/9, giving 10 +
    /// 18 × 0.333 = 16. Quality 15 gives 28.
    /// </summary>
    internal static float Normal(float start, float end, int quality)
    {
        float t = (Math.Max(1, Math.Min(10, quality)) - 1f) / 9f;
        return start + (end - start) * t;
    }
    private static float Growth(int quality) => quality <= 10 ? 1f : PotentialScaling.Factor(quality);
    internal static float Damage(WeaponDefinition d, int q) => Normal(d.DamageStart ?? 0f, d.DamageEnd ?? d.DamageStart ?? 0f, q) * Growth(q);
    internal static float Block(WeaponDefinition d, int q) => Normal(d.BlockStart ?? 0f, d.BlockEnd ?? d.BlockStart ?? 0f, q) * Growth(q);
    internal static float Durability(WeaponDefinition d, int q) => Normal(d.DurabilityStart ?? 0f, d.DurabilityEnd ?? d.DurabilityStart ?? 0f, q) * Growth(q);
    internal static float Parry(WeaponDefinition d, int q)
    {
        // Without a parry range, the order is a fixed value first, then the SteelProgression bonus
        // if the definition is progressive, otherwise 0.
        if (d.ParryStart == null) return d.FixedParry.HasValue ? d.FixedParry.Value : d.ProgressiveParry ? SteelProgression.ParryBonus(q) : 0f;
        return Normal(d.ParryStart.Value, d.ParryEnd ?? d.ParryStart.Value, q);
    }
    internal static float Knockback(WeaponDefinition d, int q) => Normal(d.Knockback ?? 0f, d.KnockbackEnd ?? d.Knockback ?? 0f, q);
    internal static float Movement(WeaponDefinition d, int q) => Normal(d.Movement ?? 0f, d.MovementEnd ?? d.Movement ?? 0f, q);
    internal static float Backstab(WeaponDefinition d) => d.Backstab ?? 3f;
}
