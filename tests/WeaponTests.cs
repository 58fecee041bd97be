// The ten weapons, their quality levels 1-10 and the Forge of Potential, played through the crafting window.
using System;
using System.Collections.Generic;
using System.Linq;
using EldeBex;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[Collection("Game")]
public sealed class WeaponTests : IDisposable
{
    private GameObject station;

    public void Dispose()
    {
        InventoryGui.instance.Hide();
        Play.Me.SetCraftingStation(null);
        Remove(station);
    }

    /// <summary>
    /// The implicit bool check skips both a null field and an object Unity has already destroyed.
    /// The ZDO is destroyed along with the GameObject so that no network record outlives it.
    /// </summary>
    private static void Remove(GameObject go)
    {
        if (!go) return;
        ZDOMan.instance.DestroyZDO(go.GetComponent<ZNetView>().GetZDO());
        Object.DestroyImmediate(go);
    }

    // Walks up to a new station; the window opens there unless it stays open from the last one.
    private void Stand(string prefab, int level = 7, bool open = true)
    {
        // Any earlier station is removed first, so only one station at a time is set on the
        // player.
        Remove(station);
        station = StandInWorld.Spawn(prefab, Play.Me.transform.position);
        station.GetComponent<CraftingStation>().m_level = level;
        Play.Me.SetCraftingStation(station.GetComponent<CraftingStation>());
        if (open) InventoryGui.instance.Show();
    }

    /// <summary>
    /// Each item is given in exactly the listed amount. Tests that craft with these costs expect
    /// the weapon to be the only item left afterward.
    /// </summary>
    private static void GiveAll(Dictionary<string, int> cost)
    {
        foreach (KeyValuePair<string, int> entry in cost) Play.Give(entry.Key, entry.Value);
    }

    /// <summary>
    /// The panel is refreshed first so that m_availableRecipes reflects the current station and
    /// inventory. An entry matches on prefab name and on the exact ItemData reference: null selects
    /// the new-craft entry, and an inventory item selects its upgrade entry. SetRecipe still runs
    /// when the index is -1, and the return value reports whether an entry was found.
    /// </summary>
    private static bool Select(string prefab, ItemDrop.ItemData item)
    {
        InventoryGui gui = InventoryGui.instance;
        gui.UpdateCraftingPanel();
        int index = gui.m_availableRecipes.FindIndex(r => r.Recipe.m_item.name == prefab && r.ItemData == item);
        gui.SetRecipe(index, false);
        return index >= 0;
    }

    // Selects the entry and presses craft; returns the weapon of that prefab now in the inventory.
    private static ItemDrop.ItemData Craft(string prefab, ItemDrop.ItemData item = null)
    {
        Assert.True(Select(prefab, item));
        InventoryGui.instance.OnCraftPressed();
        return Play.Me.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == prefab);
    }

    // Completes the equipped item's current trial through the console, then turns cheats off again.
    private static void Quench(ItemDrop.ItemData item)
    {
        if (!Play.Me.IsItemEquiped(item)) Play.Me.EquipItem(item);
        string slot = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? "shield" : "weapon";
        foreach (string line in new[] { "devcommands", "octodebug", "oa_quench_complete " + slot, "devcommands" })
            global::Console.instance.TryRunCommand(line);
    }

    /// <summary>
    /// Seeds are tried from 0 upward until the first two Random.value draws after InitState satisfy
    /// the predicate. The caller reseeds with the result, so the next craft starts from that same
    /// pair of draws. The loop has no upper bound.
    /// </summary>
    private static int Seed(Func<float, float, bool> rolls)
    {
        for (int seed = 0; ; seed++)
        {
            UnityEngine.Random.InitState(seed);
            if (rolls(UnityEngine.Random.value, UnityEngine.Random.value)) return seed;
        }
    }

    /// <summary>
    /// Only the message text is taken, so tests can check for a message without regard to its key.
    /// </summary>
    private static List<string> Messages() => MessageHud.instance.m_messages.Select(m => m.Value).ToList();

    /// <summary>
    /// The function returns the text after "label: " on the first tooltip line that starts with it,
    /// or null if no line does. For example, "Slash: 145" with label "Slash" gives "145".
    /// </summary>
    private static string Line(string tooltip, string label) =>
        tooltip.Split('\n').FirstOrDefault(l => l.StartsWith(label + ": ", StringComparison.Ordinal))?.Substring(label.Length + 2);

    [Fact]
    public void TenWeaponsAreRegisteredWithApprovedRecipesAndCraftedStamped()
    {
        Play.Reset();
        foreach (WeaponDefinition d in Weapons.All)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(d.Prefab);
            // Each weapon must resolve to the same prefab object through both the item database
            // and the network scene.
            Assert.True(prefab && ZNetScene.instance.GetPrefab(d.Prefab) == prefab, d.Prefab);
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal((d.Name, d.Description, 10), (shared.m_name, shared.m_description, shared.m_maxQuality));
            // The icon is checked by reference, so a weapon that shares its template's first icon
            // sprite fails.
            Assert.NotSame(ObjectDB.instance.GetItemPrefab(d.Template).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0], shared.m_icons[0]);
            Recipe recipe = Assert.Single(ObjectDB.instance.m_recipes, r => r.m_item.name == d.Prefab);
            // Bows are crafted at the workbench and every other kind at the forge.
            Assert.Equal(ZNetScene.instance.GetPrefab(d.Kind == "Bow" ? "piece_workbench" : "forge").GetComponent<CraftingStation>(), recipe.m_craftingStation);
            Assert.Equal(4, recipe.m_minStationLevel);
            // The three battle idols must follow directly after the weapon's own ingredients.
            Assert.Equal(new[] { "Upgrader5Weapon", "Upgrader6Weapon", "Upgrader7Weapon" }, recipe.m_resources.Skip(d.Ingredients.Length).Select(r => r.m_resItem.name));
        }

        Stand("forge");
        GiveAll(ApprovedCosts.At("Sword", 1));
        ItemDrop.ItemData sword = Craft("EldeBex_Sword");
        Assert.Equal(sword, Assert.Single(Play.Me.GetInventory().GetAllItems()));
        // A crafted weapon starts at quality 1 and carries a custom-data marker equal to its
        // prefab name.
        Assert.Equal((1, "Steel Sword", "EldeBex_Sword"), (sword.m_quality, sword.m_shared.m_name, sword.m_customData[ItemIdentity.WeaponMarker]));
        Assert.Equal(100f, sword.GetDamage().m_slash, 3);

        // A saved weapon whose prefab is lost comes back from its marker, with its level's data.
        ZDO zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
        // The third argument gives the saved sword quality 5. The loaded item starts with no
        // prefab at all, so the prefab, the "Journeyman" name and the maximum quality of 10 must
        // all be recovered from the saved data.
        ItemDrop.SaveToZDO(Play.Give("EldeBex_Sword", 1, 5), zdo, 0);
        ItemDrop.ItemData lost = new ItemDrop.ItemData();
        ItemDrop.LoadFromZDO(lost, zdo, 0);
        Assert.Equal(ObjectDB.instance.GetItemPrefab("EldeBex_Sword"), lost.m_dropPrefab);
        Assert.Equal(("Journeyman Steel Sword", 10), (lost.m_shared.m_name, lost.m_shared.m_maxQuality));
        // A fresh world drop must start from the base description rather than the text of any
        // level.
        GameObject dropped = StandInWorld.Spawn("EldeBex_DaneAxe", Vector3.one * 50f);
        Assert.Equal(DaneProgression.BaseDescription, dropped.GetComponent<ItemDrop>().m_itemData.m_shared.m_description);
        Remove(dropped);
        ZDOMan.instance.DestroyZDO(zdo);
    }

    [Fact]
    public void UpgradesToTenThroughTheForgeChangeNameAndStatsPerLevel()
    {
        Play.Reset();
        // Station level 4 is the minimum set on every recipe, so each upgrade here works at the
        // lowest level allowed.
        Stand("forge", 4);
        GiveAll(ApprovedCosts.At("Longsword", 1));
        ItemDrop.ItemData sword = Craft("EldeBex_Longsword");
        for (int level = 2; level <= 10; level++)
        {
            // The trial is completed before each upgrade, and the cost of the next level is given
            // only after that. The upgrade entry is then searched for by the sword's current
            // ItemData.
            Quench(sword);
            GiveAll(ApprovedCosts.At("Longsword", level));
            Assert.True(Select("EldeBex_Longsword", sword), "upgrade entry for level " + level);
            Assert.True(InventoryGui.instance.m_craftButton.interactable);
            // At level 5 the recipe description is checked before crafting, so the preview already
            // shows the name and stats of the level being crafted.
            if (level == 5)
            {
                string next = InventoryGui.instance.m_recipeDescription.text;
                Assert.StartsWith("Journeyman Steel Longsword", next);
                Assert.Equal(("3.33x", "52.2", "-3%"), (Line(next, "Parry bonus"), Line(next, "Knockback"), Line(next, "Movement")));
            }
            InventoryGui.instance.OnCraftPressed();
            // The exact cost was given and then fully spent, so the upgraded sword must be the
            // only item held.
            sword = Assert.Single(Play.Me.GetInventory().GetAllItems());
            Assert.Equal(level, sword.m_quality);
            // The upgraded item must still map back to the single registered recipe.
            Assert.Same(ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "EldeBex_Longsword"), ObjectDB.instance.GetRecipe(sword));
            if (level == 5)
            {
                Assert.Equal("Journeyman Steel Longsword", sword.m_shared.m_name);
                Assert.Equal(230.78f, sword.GetDamage().m_slash, 2);
                Assert.Equal(62.44f, sword.GetBaseBlockPower(), 2);
                Assert.Equal(583.33f, sword.GetMaxDurability(), 2);
            }
        }
        Assert.Equal("Masterwork Steel Longsword", sword.m_shared.m_name);
        Assert.Equal((338f, 78f, 1000f), (sword.GetDamage().m_slash, sword.GetBaseBlockPower(), sword.GetMaxDurability()));
        Assert.Equal((5f, 55f, -1f), (sword.m_shared.m_timedBlockBonus, sword.m_shared.m_attackForce, MathF.Round(sword.m_shared.m_movementModifier * 100f, 3)));
        // At quality 10 the ordinary station offers no upgrade entry.
        Assert.False(Select("EldeBex_Longsword", sword), "no ordinary upgrade past 10");
    }

    [Fact]
    public void ForgeOfPotentialRaisesATenWithAnIdolInPlace()
    {
        Play.Reset();
        ItemDrop.ItemData sword = Play.Give("EldeBex_Sword", 1, 10);
        ItemDrop.ItemData nine = Play.Give("EldeBex_Longsword", 1, 9);
        Stand("forge_potential");
        // Both lookups must fail here: the quality 9 longsword has no entry at this forge, and
        // neither does the new-craft entry.
        Assert.False(Select("EldeBex_Longsword", nine), "below 10 the recipe stays hidden");
        Assert.False(Select("EldeBex_Sword", null), "no new crafts at the Forge of Potential");
        Quench(sword);
        GameObject visual = Play.Me.GetComponent<VisEquipment>().GetRightItemInstance();
        Play.Give("Upgrader5Weapon");
        while (Play.Me.GetInventory().GetEmptySlots() > 0) Play.Give("Wood", 50);
        Assert.True(Select("EldeBex_Sword", sword));
        Assert.StartsWith("Success 99.00% | Unchanged 0.95% | Lose 1 level 0.05%", InventoryGui.instance.m_itemCraftType.text);

        // The predicate picks a first draw under 0.99 to match the 99.00% success shown above.
        UnityEngine.Random.InitState(Seed((success, _) => success < 0.99f));
        InventoryGui.instance.OnCraftPressed();
        Assert.Equal(11, sword.m_quality);
        Assert.Contains("Upgrade successful: level 11", Messages());
        Assert.Equal(0, Play.Me.GetInventory().CountItems("Upgrader5Weapon"));
        // Level 10 slash of 275 times 1.05 gives the level 11 value of 288.75.
        Assert.Equal(275f * 1.05f, sword.GetDamage().m_slash, 2);
        Assert.True(Play.Me.IsItemEquiped(sword));
        GameObject rebuilt = Play.Me.GetComponent<VisEquipment>().GetRightItemInstance();
        // The model instance is captured before crafting, so a new instance proves the held model
        // was rebuilt.
        Assert.True(rebuilt && rebuilt != visual, "the held model is rebuilt for the new quality");
    }

    [Fact]
    public void EveryLevelCostsTheApprovedRowAtStationLevelFour()
    {
        foreach (WeaponDefinition d in Weapons.All)
        {
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == d.Prefab);
            // Levels 14, 15 and 20 check the costs above 10 at the same station level.
            foreach (int level in Enumerable.Range(1, 10).Concat(new[] { 14, 15, 20 }))
            {
                // Only resources with a positive amount at that level count, and the two sides are
                // sorted by key so that order does not matter.
                Dictionary<string, int> paid = recipe.m_resources.Where(r => r.GetAmount(level) > 0).ToDictionary(r => r.m_resItem.name, r => r.GetAmount(level));
                Assert.Equal(ApprovedCosts.At(d.Kind, level).OrderBy(c => c.Key), paid.OrderBy(c => c.Key));
                Assert.Equal(4, recipe.GetRequiredStationLevel(level));
            }
        }

        Play.Reset();
        // Station level 3 is one below the required 4. The entry is still listed, but the button
        // is disabled and the text names level 4.
        Stand("forge", 3);
        GiveAll(ApprovedCosts.At("Sword", 1));
        Assert.True(Select("EldeBex_Sword", null));
        Assert.False(InventoryGui.instance.m_craftButton.interactable);
        Assert.EndsWith("level 4", InventoryGui.instance.m_itemCraftType.text);
        // The item count is taken before pressing, so pressing craft with the button disabled must
        // add nothing.
        int held = Play.Me.GetInventory().GetAllItems().Count;
        InventoryGui.instance.OnCraftPressed();
        Assert.Equal(held, Play.Me.GetInventory().GetAllItems().Count);
        Assert.Equal(0, Play.Me.GetInventory().CountItems("Steel Sword"));
    }

    [Theory]
    [InlineData(1, "Steel Longsword", "145", "50", "250")]
    [InlineData(11, "Masterwork Steel Longsword", "354.9", "81.9", "1050")]
    public void TooltipShowsTheNameAndStatsOfTheAskedLevel(int level, string name, string slash, string block, string durability)
    {
        Play.Reset();
        ItemDrop.ItemData sword = Play.Give("EldeBex_Longsword");
        // The tooltip is asked for a level other than the item's own. The last assertion checks
        // that the item's name and quality stay unchanged.
        string tooltip = ItemDrop.ItemData.GetTooltip(sword, level, true);
        Assert.Equal(name, tooltip.Split('\n')[0]);
        Assert.Equal((slash, block, durability + "/" + durability), (Line(tooltip, "Slash"), Line(tooltip, "Block armor"), Line(tooltip, "Durability")));
        Assert.Equal(("Steel Longsword", 1), (sword.m_shared.m_name, sword.m_quality));
    }

    [Theory]
    [InlineData(13, "Upgrader5Weapon")]
    [InlineData(14, "Upgrader6Weapon")]
    [InlineData(19, "Upgrader7Weapon")]
    public void ForgeOfPotentialTakesTheIdolOfTheTargetLevel(int level, string idol)
    {
        Play.Reset();
        ItemDrop.ItemData sword = Play.Give("EldeBex_Sword", 1, level);
        Stand("forge_potential");
        Quench(sword);
        // The two other idols are given first, so the upgrade must fail even though idols are
        // held. That failed attempt must leave the quality unchanged.
        string[] others = new[] { "Upgrader5Weapon", "Upgrader6Weapon", "Upgrader7Weapon" }.Where(i => i != idol).ToArray();
        foreach (string other in others) Play.Give(other);
        Assert.True(Select("EldeBex_Sword", sword));
        InventoryGui.instance.OnCraftPressed();
        Assert.Contains("Missing the battle idol required for level " + (level + 1) + ".", Messages());
        Assert.Equal(level, sword.m_quality);

        Play.Give(idol);
        // A first draw under 0.3 sits below the 30% success shown at level 19, the highest level
        // tried here.
        UnityEngine.Random.InitState(Seed((success, _) => success < 0.3f));
        InventoryGui.instance.OnCraftPressed();
        Assert.Equal(level + 1, sword.m_quality);
        Assert.Equal(0, Play.Me.GetInventory().CountItems(idol));
        // Only the idol for the target level is spent, and the other two stay at one each.
        Assert.All(others, other => Assert.Equal(1, Play.Me.GetInventory().CountItems(other)));
    }

    [Fact]
    public void AFailedRollKeepsOrLosesALevelAndSpendsTheIdol()
    {
        Play.Reset();
        ItemDrop.ItemData shield = Play.Give("EldeBex_RoundShield", 1, 19);
        // Two idols are given so that each of the two presses can spend one.
        Play.Give("Upgrader7Weapon", 2);
        Stand("forge_potential");
        Quench(shield);
        VisEquipment vis = Play.Me.GetComponent<VisEquipment>();
        GameObject held = vis.GetLeftItemInstance();
        Assert.True(Select("EldeBex_RoundShield", shield));
        Assert.StartsWith("Success 30.00% | Unchanged 64.73% | Lose 1 level 5.27%", InventoryGui.instance.m_itemCraftType.text);
        // The first draw is set above the 30% success chance. Of the other 70%, losing a level
        // takes 5.27 points, about 0.075 as a share, and 0.08 and 0.07 sit on either side of that
        // share. A second draw above 0.08 therefore leaves the level unchanged.
        UnityEngine.Random.InitState(Seed((success, keep) => success > 0.31f && keep > 0.08f));
        InventoryGui.instance.OnCraftPressed();
        Assert.Equal((19, 1), (shield.m_quality, Play.Me.GetInventory().CountItems("Upgrader7Weapon")));
        Assert.Contains("Upgrade unsuccessful: level unchanged.", Messages());
        // An unchanged level leaves the same shield model in the hand.
        Assert.Same(held, vis.GetLeftItemInstance());
        // A second draw below 0.07 makes the shield lose a level.
        UnityEngine.Random.InitState(Seed((success, keep) => success > 0.31f && keep < 0.07f));
        InventoryGui.instance.OnCraftPressed();
        Assert.Equal((18, 0), (shield.m_quality, Play.Me.GetInventory().CountItems("Upgrader7Weapon")));
        Assert.Contains("Upgrade failed: reduced to level 18", Messages());
        // At level 18, the level 10 block of 140 is scaled by 1.05 eight times, once per level
        // past 10.
        Assert.Equal(140f * MathF.Pow(1.05f, 8), shield.GetBaseBlockPower(), 2);
        Assert.NotSame(held, vis.GetLeftItemInstance());
    }

    [Fact]
    public void EachForgeRefusesTheOtherSideOfLevelTen()
    {
        Play.Reset();
        ItemDrop.ItemData five = Play.Give("EldeBex_Sword", 1, 5);
        Quench(five);
        GiveAll(ApprovedCosts.At("Sword", 6));
        Play.Give("Upgrader5Weapon");
        Stand("forge");
        Assert.True(Select("EldeBex_Sword", five));
        // The window is left open, so the entry selected at the forge is pressed while the Forge
        // of Potential is the current station.
        Stand("forge_potential", open: false);
        InventoryGui.instance.OnCraftPressed();
        Assert.Contains("Reach level 10 at the normal crafting station first.", Messages());
        // Neither the quality nor the Iron given for the level 6 cost changes.
        Assert.Equal((5, 4), (five.m_quality, Play.Me.GetInventory().CountItems("Iron")));

        ItemDrop.ItemData ten = Play.Give("EldeBex_Sword", 1, 10);
        Quench(ten);
        Stand("forge_potential");
        Assert.True(Select("EldeBex_Sword", ten));
        // The reverse check selects the quality 10 sword at the Forge of Potential and presses
        // craft at the ordinary forge, and the idol must stay unspent.
        Stand("forge", open: false);
        InventoryGui.instance.OnCraftPressed();
        Assert.Contains("Further upgrades require the Forge of Potential.", Messages());
        Assert.Equal((10, 1), (ten.m_quality, Play.Me.GetInventory().CountItems("Upgrader5Weapon")));
    }
}
