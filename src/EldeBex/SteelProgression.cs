/*
 * Quality rules for the steel weapons. Quality is clamped to 1..10, the name prefix and parry
 * bonus rise at tiers 5 and 10, and damage rises linearly from the base value at quality 1 to the
 * end value at quality 10.
 */
using System;

namespace EldeBex {
    internal static class SteelProgression {
        internal const int MaxQuality = 10;
        internal const string AxeName = "Steel Dane Axe", SpearName = "Steel Winged Spear", SwordName = "Steel Sword";
        internal const float AxeBaseDamage = 115f, AxeEndDamage = 300f, SpearBaseDamage = 115f, SpearEndDamage = 290f,
            SwordBaseDamage = 100f, SwordEndDamage = 275f;

        /// <summary>
        /// Out-of-range values are pulled in, so 0 acts as 1 and 15 acts as 10.
        /// </summary>
        internal static int Quality(int quality) { return Math.Max(1, Math.Min(MaxQuality, quality)); }
        internal static string Name(string baseName, int quality) {
            return Quality(quality) >= MaxQuality ? "Masterwork " + baseName :
                Quality(quality) >= 5 ? "Journeyman " + baseName : baseName;
        }
        internal static float ParryBonus(int quality) {
            return Quality(quality) >= MaxQuality ? 4f : Quality(quality) >= 5 ? 3f : 2f;
        }
        internal static float Damage(float start, float end, int quality) {
            // Worked case, axe quality 5: 115 + 185·4/9 ≈ 197.2. Quality 10 gives exactly the end
            // value.
            return start + (end - start) * (Quality(quality) - 1) / 9f;
        }
        internal static float AxeDamage(int quality) { return Damage(115f, AxeEndDamage, quality); }
        internal static float SpearDamage(int quality) { return Damage(115f, SpearEndDamage, quality); }
        internal static float SwordDamage(int quality) { return Damage(SwordBaseDamage, SwordEndDamage, quality); }
    }
}
