/*
 * Gates each weapon level behind a quenching quest whose progress is stored on the item. Progress
 * toward level N sits in the item's custom data under QuenchingLedger.StageKey(N). A lazily
 * created id under EldeBex.Quenching.Id.v1 links kill credits to the item through a
 * QuenchingToken. Credit applies a kill to the matching item in the local player's inventory, or
 * parks it in the player's custom data when the item is absent, and Flush replays those entries.
 * Transfer moves the id and progress to a replacement item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace EldeBex
{
    internal static class Quenching
    {
        const string PendingPrefix = "EldeBex.Quenching.Pending.v1.";
        static readonly FieldInfo LeftItem = typeof(Humanoid).GetField("m_leftItem", BindingFlags.Instance | BindingFlags.NonPublic);
        static string Read(ItemDrop.ItemData item, int target){return item?.m_customData != null && item.m_customData.TryGetValue(QuenchingLedger.StageKey(target), out string v) ? v : null;}
        internal static bool ValidToken(QuenchingToken token){return token != null && QuenchingLedger.ValidId(token.ItemId) && QuenchingRules.KnownKind(token.Kind) && token.Shield == QuenchingRules.Shield(token.Kind) && QuenchingRules.For(token.Kind,token.Target) != null;}
        /// <summary>
        /// Returns null when nothing can be credited: no definition, quality below 1 or at
        /// int.MaxValue, no quest for the next level, or that quest already complete. A missing or
        /// invalid id is replaced with a new 32-digit GUID.
        /// </summary>
        internal static QuenchingToken Token(ItemDrop.ItemData item)
        {
            WeaponDefinition d = WeaponQuality.Definition(item);
            if(d == null || item.m_quality < 1 || item.m_quality == int.MaxValue)return null;
            int target = item.m_quality + 1;
            QuenchingQuest q = QuenchingRules.For(d.Kind, target);
            if(q == null || QuenchingLedger.Complete(q, Read(item, target)))return null;
            if(item.m_customData == null)item.m_customData = new Dictionary<string, string>();
            string id;
            if(!item.m_customData.TryGetValue("EldeBex.Quenching.Id.v1", out id) || !QuenchingLedger.ValidId(id))
            {id = Guid.NewGuid().ToString("N");item.m_customData["EldeBex.Quenching.Id.v1"]=id;}
            return new QuenchingToken{ItemId=id,Kind=d.Kind,Target=target,Shield=QuenchingRules.Shield(d.Kind)};
        }
        /// <summary>
        /// Returns true with reason null whenever no unfinished quest stands before the next level.
        /// </summary>
        internal static bool CanUpgrade(ItemDrop.ItemData item, out string reason)
        {
            reason = null;
            WeaponDefinition d = WeaponQuality.Definition(item);
            if(d == null || item.m_quality == int.MaxValue)return true;
            QuenchingQuest q = QuenchingRules.For(d.Kind, item.m_quality + 1);
            if(q == null || QuenchingLedger.Complete(q, Read(item, q.Target)))return true;
            reason = "Quench the steel before upgrading to level " + q.Target + ".\n" + QuestText.Objectives(q, Read(item, q.Target));
            return false;
        }
        internal static string View(ItemDrop.ItemData item)
        {
            WeaponDefinition d = WeaponQuality.Definition(item);
            if(d == null || item.m_quality == int.MaxValue)return "";
            QuenchingQuest q = QuenchingRules.For(d.Kind, item.m_quality + 1);
            if(q == null)return "";
            string saved = Read(item, q.Target);
            string text = QuestText.View(QuestRuntime.DisplayName(item), d.Kind, item.m_quality, q, saved);
            string legend = QuestRuntime.LegendView(item);
            // The legend, when present, follows the quest text after a blank line.
            return string.IsNullOrEmpty(legend) ? text : text + "\n\n" + legend;
        }
        static string Objectives(QuenchingQuest quest, string saved, bool shield)
        {
            int[] counts = QuenchingLedger.Counts(quest, saved);
            return (shield ? "While equipped: " : "") + string.Join(", ", quest.Objectives.Select((x, i) => x.Label + " " + counts[i] + "/" + x.Required));
        }
        internal static void CreditEquippedShield(Player player, string creaturePrefab, string deathId)
        {
        }
        internal static void CreditDefence(Player player, ItemDrop.ItemData shield, string enemy, string eventId, bool parry, bool projectile, bool heavy)
        {
            // Credit goes only to the local player's shield-kind item. Progress is rewritten and
            // the inventory refreshed only when the ledger reports credit.
            if(!player || player != Player.m_localPlayer || !QuenchingRules.Shield(WeaponQuality.Definition(shield)?.Kind) || shield.m_quality == int.MaxValue) return;
            QuenchingToken token = Token(shield); if(token == null)return;
            if(QuenchingLedger.CreditDefence(QuenchingRules.For(token.Kind, token.Target), Read(shield, token.Target), enemy, eventId, parry, projectile, heavy, out string saved)){shield.m_customData[QuenchingLedger.StageKey(token.Target)] = saved;InventoryRefresh.Notify(player.GetInventory());}
        }
        internal static void Credit(Player player, QuenchingToken token, string creaturePrefab, string deathId)
        {
            if(!player || player != Player.m_localPlayer || !ValidToken(token) || !QuenchingLedger.ValidDeath(deathId)) return;
            // Apply returns false only when no inventory item carries the token's id, and the kill
            // is then queued.
            if(Apply(player,token,creaturePrefab,deathId))return;
            Dictionary<string,string> data=player.m_customData;
            // At most 256 entries can be pending. The creature name is limited to 128 letters,
            // digits or underscores, which keeps the ';' separator out of the stored value.
            if(data==null||data.Keys.Count(x=>x.StartsWith(PendingPrefix,StringComparison.Ordinal))>=256)return;
            if(creaturePrefab==null||creaturePrefab.Length>128||creaturePrefab.Any(c=>!char.IsLetterOrDigit(c)&&c!='_'))return;
            // The key joins item id, target and death id, so crediting the same death twice
            // overwrites a single entry.
            data[PendingPrefix+token.ItemId+"."+token.Target+"."+deathId]=token.Kind+";"+token.Target+";"+creaturePrefab+";"+deathId;
        }
        static bool Apply(Player player,QuenchingToken token,string creaturePrefab,string deathId)
        {
            foreach(ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                    string tokenText;
                    if(item.m_customData==null||!item.m_customData.TryGetValue("EldeBex.Quenching.Id.v1",out tokenText)||tokenText!=token.ItemId)continue;
                    // A stale token, whose item has changed kind or next level, is consumed
                    // without credit.
                    if(WeaponQuality.Definition(item)?.Kind!=token.Kind||item.m_quality==int.MaxValue||item.m_quality+1!=token.Target)
                    {
                        return true;
                    }
                    if(QuenchingLedger.Credit(QuenchingRules.For(token.Kind,token.Target),Read(item,token.Target),creaturePrefab,deathId,out string saved))
                    {
                        item.m_customData[QuenchingLedger.StageKey(token.Target)]=saved;
                        InventoryRefresh.Notify(player.GetInventory());
                    }
                    return true;
            }
            return false;
        }
        internal static void Flush(Player player)
        {
            if(!player||player!=Player.m_localPlayer||player.m_customData==null)return;
            // ToArray snapshots the entries so they can be removed inside the loop; up to 256 are
            // handled per call.
            foreach(KeyValuePair<string,string> pending in player.m_customData.Where(x=>x.Key.StartsWith(PendingPrefix,StringComparison.Ordinal)).Take(256).ToArray())
            {
                // The first 32 characters after the prefix are the item id, matching the N-form
                // GUID.
                string[] part=pending.Value?.Split(';');string id=pending.Key.Substring(PendingPrefix.Length);
                // Entries without exactly four ';' parts, with an id shorter than 32 characters,
                // or with a non-numeric target are dropped.
                if(part==null||part.Length!=4||id.Length<32||!int.TryParse(part[1],out int target))player.m_customData.Remove(pending.Key);
                else { var t=new QuenchingToken{ItemId=id.Substring(0,32),Kind=part[0],Target=target,Shield=QuenchingRules.Shield(part[0])};if(!ValidToken(t)||!QuenchingLedger.ValidDeath(part[3])||Apply(player,t,part[2],part[3]))player.m_customData.Remove(pending.Key); }
            }
            QuestRuntime.Flush(player);
        }
        internal static void Transfer(ItemDrop.ItemData previous,ItemDrop.ItemData replacement)
        {
            // Nothing is copied when previous has no custom data, replacement is null, or both are
            // the same object.
            if(previous?.m_customData==null||replacement==null||previous==replacement)return;
            if(replacement.m_customData==null)replacement.m_customData=new Dictionary<string,string>();
            // Because && binds tighter than ||, the ArmourFang prefab checks gate only the pick
            // key. The id and every stage key are copied for any pair, overwriting same-named
            // entries.
            foreach(KeyValuePair<string,string> entry in previous.m_customData)
                if(entry.Key=="EldeBex.Quenching.Id.v1"||entry.Key.StartsWith("EldeBex.Quenching.Stage.v1.",StringComparison.Ordinal)||entry.Key=="EldeBex.ArmourFang.Pick.v1"&&previous.m_dropPrefab&&replacement.m_dropPrefab&&previous.m_dropPrefab.name=="EldeBex_ArmourFang"&&replacement.m_dropPrefab.name=="EldeBex_ArmourFang")replacement.m_customData[entry.Key]=entry.Value;
            QuestRuntime.Transfer(previous,replacement);
        }
    }
}
