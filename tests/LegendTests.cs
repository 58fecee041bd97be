// Legends (trials of each weapon kind earned in play, awards, tooltip and tracker) and the axes' harvesting hits.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using EldeBex;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[Collection("Game")]
public sealed class LegendTests : IDisposable
{
    private readonly List<GameObject> spawned = new List<GameObject>();
    private readonly HashSet<Component> before = new HashSet<Component>(Leftovers());

    public LegendTests() => Play.Reset();

    // What felling, breaking and throwing leave lying in the world.
    private static IEnumerable<Component> Leftovers() =>
        Object.FindObjectsOfType<TreeLog>().Concat<Component>(Object.FindObjectsOfType<ItemDrop>().Where(d => d.GetComponent<ZNetView>()));

    // Removes what the test left in the world (foes, resources, the base marker, drops, logs); lets go of keys.
    public void Dispose()
    {
        Play.Me.SetBlocking(false);
        Play.Me.SetLookDir(Vector3.forward);
        Input.Release(KeyCode.Y);
        foreach (GameObject go in spawned.Concat(Leftovers().Where(c => !before.Contains(c)).Select(c => c.gameObject)))
            if (go) ZNetScene.instance.Destroy(go);
        Play.Reset();
        Play.Step();
    }

    private static Vector3 Here => Play.Me.transform.position;

    private static ItemDrop.ItemData Held(string prefab) =>
        Play.Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab);

    private static string Saved(ItemDrop.ItemData item) => item.m_customData.TryGetValue(LegendLedger.DataKey, out string s) ? s : null;

    // The item's legend progress, every objective in catalog order.
    private static string Counts(ItemDrop.ItemData item) => string.Join(",",
        LegendLedger.Counts(WeaponQuality.Definition(item).Kind, Saved(item)).SelectMany(c => c).Select(c => c.ToString(CultureInfo.InvariantCulture)));

    private GameObject Track(GameObject go) { spawned.Add(go); return go; }

    private Humanoid Foe(string name, Vector3 offset, float health = 1f)
    {
        Humanoid foe = StandInActors.SpawnCreature(name, Here + offset, 180f);
        Track(foe.gameObject);
        foe.GetComponent<MonsterAI>().enabled = false;
        foe.SetHealth(health);
        return foe;
    }

    private GameObject Place(GameObject prefab, float distance = 1.5f) =>
        Track(StandInActors.Spawn(prefab, Here + Vector3.forward * distance, Quaternion.identity));

    // A blow (or a throw or a full-draw shot, aimed to drop onto a foe that far away), then frames until it lands.
    private static void Attack(ItemDrop.ItemData weapon, bool secondary = false, float distance = 1.5f)
    {
        Play.Me.EquipItem(weapon);
        typeof(Player).GetField("m_stamina", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Play.Me, 100f);
        bool bow = weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow, thrown = bow || secondary && WeaponQuality.Definition(weapon).Kind == "Spear";
        // Aimed up so that gravity (5) brings it from the launch height (1.5) down to the foe's centre (0.9).
        float speed = bow ? 60f : 25f, time = distance / speed;
        Play.Me.SetLookDir(thrown ? new Vector3(0f, (2.5f * time * time - 0.6f) / distance, 1f) : Vector3.forward);
        Assert.True(Play.Me.StartAttack(null, secondary));
        if (bow) { Play.Step(150); Play.Me.ReleaseAttack(); }
        Play.Step(thrown ? 80 : 3);
    }

    private static void ToggleFang()
    {
        Input.Press(KeyCode.Y);
        Play.Step();
        Input.Release(KeyCode.Y);
        Play.Step();
    }

    // The foe's blow (or arrow, when shot) on the blocking player, inside the parry window or after it.
    private static void Blow(Character foe, bool parry, bool shot)
    {
        Play.Me.SetBlocking(true);
        if (!parry) Play.Step(20);
        if (shot)
        {
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_pierce = 20f }, m_point = Play.Me.GetCenterPoint(), m_dir = Vector3.back, m_ranged = true };
            hit.SetAttacker(foe);
            Play.Me.Damage(hit);
        }
        else foe.GetComponent<MonsterAI>().DoAttack(Play.Me);
        Play.Me.SetBlocking(false);
    }

    // Plays a fight: the first word names the foes, ',' between those met one after another, '+' between those
    // side by side for one swing; then the foes' distance ("26m") and how it goes: alert (they saw the player),
    // low (player below 35% health), base (near the player's base), parry/block/shot (a foe's blow taken first),
    // secondary (attack), pick (Armour Fang's pick face), both (a hammer blow, then the pick).
    private void Fight(ItemDrop.ItemData weapon, string scenario)
    {
        string[] words = scenario.Split(' ');
        float distance = words.Where(w => w.EndsWith("m") && char.IsDigit(w[0])).Select(w => float.Parse(w.TrimEnd('m'), CultureInfo.InvariantCulture)).DefaultIfEmpty(1.5f).First();
        Play.Me.EquipItem(weapon);
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) Play.Give("ArrowWood", 10);
        if (words.Contains("low")) Play.Me.SetHealth(Play.Me.GetMaxHealth() * 0.3f);
        if (words.Contains("base")) Track(StandInActors.BaseMarker(Here).gameObject);
        if (words.Contains("pick")) ToggleFang();
        foreach (string group in words[0].Split(','))
        {
            string[] names = group.Split('+');
            Humanoid[] foes = names.Select((n, i) => Foe(n, new Vector3((i - (names.Length - 1) / 2f) * 0.8f, 0f, distance))).ToArray();
            if (words.Contains("alert")) foreach (Humanoid foe in foes) foe.GetBaseAI().SetAlerted(true);
            if (words.Intersect(new[] { "parry", "block", "shot" }).Any()) Blow(foes[0], words.Contains("parry"), words.Contains("shot"));
            if (weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) continue;
            if (words.Contains("both"))
            {
                foes[0].SetHealth(foes[0].GetMaxHealth());
                Attack(weapon);
                ToggleFang();
            }
            Attack(weapon, words.Contains("secondary"), distance);
            Assert.All(foes, f => Assert.False(f));
        }
        // A thrown spear is picked up again; the credit it earned meanwhile waits on the player until then.
        if (!Play.Me.GetInventory().ContainsItem(weapon))
        {
            ItemDrop back = Object.FindObjectsOfType<ItemDrop>().First(d => d.GetComponent<ZNetView>() && d.m_itemData.m_dropPrefab == weapon.m_dropPrefab);
            Play.Me.Pickup(back.gameObject);
            Play.Step(120);
        }
    }

    // A kill (creature named) or harvest credit for a strike of the item, sent to this player as the victim's owner sends it.
    private static void Credit(ItemDrop.ItemData item, ZDOID victim, string creature)
    {
        long peer = Play.Me.GetComponent<ZNetView>().GetZDO().GetOwner();
        var p = new ZPackage();
        p.Write(creature == null ? 1 : 2);
        p.Write(Play.Me.GetZDOID()); p.Write(peer); p.Write(Play.Me.GetPlayerID());
        if (creature != null) { p.Write(false); p.Write(true); }
        QuestRuntime.Write(p, new LegendStrike { ItemId = item.m_customData["EldeBex.Quenching.Id.v1"], Kind = WeaponQuality.Definition(item).Kind });
        string key = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) + ":" + victim;
        if (creature == null) { p.Write(victim); p.Write(key); p.Write(false); }
        else { p.Write(creature); p.Write(key); p.Write(victim); }
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, creature == null ? "EldeBex.LegendHarvestCredit.v1" : "EldeBex.QuenchCredit.v2", p);
    }

    private static string Tracker() =>
        Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().FirstOrDefault(t => t.name == "EldeBexQuenchingText")?.text ?? "";

    [Fact]
    public void KillsEarnTheLegendThatNamesTheWeapon()
    {
        ItemDrop.ItemData axe = Play.Give("EldeBex_DaneAxe");
        for (int i = 0; i < 11; i++) Fight(axe, "GoblinBrute");
        Play.Step(20);
        Assert.Contains("Crowncleaver\nSlay (1) Fuling Berserkers", axe.GetTooltip());
        Assert.Contains("LEGEND - Crowncleaver\nSlay (1) Fuling Berserkers", Tracker());
        Assert.Equal("Steel Dane Axe", axe.m_shared.m_name);

        Fight(axe, "GoblinBrute");
        Fight(axe, "GoblinBrute");
        Play.Step(20);
        Assert.Equal("Crowncleaver, Steel Dane Axe", axe.m_shared.m_name);
        Assert.Contains("\n\n<color=#CBB996>Legend earned: Crowncleaver</color>", axe.GetTooltip());
        Assert.Contains("Legend earned: Crowncleaver", Tracker());
        Assert.Single(MessageHud.instance.m_messages, m => m.Value == "Legend earned: Crowncleaver");
        Assert.Equal("Crowncleaver", axe.m_customData[LegendLedger.UnlockKey]);
    }

    // Axes hit trees and logs with chop, ore with pickaxe damage, as strong as their blow, at the tool tier of
    // their quality; a building's piece and other weapons' hits stay as they are (the trees take chop only).
    [Theory]
    [InlineData("EldeBex_BeardedAxe", 4, "Tree4", "slash")]
    [InlineData("EldeBex_BeardedAxe", 3, "Tree4", "none")]
    [InlineData("EldeBex_BerserkerAxes", 1, "TreeLog", "slash")]
    [InlineData("EldeBex_DaneAxe", 4, "Iron3", "slash")]
    [InlineData("EldeBex_DaneAxe", 3, "Iron3", "none")]
    [InlineData("EldeBex_DaneAxe", 8, "Iron6", "slash")]
    [InlineData("EldeBex_BeardedAxe", 1, "Piece", "chop")]
    [InlineData("EldeBex_Sword", 10, "Tree", "none")]
    public void AxeHitsOnResourcesCarryTheirToolAtTheTierOfTheirQuality(string prefab, int quality, string target, string dealt)
    {
        ItemDrop.ItemData weapon = Play.Give(prefab, 1, quality);
        GameObject go;
        if (target == "Piece")
        {
            go = Track(new GameObject("Piece"));
            go.SetActive(false);
            go.transform.position = Here + Vector3.forward * 1.5f;
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>();
            var wall = go.AddComponent<Destructible>();
            wall.m_destructibleType = DestructibleType.Tree;
            wall.m_damages = StandInActors.ChopOnly();
            go.SetActive(true);
        }
        else go = Place(target switch
        {
            "Tree4" => StandInActors.TreePrefab("Tree4", "Wood", 4),
            "Iron3" => StandInActors.OreDepositPrefab("Iron3", "IronScrap", 3),
            "Iron6" => StandInActors.OreDepositPrefab("Iron6", "IronScrap", 6),
            "TreeLog" => StandInActors.LogPrefab(),
            _ => StandInActors.TreePrefab()
        });
        HealthObject health = go.GetComponent<HealthObject>();
        health.m_health = 1000f;
        Attack(weapon);
        float expected = dealt == "slash" ? weapon.GetDamage().m_slash : dealt == "chop" ? weapon.GetDamage().m_chop : 0f;
        Assert.Equal(1000f - expected, health.GetHealth(), 3);
    }

    // Each kind's objectives (counts in catalog order) move for what their text says, and for nothing else.
    [Theory]
    [InlineData("EldeBex_Sword", "Fenring_Cultist secondary", "0,0,1,1")]
    [InlineData("EldeBex_Sword", "Wolf parry", "1,1,0,0")]
    [InlineData("EldeBex_Sword", "Wolf block", "0,1,0,0")]
    [InlineData("EldeBex_Spear", "Wolf 26m secondary", "1,0,0,1")]
    [InlineData("EldeBex_Spear", "Wolf 22m alert secondary", "0,0,0,0")]
    [InlineData("EldeBex_Spear", "Hatchling", "0,1,0,1")]
    [InlineData("EldeBex_BeardedAxe", "Greydwarf_Elite base secondary", "0,1,1,1")]
    [InlineData("EldeBex_BerserkerAxes", "Goblin,GoblinArcher,GoblinBrute low", "3,1,2,1")]
    [InlineData("EldeBex_Bow", "Wolf 41m alert", "1,0,0")]
    [InlineData("EldeBex_ArmourFang", "StoneGolem", "1,0,0,0")]
    [InlineData("EldeBex_ArmourFang", "StoneGolem pick", "0,0,1,0")]
    [InlineData("EldeBex_ArmourFang", "Wolf both", "0,0,1,1")]
    [InlineData("EldeBex_KiteShield", "Troll block", "0,1,40")]
    [InlineData("EldeBex_KiteShield", "GoblinArcher shot", "1,0,20")]
    public void EachObjectiveIsEarnedByWhatItsTextSays(string prefab, string scenario, string counts)
    {
        Fight(Play.Give(prefab), scenario);
        Assert.Equal(counts, Counts(Held(prefab)));
    }

    [Fact]
    public void TriplesCountOncePerSwingAndBurstsAreThreeKillsWithinTenSeconds()
    {
        ItemDrop.ItemData dane = Play.Give("EldeBex_DaneAxe");
        Fight(dane, "Wolf+Wolf+Wolf+Wolf");
        Fight(dane, "Wolf+Wolf,Wolf");
        Assert.Equal("0,1,0", Counts(dane));

        ItemDrop.ItemData axes = Play.Give("EldeBex_BerserkerAxes");
        for (int i = 0; i < 3; i++)
        {
            if (i > 0) Play.Step(300);
            Fight(axes, "Goblin");
        }
        Assert.Equal("0,0,3,0", Counts(axes));
        Fight(axes, "Goblin");
        Assert.Equal("0,1,4,0", Counts(axes));
        Fight(axes, "Goblin,Goblin");
        Assert.Equal("0,1,6,0", Counts(axes));
    }

    [Fact]
    public void WhenOneKillCompletesTwoTrialsTheFirstInTheCatalogIsAwarded()
    {
        ItemDrop.ItemData axe = Play.Give("EldeBex_DaneAxe");
        axe.m_customData[LegendLedger.DataKey] = "L1|Dane|" + LegendRules.Signature("Dane") + "|-|11,0,24|";
        Fight(axe, "GoblinBrute low");
        Assert.Equal("Crowncleaver, Steel Dane Axe", axe.m_shared.m_name);
    }

    // A parry at low health counts as a block, a parry and a block below 35% health for the legend, and as a block
    // and a parry for the shield's next-level trial.
    [Fact]
    public void ABlockCreditsTheShieldsTrialAndItsLegend()
    {
        ItemDrop.ItemData shield = Play.Give("EldeBex_RoundShield");
        Fight(shield, "Wolf parry low");
        Assert.Equal("1,1,1", Counts(shield));
        Assert.Equal("1,1", shield.m_customData[QuenchingLedger.StageKey(2)].Split('|')[1]);
    }

    [Fact]
    public void CreditsGoToTheStrikingItemAndReplayedOrForgedOnesDoNothing()
    {
        ItemDrop.ItemData spare = Play.Give("EldeBex_Sword"), sword = Play.Give("EldeBex_Sword"), axe = Play.Give("EldeBex_BeardedAxe");
        spare.m_customData["EldeBex.Quenching.Id.v1"] = Guid.NewGuid().ToString("N");
        Humanoid wolf = Foe("Wolf", Vector3.forward * 1.5f), stranger = Foe("Wolf", Vector3.forward * 8f);
        ZDOID killed = wolf.GetZDOID();
        Attack(sword);
        GameObject tree = Place(StandInActors.TreePrefab()), standing = Place(StandInActors.TreePrefab(), 8f);
        ZDOID felled = tree.GetComponent<ZNetView>().GetZDO().m_uid;
        Attack(axe);
        Assert.Equal(("0,1,0,0", "1,0,0,0"), (Counts(sword), Counts(axe)));
        Assert.Null(Saved(spare));

        Credit(sword, killed, "Wolf");
        Credit(sword, stranger.GetZDOID(), "Wolf");
        Credit(spare, killed, "Wolf");
        Credit(axe, felled, null);
        Credit(axe, standing.GetComponent<ZNetView>().GetZDO().m_uid, null);
        Assert.Equal(("0,1,0,0", "1,0,0,0"), (Counts(sword), Counts(axe)));
        Assert.Null(Saved(spare));
    }

    // Ore counts once, when the last area of a rock breaks (MineRock through "Hit", MineRock5 through "RPC_Damage");
    // a log is no tree.
    [Fact]
    public void AHarvestCountsOnceWhenTheWholeResourceBreaks()
    {
        ItemDrop.ItemData fang = Play.Give("EldeBex_ArmourFang"), axe = Play.Give("EldeBex_BeardedAxe");
        Play.Me.EquipItem(fang);
        ToggleFang();
        foreach (string rock in new[] { "RockTin", "RockCopper" })
        {
            GameObject go = Place(StandInActors.Prefabs[rock], 2.5f);
            string start = Counts(fang);
            for (int swings = 0; go; swings++)
            {
                Assert.True(swings < 5 && Counts(fang) == start);
                Attack(fang);
            }
        }
        Assert.Equal("0,2,0,0", Counts(fang));
        Place(StandInActors.LogPrefab());
        Attack(axe);
        Assert.Null(Saved(axe));
    }

    [Fact]
    public void AStrikeSurvivesItsPacketAndABadOneIsRefused()
    {
        var strike = new LegendStrike
        {
            ItemId = Guid.NewGuid().ToString("N"), Kind = "ArmourFang", Swing = 1L << 40, Distance = 41.5f, KilledAt = 1234.25,
            Flags = LegendStrike.Pick | LegendStrike.HammerUsed | LegendStrike.Unaware | LegendStrike.Damage
        };
        LegendStrike Trip(LegendStrike s)
        {
            var p = new ZPackage();
            QuestRuntime.Write(p, s);
            return QuestRuntime.Read(new ZPackage(p.GetArray()));
        }
        LegendStrike back = Trip(strike);
        Assert.Equal((strike.ItemId, strike.Kind, strike.Flags, strike.Swing, strike.Distance, strike.KilledAt),
            (back.ItemId, back.Kind, back.Flags, back.Swing, back.Distance, back.KilledAt));
        foreach (Action<LegendStrike> spoil in new Action<LegendStrike>[]
                 {
                     s => s.ItemId = "wolf", s => s.Kind = "Torch", s => s.Kind = "Sword", s => s.Flags |= LegendStrike.Hammer,
                     s => s.Flags |= LegendStrike.All + 1, s => s.Distance = float.NaN, s => s.Distance = -1f, s => s.KilledAt = double.PositiveInfinity
                 })
        {
            LegendStrike bad = strike.Copy();
            spoil(bad);
            Assert.Throws<FormatException>(() => Trip(bad));
        }
    }
}
