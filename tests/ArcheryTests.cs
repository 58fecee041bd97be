// Archery as a player meets it: shot arrows lying where they landed, the crouched draw and shot, the nocked arrow and
// the flexing bow; and, with Better Archery beside it, the plug-in's own archery standing down and that plug-in's
// inventory hooks letting the quiver and the backpack rows through.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EldeBex;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Quiver = NordeTor.Quiver.Items;

[Collection("Game")]
public sealed class ArcheryTests
{
    /// <summary>
    /// Each property reads the live game object on every access, so after Play.Reset it refers to
    /// the current player and window.
    /// </summary>
    private static Player Me => Play.Me;
    private static InventoryGui Gui => InventoryGui.instance;
    private static Animator Body => Me.GetComponentInChildren<Animator>();
    /// <summary>
    /// Reads the crouch flag from the animation sync component, so it shows what is published for
    /// the avatar rather than only the local input state.
    /// </summary>
    private static bool Crouching => Me.GetZAnim().GetBool("crouching");
    // The player's own controller, under the pose's override when an earlier crouched draw left it bound.
    private static RuntimeAnimatorController Native =>
        Body.runtimeAnimatorController is AnimatorOverrideController bound ? bound.runtimeAnimatorController : Body.runtimeAnimatorController;

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ShotArrowsComeBackWhereTheyLandInTheChosenPickupModeAndKeepItWhenReloaded(bool auto)
    {
        Play.Reset();
        // The pickup mode is a shared setting, so its value is saved here and restored in finally
        // for the tests that follow.
        bool was = ArcheryFeatures.AutoPickup.Value;
        ArcheryFeatures.AutoPickup.Value = auto;
        Vector3 home = Me.transform.position;
        List<ItemDrop> drops = new List<ItemDrop>();
        try
        {
            Me.EquipItem(Play.Give("BowFineWood"));
            // Seeding Unity's random generator makes the recovery rolls for the shots below repeat
            // the same way on every run.
            UnityEngine.Random.InitState(11);
            Play.Give("ArrowFire", 6);
            // The test expects the six fire arrows to leave nothing lying.
            drops.AddRange(Shoot(6));
            Assert.Empty(drops);
            Play.Give("ArrowPoison", 6);
            // The test expects the six poison arrows to leave at least one drop, and every drop to
            // be a single ArrowObsidian.
            drops.AddRange(Shoot(6));
            Assert.NotEmpty(drops);
            Assert.All(drops, d => Assert.Equal(("ArrowObsidian", 1), (d.m_itemData.m_dropPrefab.name, d.m_itemData.m_stack)));
            ItemDrop drop = drops[0];
            // Sets the flag to the wrong value first, so the next assertion can only pass if Load
            // restores the chosen mode from the drop's saved data.
            drop.m_autoPickup = !auto;
            drop.Load();
            Assert.Equal(auto, drop.m_autoPickup);
            Me.transform.position = drop.transform.position;
            Play.Step(20);
            // A destroyed Unity object compares as false. In auto mode, standing on the drop for
            // 20 frames must pick it up and destroy it, and in manual mode it must still lie
            // there.
            Assert.Equal(auto, !drop);
            Assert.Equal(auto, Me.GetInventory().CountItems("ArrowObsidian") > 0);
            // In manual mode the drop is still there, so an explicit pickup has to succeed.
            if (!auto) Assert.True(Me.Pickup(drop.gameObject));
        }
        finally
        {
            ArcheryFeatures.AutoPickup.Value = was;
            Me.transform.position = home;
            // Drops that were already picked up are destroyed and test false, so only the ones
            // still lying are removed.
            foreach (ItemDrop drop in drops) if (drop) Object.Destroy(drop.gameObject);
        }
    }

    [Fact]
    public void OnlyTheLocalPlayersOwnArrowsAreRolledFor()
    {
        Play.Reset();
        // Bind hands back the existing entry if the key is already bound, so the 0 fallback only
        // matters when this entry is first created.
        ConfigEntry<float> chance = Setting("Archery.Recovery.Chances", "ArrowWood", 0f);
        float was = chance.Value;
        // A chance of 1 makes every roll below 1 a recovery under RecoveryDecision, so any missing
        // drop comes from the owner check and not from luck.
        chance.Value = 1f;
        Player other = StandInActors.SpawnPlayer(2L, "Other", Me.transform.position + new Vector3(3f, 0f, 0f), false);
        List<ItemDrop> drops = new List<ItemDrop>();
        try
        {
            // These arrows carry the other player's id and name as crafter, and they are the
            // ammunition that player shoots.
            other.GetInventory().AddItem("ArrowWood", 3, 1, 0, 2L, "Other", new Vector2i(-1, -1), false, false, true);
            other.EquipItem(other.GetInventory().AddItem("BowFineWood", 1, 1, 0, 2L, "Other", new Vector2i(-1, -1), false, false, true));
            drops.AddRange(Shoot(3, other));
            // Even at a sure chance, the other player's three arrows leave nothing behind.
            Assert.Empty(drops);
            Me.EquipItem(Play.Give("BowFineWood"));
            Play.Give("ArrowWood", 2);
            drops.AddRange(Shoot(2));
            // Both of the local player's arrows come back as ArrowWood drops.
            Assert.Equal(2, drops.Count(d => d.m_itemData.m_dropPrefab.name == "ArrowWood"));
        }
        finally
        {
            chance.Value = was;
            Object.Destroy(other.gameObject);
            foreach (ItemDrop drop in drops) if (drop) Object.Destroy(drop.gameObject);
            // Object.Destroy takes effect at the end of the frame, so one step clears the spawned
            // player and the drops before the next test runs.
            Play.Step(1);
        }
    }

    /// <summary>
    /// A roll strictly below the chance wins, so an equal roll fails. A chance of 0 fails even on a
    /// roll of 0, and a NaN chance never wins.
    /// </summary>
    [Theory]
    [InlineData(0.3f, 0.2999f, true)]
    [InlineData(0.3f, 0.3f, false)]
    [InlineData(0f, 0f, false)]
    [InlineData(float.NaN, 0f, false)]
    public void RecoveryWinsOnlyOnARollBelowAPositiveChance(float chance, float roll, bool recovered) =>
        Assert.Equal(recovered, RecoveryDecision.Succeeds(chance, roll));

    [Fact]
    public void CrouchedDrawKeepsTheCrouchAndEachShotPlaysTheRecoilWithOneArrowThenThePoseLeaves()
    {
        Play.Reset();
        ItemDrop.ItemData bow = Play.Give("BowFineWood"), arrows = Play.Give("ArrowWood", 10);
        Me.EquipItem(bow);
        // The controller is captured before any crouched pose binds, so the later assertions can
        // check that the pose wraps this one and then gives it back.
        RuntimeAnimatorController native = Native;
        Me.SetCrouch(true);
        try
        {
            // The check runs twice to show that the pose binds again and recovers on every shot,
            // not only on the first.
            for (int shot = 1; shot <= 2; shot++)
            {
                Assert.True(Me.StartAttack(null, false));
                Play.Step(10);
                // After ten frames of drawing, the controller must be an override whose base is
                // the native one, with the charge slot showing the bow aim clip.
                AnimatorOverrideController pose = Assert.IsType<AnimatorOverrideController>(Body.runtimeAnimatorController);
                Assert.Same(native, pose.runtimeAnimatorController);
                Assert.Equal("Bow Aim Idle 01", pose["Charge Staff Loop"].name);
                // The upper layer must be weighted while the player stays crouched and the draw
                // does not count as an attack, with the base layer still in its crouch state.
                Assert.True(Body.GetLayerWeight(1) > 0f && Crouching && Me.IsCrouching() && !Me.InAttack());
                Assert.True(Body.GetCurrentAnimatorStateInfo(0).IsName("Crouch"));
                Assert.True(Me.ReleaseAttack());
                Play.Step(10);
                Assert.Equal("Bow Aim Recoil", pose["Charge Staff Loop"].name);
                // On shot n the stack of 10 holds 10 − n, so each release spends exactly one
                // arrow. The layer is then at full weight and the crouch is kept.
                Assert.Equal((10 - shot, 1f, true), (arrows.m_stack, Body.GetLayerWeight(1), Crouching));
                Play.Step(50);
                // Fifty frames after the recoil, the slot shows its own clip again and the layer
                // weight is back to 0, so the pose has left.
                Assert.Equal(("Charge Staff Loop", 0f), (pose["Charge Staff Loop"].name, Body.GetLayerWeight(1)));
            }
            Assert.True(Me.StartAttack(null, false));
            Play.Step(10);
            // Holds the override bound by this third draw, so the check after unequipping reads
            // that same object.
            AnimatorOverrideController bound = (AnimatorOverrideController)Body.runtimeAnimatorController;
            Me.UnequipItem(bow);
            // Unequipping in the middle of a draw must clear the slot and the layer weight at
            // once.
            Assert.Equal(("Charge Staff Loop", 0f), (bound["Charge Staff Loop"].name, Body.GetLayerWeight(1)));
            ArcheryFeatures.Crouch.Value = false;
            Play.Step(1);
            // One frame after the crouch feature is switched off, the player's own controller is
            // back in place with no override.
            Assert.Same(native, Body.runtimeAnimatorController);
        }
        finally
        {
            // The crouch feature is switched back on, because the feature is shared state that
            // other tests rely on.
            ArcheryFeatures.Crouch.Value = true;
            Me.SetCrouch(false);
        }
    }

    [Fact]
    public void WithoutOneRecoilAttackEventThePoseKeepsTheNativeAnimationAndWarnsOnce()
    {
        Play.Reset();
        ItemDrop.ItemData arrows = Play.Give("ArrowWood", 5);
        Me.EquipItem(Play.Give("BowFineWood"));
        RuntimeAnimatorController native = Native, twice = StandInActors.PlayerController();
        twice.animationClips.First(c => c.name == "Bow Aim Recoil").AddEvent(new AnimationEvent { functionName = "OnAttackTrigger", time = 0.3f });
        Body.runtimeAnimatorController = twice;
        Me.SetCrouch(true);
        try
        {
            for (int shot = 1; shot <= 2; shot++)
            {
                Assert.True(Me.StartAttack(null, false));
                Play.Step(10);
                // With the second event added, no override is bound, and the draw does not keep
                // the crouch.
                Assert.Same(twice, Body.runtimeAnimatorController);
                Assert.False(Crouching);
                Assert.True(Me.ReleaseAttack());
                Play.Step(10);
                // The shot itself still works: each release spends one of the five arrows.
                Assert.Equal(5 - shot, arrows.m_stack);
            }
            // Two shots are fired, but the warning must be logged only once.
            Assert.Single(BepInEx.Logging.Logger.Lines, l => l.Contains("Crouched bow pose unavailable; native animation retained"));
        }
        finally
        {
            Body.runtimeAnimatorController = native;
            Me.SetCrouch(false);
        }
    }

    [Fact]
    public void AnotherPlayersPoseFollowsThePublishedPhaseAndShotCounter()
    {
        Play.Reset();
        Play.Give("ArrowWood", 5);
        Me.EquipItem(Play.Give("BowFineWood"));
        Me.SetCrouch(true);
        Player other = StandInActors.SpawnPlayer(3L, "Other", Me.transform.position + new Vector3(3f, 0f, 0f), false, 99L);
        Animator theirs = other.GetComponentInChildren<Animator>();
        // The cast throws if the other avatar has no override bound, which makes any missing pose
        // fail the assertion.
        string Slot() => ((AnimatorOverrideController)theirs.runtimeAnimatorController)["Charge Staff Loop"].name;
        try
        {
            Assert.True(Me.StartAttack(null, false));
            Play.Step(10);
            // The owner's published values are copied across first, and the five steps that follow
            // give the other avatar time to apply them.
            Sync(Me, other);
            Play.Step(5);
            Assert.Equal("Bow Aim Idle 01", Slot());
            Assert.True(theirs.GetLayerWeight(1) > 0f);
            Assert.True(Me.ReleaseAttack());
            Play.Step(3);
            Sync(Me, other);
            Play.Step(5);
            // After the release is synced, the other avatar shows the recoil clip at full layer
            // weight.
            Assert.Equal(("Bow Aim Recoil", 1f), (Slot(), theirs.GetLayerWeight(1)));
            Play.Step(60);
            Sync(Me, other);
            Play.Step(40);
            // Once the owner has left the pose and that state is synced, the other avatar's slot
            // and layer weight are back at rest.
            Assert.Equal(("Charge Staff Loop", 0f), (Slot(), theirs.GetLayerWeight(1)));
        }
        finally
        {
            Object.Destroy(other.gameObject);
            Me.SetCrouch(false);
            Play.Step(1);
        }
    }

    [Fact]
    public void CrouchPhasesRunAimRecoilLeavingIdleOnTheirOwnClock()
    {
        CrouchBowSequence s = new CrouchBowSequence();
        // With the second argument false the sequence stays Idle, and it moves to Aim once that
        // argument is true.
        Assert.Equal(CrouchBowSequence.Idle, s.Step(true, false, 0f, false));
        Assert.Equal(CrouchBowSequence.Aim, s.Step(true, true, 0.5f, false));
        s.Fired(1f);
        // After Fired(1), a step at 1.05 with the last argument true reports Recoil.
        Assert.Equal(CrouchBowSequence.Recoil, s.Step(true, true, 1.05f, true));
        Assert.Equal(CrouchBowSequence.Recoil, s.Step(true, true, 1.5f, false));
        // At 1.5 it is still Recoil with the last argument false, but it moves back to Aim when
        // that argument is true.
        Assert.Equal(CrouchBowSequence.Aim, s.Step(true, true, 1.5f, true));
        Assert.Equal(CrouchBowSequence.Leaving, s.Step(true, false, 2f, false));
        Assert.Equal(CrouchBowSequence.Leaving, s.Step(true, false, 2.1f, false));
        // Leaving begins at 2, is still in effect at 2.1, and has become Idle by 2.17, so it ends
        // between 0.1 and 0.17 s after it starts.
        Assert.Equal(CrouchBowSequence.Idle, s.Step(true, false, 2.17f, false));
        Assert.Equal(CrouchBowSequence.Aim, s.Step(true, true, 2.2f, false));
        s.Fired(3f);
        // With the first argument false, the step goes to Leaving even though a shot was just
        // fired.
        Assert.Equal(CrouchBowSequence.Leaving, s.Step(false, true, 3f, true));
        // A NaN time drops the sequence straight to Idle.
        Assert.Equal(CrouchBowSequence.Idle, s.Step(true, true, float.NaN, false));
    }

    [Fact]
    public void WhileDrawingTheSelectedArrowSitsAtTheNockAndTheBowBendsWithTheDraw()
    {
        Play.Reset();
        Play.Give("ArrowWood", 5);
        Me.EquipItem(Play.Give("EldeBex_Bow"));
        Play.Step(1);
        BowVisual bow = Me.GetComponentInChildren<BowVisual>();
        // Records the string's nock point and the first bone at rest, so the draw can be measured
        // against them.
        float restNock = bow.line.GetPosition(1).x, restTip = bow.bones[0].localPosition.x;
        Assert.True(Me.StartAttack(null, false));
        Play.Step(25);
        Transform arrow = Nocked();
        Assert.True(arrow.gameObject.activeInHierarchy);
        Assert.NotEmpty(arrow.GetComponentsInChildren<MeshFilter>());
        Assert.Empty(arrow.GetComponentsInChildren<Projectile>(true));
        // The nocked arrow must sit within 5 cm of the nock and point from the nock toward the bow
        // to within 1°. It carries meshes but no projectile.
        Assert.True(Vector3.Distance(arrow.position, bow.NockWorld) < 0.05f);
        Assert.True(Vector3.Angle(arrow.forward, bow.transform.position - bow.NockWorld) < 1f);
        float halfNock = bow.line.GetPosition(1).x, halfTip = bow.bones[0].localPosition.x;
        Play.Step(50);
        // The nock moves along x from rest to the 25-frame draw and then further by frame 75, and
        // the tip bone does the same, so the bow bends more the longer it is drawn.
        Assert.True(restNock > halfNock && halfNock > bow.line.GetPosition(1).x);
        Assert.True(restTip > halfTip && halfTip > bow.bones[0].localPosition.x);
        Assert.True(Me.ReleaseAttack());
        Play.Step(5);
        Assert.False(arrow.gameObject.activeInHierarchy);
        // Five frames after the release the visual arrow is hidden, and the nock is back at rest
        // to four decimal places.
        Assert.Equal(restNock, bow.line.GetPosition(1).x, 4);
    }

    [Fact]
    public void WithBetterArcheryItsHooksLetTheQuiverAndBackpackRowsThroughAndTheOwnArcheryStandsDown()
    {
        Play.Reset();
        ConfigEntry<float> chance = Setting("Archery.Recovery.Chances", "ArrowWood", 0f);
        float was = chance.Value;
        PluginInfo addOn = Chainloader.Load(typeof(BetterArchery.BetterArchery));
        // A Harmony instance with its own id lets UnpatchSelf in finally remove only the patches
        // this test added.
        Harmony bridge = new Harmony("ArcheryTests.BetterArcheryBridge");
        List<ItemDrop> drops = new List<ItemDrop>();
        try
        {
            // Loaded mid-run, so the bridge the plug-in sets up when it finds Better Archery at start is set up here.
            ArcheryCompatibility.Initialize(bridge);
            // The first backpack row is the add-on's quiver row: the quiver (not ammunition) still goes there.
            int row = NordeTor.BackpackInventory.BaseRows(Me);
            // The test expects the add-on not to report this slot as one of its own quiver slots.
            Assert.False(BetterArchery.BetterArchery.IsQuiverSlot(0, row));
            ItemDrop.ItemData quiver = CraftQuiver();
            // Clicking the quiver and then the target slot moves it into the first backpack row.
            Gui.m_playerGrid.Click(quiver.m_gridPos);
            Gui.m_playerGrid.Click(new Vector2i(0, row));
            Assert.Equal(new Vector2i(0, row), quiver.m_gridPos);
            // Right-clicking the placed quiver makes it the active quiver, whose inventory the
            // grid search below relies on.
            Gui.m_playerGrid.RightClick(quiver.m_gridPos);
            Assert.Same(quiver, Quiver.Active?.Item);
            // Arrows into the quiver; one taken out and released outside the window stays in it.
            ItemDrop.ItemData flint = Play.Give("ArrowFlint", 10), iron = Play.Give("ArrowIron", 10);
            Play.Step(1);
            // Finds the on-screen grid that shows the active quiver's inventory.
            InventoryGrid slots = Object.FindObjectsOfType<InventoryGrid>().First(g => g.GetInventory() == Quiver.Active.Inventory);
            Gui.m_playerGrid.Click(flint.m_gridPos);
            slots.Click(new Vector2i(0, 0));
            Gui.m_playerGrid.Click(iron.m_gridPos);
            slots.Click(new Vector2i(1, 0));
            // The second click on slot 1 picks the iron arrows back up, so the release below is
            // what decides where they end up.
            slots.Click(new Vector2i(1, 0));
            slots.m_onReleased(null, null, new Vector2i(0, 0));
            // Ordered by column, the quiver holds the flint arrows and then the iron ones, and no
            // iron arrows were dropped into the world.
            Assert.Equal(new[] { flint, iron }, Quiver.Active.Inventory.GetAllItems().OrderBy(i => i.m_gridPos.x));
            Assert.DoesNotContain(ItemDrop.s_instances, d => d.m_itemData.m_dropPrefab?.name == "ArrowIron");
            Gui.Hide();

            // The quiver keys, the crouched pose, the nocked arrow and recovery (at a sure chance) stand down.
            ItemDrop.ItemData wood = Play.Give("ArrowWood", 5);
            Me.EquipItem(Play.Give("EldeBex_Bow"));
            // Alt+2 is pressed for one frame and then let go.
            Input.Press(KeyCode.LeftAlt);
            Input.Press(KeyCode.Alpha2);
            Play.Step(1);
            Input.Release(KeyCode.Alpha2);
            Input.Release(KeyCode.LeftAlt);
            // The iron arrows sitting in quiver slot 2 must not become the selected ammunition.
            Assert.NotSame(iron, Me.GetAmmoItem());
            chance.Value = 1f;
            Me.SetCrouch(true);
            Assert.True(Me.StartAttack(null, false));
            Play.Step(20);
            // With Better Archery present, the crouched draw binds no override, and the crouch is
            // not kept.
            Assert.Same(Native, Body.runtimeAnimatorController);
            Assert.False(Crouching);
            // A Transform tests false when it is missing, so this passes when there is no nocked
            // arrow or when it is inactive.
            Assert.False(Nocked() && Nocked().gameObject.activeInHierarchy);
            // Drops are counted before the release, so only the ones this shot creates are
            // collected.
            int before = ItemDrop.s_instances.Count;
            Assert.True(Me.ReleaseAttack());
            Play.Step(80);
            drops.AddRange(ItemDrop.s_instances.Skip(before));
            // Only the plain wood stack lost an arrow, going from 5 to 4. The quiver stacks are
            // untouched, and even at a sure chance nothing was recovered.
            Assert.Equal((4, 10, 10), (wood.m_stack, flint.m_stack, iron.m_stack));
            Assert.Empty(drops);
        }
        finally
        {
            chance.Value = was;
            Me.SetCrouch(false);
            if (InventoryGui.IsVisible()) Gui.Hide();
            foreach (ItemDrop drop in drops) if (drop) Object.Destroy(drop.gameObject);
            bridge.UnpatchSelf();
            // Clears the private static baseRows field on the compatibility class through
            // reflection.
            typeof(ArcheryCompatibility).GetField("baseRows", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Removes the add-on's entry and destroys its instance, then resets the game and steps
            // ten frames before the next test.
            Chainloader.PluginInfos.Remove(addOn.Metadata.GUID);
            Object.DestroyImmediate(addOn.Instance.gameObject);
            Play.Reset();
            Play.Step(10);
        }
    }

    [Fact]
    public void StartedBesideBetterArcheryThePlugInSaysOnceThatItsArcheryStandsDownAndBridgesTheHooks()
    {
        // A fresh directory in the temp folder is used as the config path, so the child process
        // starts from its own settings and the directory is deleted afterwards.
        string config = Path.Combine(Path.GetTempPath(), "EldeBex.Archery." + Guid.NewGuid().ToString("N"));
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(typeof(Host).Assembly.Location);
        start.ArgumentList.Add("--better-archery");
        start.Environment["BEPINEX_CONFIG_PATH"] = config;
        try
        {
            using Process host = Process.Start(start);
            // Standard input is closed straight away, so the host never waits on it.
            host.StandardInput.Close();
            // All output is read before waiting for the process to exit, so a full pipe cannot
            // hold the child up. Exiting within 60 s is then asserted.
            string[] lines = host.StandardOutput.ReadToEnd().Split('\n');
            Assert.True(host.WaitForExit(60000));
            // The stand-down message and the bridge line must each appear exactly once, and no
            // line may begin with an error, warning or exception tag.
            Assert.Single(lines, l => l.Contains("Better Archery detected: EldeBex arrow recovery, crouched bow pose, nocked-arrow visual and quiver ammo controls are inactive."));
            Assert.Single(lines, l => l.Contains("Better Archery bridge:"));
            Assert.Contains(lines, l => l.Contains("EldeBex 0.5.31.0 loaded"));
            Assert.DoesNotContain(lines, l => l.StartsWith("[Error") || l.StartsWith("[Warning") || l.StartsWith("[Exception"));
        }
        finally
        {
            if (Directory.Exists(config)) Directory.Delete(config, true);
        }
    }

    // Draws and releases the bow once per shot, each arrow left to land; returns the items left lying afterwards.
    private static List<ItemDrop> Shoot(int shots, Player archer = null)
    {
        // With no archer given, the local player shoots.
        archer ??= Me;
        int before = ItemDrop.s_instances.Count;
        for (int i = 0; i < shots; i++)
        {
            // For each shot: ten frames of draw, then seventy frames for the arrow to fly and
            // land.
            Assert.True(archer.StartAttack(null, false));
            Play.Step(10);
            Assert.True(archer.ReleaseAttack());
            Play.Step(70);
        }
        // Collects the drops listed after the count taken at the start, which is taken to mean
        // they were spawned by these shots.
        return ItemDrop.s_instances.Skip(before).ToList();
    }

    private static Transform Nocked() =>
        Me.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "EldeBex_NockedArrow_VisualOnly");

    private static ConfigEntry<T> Setting<T>(string section, string key, T fallback) =>
        ArcheryFeatures.Recovery.ConfigFile.Bind(section, key, fallback);

    // What the network does for another client: the values the owner published reach that client's copy of the avatar.
    private static void Sync(Player from, Player to)
    {
        // Copies the owner's private int and float maps into the other avatar's ZDO through
        // reflection. Keys already present are overwritten, other keys are left alone, and no
        // other value types are copied.
        foreach (string map in new[] { "m_ints", "m_floats" })
        {
            FieldInfo field = typeof(ZDO).GetField(map, BindingFlags.NonPublic | BindingFlags.Instance);
            var target = (System.Collections.IDictionary)field.GetValue(to.GetComponent<ZNetView>().GetZDO());
            foreach (System.Collections.DictionaryEntry entry in (System.Collections.IDictionary)field.GetValue(from.GetComponent<ZNetView>().GetZDO()))
                target[entry.Key] = entry.Value;
        }
    }

    // At a workbench with the materials: the quiver recipe picked and the craft button pressed; the window stays open.
    private static ItemDrop.ItemData CraftQuiver()
    {
        // The bench is spawned one unit in front of the player.
        GameObject bench = StandInWorld.Spawn("piece_workbench", Me.transform.position + Vector3.forward);
        string[] materials = { "LeatherScraps", "DeerHide", "FineWood" };
        try
        {
            Me.SetCraftingStation(bench.GetComponent<CraftingStation>());
            // Fifty of each material is given before the crafting window is opened and the quiver
            // recipe is picked by name.
            foreach (string material in materials) Play.Give(material, 50);
            Gui.Show();
            Gui.SetRecipe(Gui.m_availableRecipes.FindIndex(r => r.Recipe && r.Recipe.name == "Recipe_NordeTor_Quiver"), false);
            Gui.OnCraftPressed();
            // Exactly one quiver must be in the inventory after crafting, otherwise Single fails.
            return Assert.Single(Me.GetInventory().GetAllItems(), Quiver.Is);
        }
        finally
        {
            // The station is cleared, the bench destroyed and any leftover materials removed, so
            // only the quiver remains.
            Me.SetCraftingStation(null);
            Object.Destroy(bench);
            foreach (string material in materials) Me.GetInventory().RemoveItem(material, 50);
        }
    }
}
