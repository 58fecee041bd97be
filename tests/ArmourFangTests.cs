// The Armour Fang's hammer and pick faces: Y switches them, the stats follow the face and the level, the pick mines
// ore, the model turns for its owner, for others, on the ground and on a stand, and the face outlives save and upgrade.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EldeBex;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[Collection("Game")]
public sealed class ArmourFangTests : IDisposable
{
    private const string Fang = "EldeBex_ArmourFang";
    private readonly List<GameObject> spawned = new List<GameObject>();

    /// <summary>
    /// xUnit calls Dispose after each test, so every object spawned through Spawn is removed and
    /// the crafting window and station are cleared.
    /// </summary>
    public void Dispose()
    {
        foreach (GameObject go in spawned) if (go) Object.DestroyImmediate(go);
        InventoryGui.instance.Hide();
        Play.Me.SetCraftingStation(null);
        Play.Step();
    }

    /// <summary>
    /// Starts each test from a reset player holding one fang of the given quality. The extra step
    /// lets the equip take effect.
    /// </summary>
    private static ItemDrop.ItemData Equip(int quality = 1)
    {
        Play.Reset();
        ItemDrop.ItemData fang = Play.Give(Fang, 1, quality);
        Play.Me.EquipItem(fang);
        Play.Step();
        return fang;
    }

    // Presses Y (with any keys held beside it) for one frame, as the player taps it.
    private static void PressY(params KeyCode[] held)
    {
        // The held keys and Y go down together for one frame and come up together, and the last
        // step lets the release be seen.
        foreach (KeyCode key in held.Append(KeyCode.Y)) Input.Press(key);
        Play.Step();
        foreach (KeyCode key in held.Append(KeyCode.Y)) Input.Release(key);
        Play.Step();
    }

    private static bool IsPick(ItemDrop.ItemData item) =>
        item.m_customData.TryGetValue("EldeBex.ArmourFang.Pick.v1", out string value) && value == "1";

    private static bool Published(Character who, string slot) =>
        who.GetComponent<ZNetView>().GetZDO().GetBool("EldeBex.Fang." + slot + "Pick.v1");

    private static List<string> Messages() => MessageHud.instance.m_messages.Select(m => m.Value).ToList();

    // Degrees the model under this copy is turned from its fitted pose, once its 0.1 s check has run.
    private static float Turn(GameObject copy)
    {
        // Six frames are stepped before reading, so the check has run before the angle is
        // measured.
        Play.Step(6);
        Transform pivot = copy.GetComponentsInChildren<Transform>(true).Single(t => t.name == "EldeBex_FangModePivot");
        // The angle is measured against identity, so 0 means the fitted pose and 180 means the
        // model has been flipped.
        return Quaternion.Angle(pivot.localRotation, Quaternion.identity);
    }

    private GameObject Spawn(string prefab, Vector3 position)
    {
        GameObject go = StandInWorld.Spawn(prefab, position);
        spawned.Add(go);
        return go;
    }

    // Waits until the player has breath for a blow (other tests may have spent it), then starts it.
    private static void Attack()
    {
        // Waits up to 1000 frames for 30 stamina, then asserts that the attack starts.
        for (int i = 0; i < 1000 && !Play.Me.HaveStamina(30f); i++) Play.Step();
        Assert.True(Play.Me.StartAttack(null, false));
    }

    private static void Swing()
    {
        Attack();
        Play.Step(3);
    }

    [Fact]
    public void YFlipsTheEquippedFangBetweenHammerAndPick()
    {
        ItemDrop.ItemData fang = Equip();
        VisEquipment vis = Play.Me.GetComponent<VisEquipment>();
        // The hammer face starts with the model unturned.
        Assert.Equal(0f, Turn(vis.GetRightItemInstance()));
        PressY();
        Assert.True(IsPick(fang));
        Assert.Equal("Armour Fang (Pick)", fang.m_shared.m_name);
        // The pick face deals 85 pierce and no blunt, with tool tier 2, force 20 and an attack
        // stamina of 18.
        Assert.Equal((0f, 85f), (fang.GetDamage().m_blunt, fang.GetDamage().m_pierce));
        Assert.Equal((2, 20f, 18f), (fang.m_shared.m_toolTier, fang.m_shared.m_attackForce, fang.m_shared.m_attack.m_attackStamina));
        Assert.Contains("Armour Fang: pick mode", Messages());
        Assert.True(Published(Play.Me, "Right"));
        // The flag is published for the right hand, and the held model turns by 180°.
        Assert.Equal(180f, Turn(vis.GetRightItemInstance()), 1);
        // Sheathed, the flag moves to the back slot and the model on the back is turned too.
        Play.Me.HideHandItems();
        Assert.Equal((false, true), (Published(Play.Me, "Right"), Published(Play.Me, "RightBack")));
        Assert.Equal(180f, Turn(vis.GetRightBackItemInstance()), 1);
        Play.Me.ShowHandItems();
        PressY();
        Assert.False(IsPick(fang));
        Assert.Equal("Armour Fang", fang.m_shared.m_name);
        // Switching back restores 95 blunt, tier 0, force 75 and an attack stamina of 16.
        Assert.Equal((95f, 0f), (fang.GetDamage().m_blunt, fang.GetDamage().m_pierce));
        Assert.Equal((0, 75f, 16f), (fang.m_shared.m_toolTier, fang.m_shared.m_attackForce, fang.m_shared.m_attack.m_attackStamina));
        Assert.Contains("Armour Fang: hammer mode", Messages());
        Assert.False(Published(Play.Me, "Right"));
        Assert.Equal(0f, Turn(vis.GetRightItemInstance()));
    }

    [Fact]
    public void InPickModeItsBlowsOnOreArePickaxeDamageAtItsQualitysTier()
    {
        ItemDrop.ItemData fang = Equip();
        Vector3 ahead = Play.Me.GetLookDir();
        ahead = new Vector3(ahead.x, 0f, ahead.z).normalized;
        // A deposit that only pickaxe damage hurts, needing tier 3.
        Destructible ore = Spawn("RockIron", Play.Me.transform.position + ahead * 1.2f).GetComponent<Destructible>();
        ore.m_health = 1000f;
        ore.m_minToolTier = 3;
        // The hammer swing leaves the ore untouched.
        Swing();
        Assert.Equal(1000f, ore.GetHealth());
        PressY();
        // A pick swing at quality 1 also does no harm, because its tier 2 is below the ore's
        // required tier 3.
        Swing();
        Assert.Equal(1000f, ore.GetHealth());
        fang = Equip(4);
        PressY();
        Swing();
        float blow = fang.GetDamage().m_pierce * fang.m_shared.m_attack.m_damageMultiplier;
        // At quality 4 the pick's pierce is 85 + (235 − 85) / 9 × 3 = 135, and the ore loses
        // exactly that pierce times the attack multiplier.
        Assert.Equal(1000f - blow, ore.GetHealth(), 2);
        Assert.Equal(135f, fang.GetDamage().m_pierce, 2);
    }

    [Fact]
    public void ThePickTurnsTheModelInOthersHandsOnTheGroundAndOnAStand()
    {
        ItemDrop.ItemData fang = Equip();
        Vector3 here = Play.Me.transform.position;
        // Someone else's avatar: its owner publishes the item and the flag in its ZDO.
        Player other = StandInActors.SpawnPlayer(2L, "Other", here + Vector3.right * 6f, false, 2L);
        spawned.Add(other.gameObject);
        ZDO zdo = other.GetComponent<ZNetView>().GetZDO();
        // Writes the fang's hash as the other player's right-hand item, together with the pick
        // flag, as that player's owner would publish them.
        zdo.Set("RightItem", Fang.GetStableHashCode());
        zdo.Set("EldeBex.Fang.RightPick.v1", true);
        Play.Step();
        GameObject held = other.GetComponent<VisEquipment>().GetRightItemInstance();
        Assert.Equal(180f, Turn(held), 1);
        zdo.Set("EldeBex.Fang.RightPick.v1", false);
        // Clearing the flag alone turns the model back to its fitted pose.
        Assert.Equal(0f, Turn(held));
        PressY();
        // The fang is dropped after PressY has switched it to the pick face, so the ground copy
        // must show the turn.
        ItemDrop dropped = ItemDrop.DropItem(fang, 1, here + Vector3.right * -6f, Quaternion.identity);
        spawned.Add(dropped.gameObject);
        Assert.Equal(180f, Turn(dropped.gameObject), 1);
        // On a stand the face is read back from the item the stand saved.
        ItemStand stand = Spawn("itemstand", here + Vector3.forward * 6f).GetComponent<ItemStand>();
        Assert.True(stand.UseItem(Play.Me, fang));
        Assert.Equal(180f, Turn(stand.gameObject), 1);
        ItemStand plain = Spawn("itemstand", here + Vector3.forward * -6f).GetComponent<ItemStand>();
        // A fresh fang on a second stand keeps the hammer face, so the turn on the first stand
        // comes from the saved item and not from the stand.
        Assert.True(plain.UseItem(Play.Me, Play.Give(Fang)));
        Assert.Equal(0f, Turn(plain.gameObject));
    }

    [Fact]
    public void ThePickFaceOutlivesSaveLoadAndAnUpgrade()
    {
        Equip();
        PressY();
        ZPackage save = new ZPackage();
        Play.Me.Save(save);
        Play.Reset();
        // The player is reloaded from the saved bytes after a reset, so the pick face can only
        // come from the saved item data.
        Play.Me.Load(new ZPackage(save.GetArray()));
        ItemDrop.ItemData loaded = Play.Me.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == Fang);
        Assert.True(IsPick(loaded));
        Assert.Equal(("Armour Fang (Pick)", 85f), (loaded.m_shared.m_name, loaded.GetDamage().m_pierce));
        // Quench the first trial, then upgrade at the forge.
        Play.Me.EquipItem(loaded);
        // The devcommands console command toggles, so running it first and last switches the
        // cheats on for the two commands in between and off again.
        foreach (string line in new[] { "devcommands", "octodebug", "oa_quench_complete weapon", "devcommands" })
            global::Console.instance.TryRunCommand(line);
        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item && r.m_item.name == Fang);
        // The materials given are the amounts the recipe requires for quality 2.
        foreach (Piece.Requirement need in recipe.m_resources) Play.Give(need.m_resItem.name, need.GetAmount(2));
        GameObject forge = Spawn(recipe.m_craftingStation.name, Play.Me.transform.position);
        Play.Me.SetCraftingStation(forge.GetComponent<CraftingStation>());
        InventoryGui gui = InventoryGui.instance;
        gui.Show();
        gui.SetRecipe(gui.m_availableRecipes.FindIndex(r => r.Recipe == recipe && r.ItemData == loaded), false);
        gui.OnCraftPressed();
        ItemDrop.ItemData upgraded = Play.Me.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == Fang);
        Assert.Equal(2, upgraded.m_quality);
        Assert.True(IsPick(upgraded));
        // The item reaches quality 2 and keeps its pick face, with pierce 85 + 150 / 9 ≈ 101.67.
        Assert.Equal(("Armour Fang (Pick)", 85f + 150f / 9f), (upgraded.m_shared.m_name, upgraded.GetDamage().m_pierce));
    }

    [Theory]
    [InlineData(8, 6)]
    [InlineData(12, 6)]
    public void EachFaceHasItsOwnStatsAtEveryLevel(int quality, int pickTier)
    {
        ItemDrop.ItemData fang = Equip(quality);
        float At(float first, float tenth) =>
            quality > 10 ? tenth * PotentialRules.StatFactor(quality) : first + (tenth - first) / 9f * (quality - 1);
        // Two full flips per case show that going back and forth does not make the stats drift.
        for (int round = 0; round < 2; round++)
        {
            Assert.Equal((At(95f, 260f), 0f, 0), (fang.GetDamage().m_blunt, fang.GetDamage().m_pierce, fang.m_shared.m_toolTier));
            Assert.DoesNotContain("(Pick)", fang.m_shared.m_name);
            PressY();
            Assert.Equal((0f, At(85f, 235f), pickTier), (fang.GetDamage().m_blunt, fang.GetDamage().m_pierce, fang.m_shared.m_toolTier));
            Assert.EndsWith("Fang (Pick)", fang.m_shared.m_name);
            PressY();
        }
    }

    [Fact]
    public void OnlyTheShortcutsOwnModifiersMayBeHeld()
    {
        ItemDrop.ItemData fang = Equip();
        // With the default Y binding, holding Shift or right Alt with Y must not switch the face.
        PressY(KeyCode.LeftShift);
        PressY(KeyCode.RightAlt);
        Assert.False(IsPick(fang));
        // Reads the plug-in's private config through reflection, and Bind returns the live
        // shortcut entry.
        ConfigFile settings = (ConfigFile)AccessTools.Field(typeof(Plugin), "Settings").GetValue(Chainloader.PluginInfos["Evtemex.EldeBex"].Instance);
        ConfigEntry<KeyboardShortcut> key = settings.Bind("ArmourFang.Controls", "ToggleModeKey", new KeyboardShortcut(KeyCode.Y));
        KeyboardShortcut saved = key.Value;
        try
        {
            key.Value = new KeyboardShortcut(KeyCode.Y, KeyCode.LeftControl);
            // Once the binding is Ctrl+Y, plain Y does nothing and Ctrl+Shift+Y does nothing
            // either, while Ctrl+Y alone switches the face.
            PressY();
            PressY(KeyCode.LeftControl, KeyCode.LeftShift);
            Assert.False(IsPick(fang));
            PressY(KeyCode.LeftControl);
            Assert.True(IsPick(fang));
        }
        finally
        {
            // The shortcut is put back to its saved value, because other tests rely on the default
            // binding.
            key.Value = saved;
        }
    }

    [Fact]
    public void YIsIgnoredWhileBusyInAMenuOrWithTheFangPutAway()
    {
        ItemDrop.ItemData fang = Equip();
        Player me = Play.Me;
        var states = new (string Name, Action<bool> Set)[]
        {
            ("attacking", on => { if (on) Attack(); else Play.Step(3); }),
            ("blocking", on => me.SetBlocking(on)),
            ("dodging", on => me.m_inDodge = on),
            ("staggered", on => { if (on) me.Stagger(Vector3.forward); else Play.Step(55); }),
            ("attached", on => me.m_attached = on),
            ("minor action", on => me.m_minorAction = on),
            ("building", on => me.m_placeMode = on),
            ("in bed", on => me.m_inBed = on),
            ("inventory", on => { if (on) InventoryGui.instance.Show(); else InventoryGui.instance.Hide(); }),
            ("menu", on => Menu.m_open = on),
            ("map", on => Minimap.m_open = on),
            ("text input", on => TextInput.m_open = on),
            ("store", on => StoreGui.m_open = on),
            ("console", on => global::Console.instance.m_open = on),
            ("chat", on => Chat.instance.m_focused = on),
            ("piece selection", on => Hud.instance.m_pieceSelectionVisible = on),
            ("radial", on => Hud.instance.m_radialOpen = on),
            ("unequipped", on => { if (on) me.UnequipItem(fang); else me.EquipItem(fang); }),
        };
        // For each state: enter it, press Y and leave it, and the face must be unchanged. A second
        // press afterwards must then switch it, which shows the key works again.
        foreach ((string name, Action<bool> set) in states)
        {
            bool before = IsPick(fang);
            set(true);
            PressY();
            set(false);
            Assert.True(before == IsPick(fang), name);
            PressY();
            Assert.True(before != IsPick(fang), name + " undone");
        }
    }
}
