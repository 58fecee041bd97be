// The javelin carrier as a player uses it: crafted at the workbench, worn from a backpack slot, filled by drag and
// pickup, drawn from by key, refilled after a throw, shown beside the inventory and on the back, kept through a reload.
using System.Linq;
using UnityEngine;
using Xunit;
using Carrier = EldeBex.Carrier.Items;
using Quiver = NordeTor.Quiver.Items;

[Collection("Game")]
public sealed class CarrierTests : System.IDisposable
{
    /// <summary>
    /// Runs after each test: closes the inventory screen, resets the player and steps ten frames.
    /// </summary>
    public void Dispose() => Kit.Clear();

    [Fact]
    public void CarrierIsCraftedWornFilledDrawnFromAndRefilledWithTheSameKindAfterAThrow()
    {
        // Plugin.Instance is shared by the whole run; the hide cost is set to 7 for this craft and
        // to 10 right after.
        var settings = EldeBex.Carrier.Plugin.Instance;
        settings.Hide.Value = 7;
        ItemDrop.ItemData carrier = Kit.Craft("Recipe_EldeBex_JavelinCarrier");
        settings.Hide.Value = 10;
        // Craft gave 50 DeerHide and recorded what was left, so 43 shows that the cost of 7 in
        // force at the press was the one used.
        Assert.Equal(50 - 7, Kit.Left["DeerHide"]);
        Assert.Equal("Javelin carrier", carrier.m_shared.m_name);
        // While the carrier still lies in the main grid, a right-click only posts this message.
        Kit.Gui.m_playerGrid.RightClick(carrier.m_gridPos);
        Assert.Contains("Move the carrier into a backpack slot first.", Kit.Messages());
        Assert.Null(Carrier.Active);
        Kit.Wear(carrier);
        Assert.Same(carrier, Carrier.Active?.Item);
        // Spears and nothing else go in, by drag and by pickup.
        ItemDrop.ItemData wolf = Play.Give("SpearWolfFang"), arrows = Play.Give("ArrowWood", 20);
        // Arrows dropped on the panel are refused and stay in the player's bag.
        Kit.Drag(wolf, new Vector2i(0, 0));
        Kit.Drag(arrows, new Vector2i(1, 0));
        Assert.True(Kit.Bag.ContainsItem(arrows));
        // The second spear is only spawned above the player; the five frames leave it to the
        // game's own pickup.
        Assert.True(Play.Me.Pickup(StandInWorld.Spawn("EldeBex_Spear", Play.Me.transform.position)));
        StandInWorld.Spawn("SpearWolfFang", Play.Me.transform.position + Vector3.up);
        Play.Step(5);
        // Slots fill in arrival order: the dragged wolf fang, the picked-up spear, then the one
        // from the ground.
        Assert.Equal(new[] { "SpearWolfFang", "EldeBex_Spear", "SpearWolfFang" }, Kit.Slots(Carrier.Active.Inventory));
        Assert.Null(Play.Me.RightItem);
        // 2.5 for the carrier plus three spears at 1.5 each gives 7.0, checked to three decimal
        // places.
        Assert.Equal(2.5f + 3 * 1.5f, carrier.GetWeight(), 3);
        // The panel beside the player grid; dragging its header moves it and saves the offset.
        Transform panel = Kit.Gui.m_player.Find("NordeTorCarrierPanel");
        Assert.True(panel.gameObject.activeSelf);
        Assert.Equal("1 + Alt", panel.Find("Shortcut0").GetComponent<TMPro.TMP_Text>().text);
        Vector3 at = panel.localPosition;
        var header = panel.GetComponentInChildren<EldeBex.Carrier.CarrierPanelDrag>();
        header.OnBeginDrag(new() { position = new Vector2(100, 100) });
        header.OnDrag(new() { position = new Vector2(130, 80) });
        header.OnEndDrag(new() { position = new Vector2(130, 80) });
        Play.Step(1);
        // The pointer moved from (100,100) to (130,80), so the panel moved by (30,-20).
        Assert.Equal(at + new Vector3(30, -20, 0), panel.localPosition);
        var offset = settings.PanelPosition;
        // Reads the config file from disk to confirm the offset was written out.
        Assert.Contains("BackpackPanelOffset = {\"x\":72.75,\"y\":-114.5}", System.IO.File.ReadAllText(offset.ConfigFile.ConfigFilePath));
        // Back to the default, since the setting outlives this test.
        offset.Value = (Vector2)offset.DefaultValue;
        Kit.Gui.Hide();
        // Alt+1 draws the first spear; after the throw the next spear of that kind is equipped.
        Kit.Press(KeyCode.Alpha1);
        Assert.Same(wolf, Play.Me.RightItem);
        Assert.True(Play.Me.StartAttack(null, true));
        Play.Step(10);
        // Ten frames in, the hand is empty; ten more and the refill is done.
        Assert.Null(Play.Me.RightItem);
        Play.Step(10);
        Assert.Equal("SpearWolfFang", Play.Me.RightItem?.m_dropPrefab.name);
        // The refill took the wolf fang from the third slot and skipped the different spear
        // between.
        Assert.Equal(new[] { "", "EldeBex_Spear", "" }, Kit.Slots(Carrier.Active.Inventory));
        Play.Step(50);
        // Landed spears are destroyed so they do not stay in the world that later tests share.
        foreach (ItemDrop landed in Object.FindObjectsOfType<ItemDrop>().Where(d => d.gameObject.activeInHierarchy && d.m_itemData.m_shared.m_name == "SpearWolfFang"))
            Object.Destroy(landed.gameObject);
    }

    [Fact]
    public void CarrierIsDrawnOnTheBackForOthersTooComesBackAfterAReloadAndHidesWhenTakenOff()
    {
        ItemDrop.ItemData carrier = Kit.Craft("Recipe_EldeBex_JavelinCarrier");
        Kit.Wear(carrier);
        Kit.Gui.Hide();
        foreach (string spear in new[] { "SpearWolfFang", "EldeBex_Spear" })
            Play.Me.Pickup(StandInWorld.Spawn(spear, Play.Me.transform.position));
        Player other = StandInActors.SpawnPlayer(2L, "Other", new Vector3(5, 0, 0), false, 2L);
        try
        {
            Play.Step(30);
            ZDO mine = Play.Me.GetComponent<ZNetView>().GetZDO(), theirs = other.GetComponent<ZNetView>().GetZDO();
            Assert.True(mine.GetBool(Carrier.Net));
            // Copies the flag and every slot entry onto the other player's ZDO, as that player's
            // own client would publish them.
            theirs.Set(Carrier.Net.GetStableHashCode(), true);
            foreach (string key in Carrier.NetSlots) theirs.Set(key.GetStableHashCode(), mine.GetString(key));
            // Database templates need not know their own prefab; the other player's spears are drawn all the same.
            foreach (string spear in new[] { "SpearWolfFang", "EldeBex_Spear" })
                ObjectDB.instance.GetItemPrefab(spear).GetComponent<ItemDrop>().m_itemData.m_dropPrefab = null;
            Play.Step(30);
            foreach (Player player in new[] { Play.Me, other })
            {
                Transform model = NordeTor.BackpackPlugin.GetPackRoot(player).Find("BackpackSpring/EldeBex_JavelinCarrier");
                Assert.True(model && model.gameObject.activeInHierarchy);
                // Two stored spears, two children under StoredSpears_HalfSize.
                Assert.Equal(2, model.Find("StoredSpears_HalfSize").childCount);
            }
        }
        finally
        {
            // In finally, so this runs and the second player is destroyed even when an assertion
            // fails.
            ObjectDB.instance.UpdateRegisters();
            Object.Destroy(other.gameObject);
        }
        // Saved with the player and loaded again: the carrier comes back worn, with its spears.
        ZPackage saved = new ZPackage();
        Play.Me.Save(saved);
        Play.Me.Load(new ZPackage(saved.GetArray()));
        Play.Step(10);
        // After loading, the carrier is a new item object, yet it is active again.
        Assert.NotSame(carrier, Carrier.Active?.Item);
        Assert.Equal(new[] { "SpearWolfFang", "EldeBex_Spear", "" }, Kit.Slots(Carrier.Active.Inventory));
        Play.Step(10);
        // Found while worn, so the same transform can be checked once the carrier is taken off.
        Transform back = NordeTor.BackpackPlugin.GetPackRoot(Play.Me).Find("BackpackSpring/EldeBex_JavelinCarrier");
        // Wear ends with a right-click on the already worn carrier, which takes it off.
        Kit.Wear(Kit.Bag.GetAllItems().First(Carrier.Is));
        Play.Step(1);
        Assert.Null(Carrier.Active);
        // Taken off, the back model is deactivated, not destroyed.
        Assert.False(back.gameObject.activeSelf);
        Kit.Gui.Hide();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DragFromTheWornAccessoryIsKeptByTheContainerScreenAndDropsIntoTheChest(bool carrier)
    {
        ItemDrop.ItemData worn = Kit.Craft(carrier ? "Recipe_EldeBex_JavelinCarrier" : "Recipe_NordeTor_Quiver");
        Kit.Wear(worn);
        ItemDrop.ItemData stored = Play.Give(carrier ? "SpearWolfFang" : "ArrowWood", 5);
        Kit.Drag(stored, new Vector2i(2, 0));
        Inventory chest = new Inventory("Chest", null, 4, 2);
        Kit.Gui.Show(chest);
        // Picks the stored item off its panel cell while the chest is shown; it is held for three
        // frames.
        Kit.Panel().Click(new Vector2i(2, 0));
        Play.Step(3);
        // Dropped on the chest's last cell, (3,1) of the 4 by 2 grid.
        Kit.Gui.m_containerGrid.Click(new Vector2i(3, 1));
        Assert.Same(stored, chest.GetItemAt(3, 1));
        Kit.Gui.Hide();
    }

    // A saved state that cannot be read leaves the accessory off and its saved text untouched, however it changes.
    [Theory]
    [InlineData(true, "version")]
    [InlineData(true, "missing")]
    [InlineData(true, "kind")]
    [InlineData(false, "missing")]
    [InlineData(false, "kind")]
    public void AnUnreadableSaveIsNeverOverwritten(bool carrier, string fault)
    {
        ItemDrop.ItemData worn = Kit.Craft(carrier ? "Recipe_EldeBex_JavelinCarrier" : "Recipe_NordeTor_Quiver");
        string data = carrier ? Carrier.Data : Quiver.Data;
        Inventory saved = new Inventory("saved", null, 4, 1);
        // Reads as (fault == "kind") == carrier: the carrier with kind gives true == true, so
        // ArrowWood, the wrong content; the quiver with kind gives SpearWolfFang; otherwise each
        // gets its own.
        ItemDrop.ItemData content = saved.AddItem(fault == "kind" == carrier ? "ArrowWood" : "SpearWolfFang", 1, 1, 0, 0, "", new Vector2i(0, 0), false, false, false);
        GameObject gone = new GameObject("NoSuchPrefab");
        // The content is saved under a throwaway GameObject's name, and that object is destroyed
        // once the package is written.
        if (fault == "missing") content.m_dropPrefab = gone;
        ZPackage package = new ZPackage();
        // An extra int goes ahead of the inventory's own data.
        if (fault == "version") package.Write(109);
        saved.Save(package);
        Object.Destroy(gone);
        worn.m_customData[data] = package.GetBase64();
        Kit.Wear(worn);
        Kit.Gui.Hide();
        Assert.Null(carrier ? Carrier.Active : (object)Quiver.Active);
        Assert.Contains((carrier ? "Javelin carrier" : "Quiver") + " saved data could not be loaded; check the log.", Kit.Messages());
        // Saving and stepping frames give the accessory chances to write back; the stored text
        // must come out unchanged.
        Play.Me.Save(new ZPackage());
        Play.Step(10);
        Assert.Equal(package.GetBase64(), worn.m_customData[data]);
        Assert.Equal(worn.m_shared.m_weight, worn.GetWeight());
    }
}

// The player's hands with the accessories: craft, wear, drag, press.
internal static class Kit
{
    public static InventoryGui Gui => InventoryGui.instance;
    public static Inventory Bag => Play.Me.GetInventory();
    /// <summary>
    /// Filled by Craft with what remained of each material before it was removed.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<string, int> Left = new();

    public static void Clear()
    {
        if (InventoryGui.IsVisible()) Gui.Hide();
        Play.Reset();
        Play.Step(10);
    }

    public static string[] Messages() => MessageHud.instance.m_messages.Select(m => m.Value).ToArray();

    /// <summary>
    /// Prefab names in cells 0 to 2 of row 0; an empty cell gives an empty string.
    /// </summary>
    public static string[] Slots(Inventory inventory) =>
        Enumerable.Range(0, 3).Select(x => inventory.GetItemAt(x, 0)?.m_dropPrefab.name ?? "").ToArray();

    // From a clean slate at a workbench, with the materials: the recipe picked and the craft button pressed.
    public static ItemDrop.ItemData Craft(string recipe, bool fresh = true)
    {
        if (fresh) Clear();
        GameObject bench = StandInWorld.Spawn("piece_workbench", Play.Me.transform.position + Vector3.forward);
        Play.Step(60);
        Play.Me.SetCraftingStation(bench.GetComponent<CraftingStation>());
        string[] materials = { "LeatherScraps", "DeerHide", "FineWood" };
        foreach (string material in materials) Play.Give(material, 50);
        Gui.Show();
        Gui.SetRecipe(Gui.m_availableRecipes.FindIndex(r => r.Recipe && r.Recipe.name == recipe), false);
        ItemDrop.ItemData[] before = Bag.GetAllItems().ToArray();
        Gui.OnCraftPressed();
        Play.Me.SetCraftingStation(null);
        Object.Destroy(bench);
        // Records each remaining count, e.g. 43 DeerHide, then removes all of it.
        foreach (string material in materials) Bag.RemoveItem(material, Left[material] = Bag.CountItems(material));
        // Assert.Single fails unless exactly one item is new, and returns that item.
        return Assert.Single(Bag.GetAllItems().Except(before));
    }

    // Dragged into a cell of the first backpack row, then right-clicked there.
    public static void Wear(ItemDrop.ItemData item, int column = 7)
    {
        if (!InventoryGui.IsVisible()) Gui.Show();
        Gui.m_playerGrid.Click(item.m_gridPos);
        // BaseRows is the first row past the player's base rows; the item is dropped there at the
        // given column.
        Gui.m_playerGrid.Click(new Vector2i(column, NordeTor.BackpackInventory.BaseRows(Play.Me)));
        Gui.m_playerGrid.RightClick(item.m_gridPos);
    }

    // The worn accessory's slots beside the open inventory.
    public static InventoryGrid Panel()
    {
        if (!InventoryGui.IsVisible()) Gui.Show();
        Play.Step(1);
        return Gui.m_player.GetComponentsInChildren<InventoryGrid>().First(g => g != Gui.m_playerGrid && g.gameObject.activeInHierarchy);
    }

    // Picked up in the player grid and dropped on a cell of the accessory's panel.
    public static void Drag(ItemDrop.ItemData item, Vector2i cell)
    {
        InventoryGrid panel = Panel();
        Gui.m_playerGrid.Click(item.m_gridPos);
        panel.Click(cell);
        // Closing and reopening after each drop means the next step starts from a freshly shown
        // screen.
        Gui.Hide();
        Gui.Show();
    }

    public static void Press(KeyCode key)
    {
        // Alt goes down before the key and up after it, with one frame between, as the '1 + Alt'
        // label shows.
        Input.Press(KeyCode.LeftAlt);
        Input.Press(key);
        Play.Step(1);
        Input.Release(key);
        Input.Release(KeyCode.LeftAlt);
    }
}
