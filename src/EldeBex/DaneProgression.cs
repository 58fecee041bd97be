/*
 * Provides quality-based stats, names, visuals and crafting costs for the Dane axe item, with
 * quality clamped to 1–10 and 10 treated as masterwork. Damage, naming, parry and resource amounts
 * are delegated to SteelProgression and ApprovedCosts, while durability, block and material cost
 * are computed here.
 */
using System; using System.IO; using System.Collections.Generic; using System.Globalization; using System.Reflection; using UnityEngine;
namespace EldeBex {
internal static class DaneProgression {
  internal const string Prefab="EldeBex_DaneAxe",BaseName="Steel Dane Axe",MasterworkName="Masterwork Steel Dane Axe";
  internal const int MaxQuality=10,ForgeLevel=4;
  internal const float BaseSlash=115f,SlashPerLevel=185f/9f,BaseDurability=250f,DurabilityPerLevel=250f/3f,BaseBlock=52f,BlockPerLevel=3,Parry=2f,Knockback=50f,Movement=-.12f;
  internal const string BaseDescription="A hand-forged steel Dane axe on a carved core-wood haft. Wielded with both hands.",MasterworkDescription="A masterwork steel Dane axe on a hand-carved core-wood haft. Refined through repeated forging, its polished steel head holds a keen edge. Wielded with both hands.";
  internal static int Quality(int quality)=>Math.Max(1,Math.Min(MaxQuality,quality));
  internal static bool IsMasterwork(int quality)=>quality>=MaxQuality;
  /// <summary>
  /// Qualities 1–4 give tier 1, 5–9 give tier 5, and 10 gives tier 10.
  /// </summary>
  internal static int VisualTier(int quality)=>IsMasterwork(quality)?MaxQuality:quality<5?1:5;
  /// <summary>
  /// Named parts show from tier 5 or 10 up, and carved-wood parts only below tier 5. Any other part
  /// is hidden at masterwork.
  /// </summary>
  internal static bool IsVisualPartVisible(string name,int quality){int tier=VisualTier(quality);if(name.Contains("Tier5_"))return tier>=5;if(name.Contains("Tier10_"))return tier>=MaxQuality;if(name.Contains("CarvedWood"))return tier<5;return tier<MaxQuality;}
  internal static string Name(int quality)=>SteelProgression.Name(BaseName,quality);
  internal static string Description(int quality)=>IsMasterwork(quality)?MasterworkDescription:BaseDescription;
  internal static float Slash(int quality)=>SteelProgression.AxeDamage(quality);
  /// <summary>
  /// Adds 250/3 per level above 1, for example 250 at quality 1 and 1000 at quality 10.
  /// </summary>
  internal static float Durability(int quality)=>BaseDurability+(Quality(quality)-1)*DurabilityPerLevel;
  /// <summary>
  /// Adds 3 per level, from 52 at quality 1 to 79 at quality 10.
  /// </summary>
  internal static float Block(int quality)=>BaseBlock+(Quality(quality)-1)*BlockPerLevel;
  internal static float ParryBonus(int quality)=>SteelProgression.ParryBonus(quality);
  /// <summary>
  /// Quality 10 falls to the default arm, since the clamp keeps values at 10 or below.
  /// </summary>
  internal static string SpecialPrefab(int quality)=>Quality(quality)switch{1=>"TrophySurtling",2=>"TrophySGolem",3=>"TrophyFenring",4=>"TrophyGoblinBrute",5=>"TrophyGoblinShaman",6=>"TrophyGjall",7=>"TrophySeekerBrute",8=>"TrophyCharredMage",9=>"TrophyFallenValkyrie",_=>"GoldOre"};
  internal static int SpecialCount(int quality)=>quality<MaxQuality?1:2;
  internal static bool IsSpecial(string prefab)=>prefab.StartsWith("Trophy",StringComparison.Ordinal)||prefab=="GoldOre";
  /// <summary>
  /// baseAmount is not used; the amount comes from ApprovedCosts only.
  /// </summary>
  internal static int ResourceCost(string prefab,int baseAmount,int quality)=>ApprovedCosts.Amount("Dane",prefab,quality);
  /// <summary>
  /// Base 20 scales toward 300 and base 2 toward 50, while other bases stay flat. Quality 5 with
  /// base 20 gives 20 + 280·4/9 ≈ 144.4, rounded to 144.
  /// </summary>
  internal static int MaterialCost(int baseAmount,int quality){if(baseAmount<1)throw new ArgumentOutOfRangeException(nameof(baseAmount));int max=baseAmount==20?300:baseAmount==2?50:baseAmount;return checked((int)Math.Round(baseAmount+(max-baseAmount)*(Quality(quality)-1)/9.0,MidpointRounding.AwayFromZero));}
}
}
