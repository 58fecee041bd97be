// Quenching trials played through blows, blocks and the crafting window; the tracker beside the hotbar; the console
// command; then the rules they rest on (the ledger, tokens, forged packets).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EldeBex;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Each test drives the shared game scene through the local player. Dispose undoes whatever a test
/// may leave behind, so the next test starts from the same view. The Game collection keeps these
/// tests from running in parallel with other tests that touch the scene.
/// </summary>
[Collection("Game")]
public sealed class QuenchingTests : IDisposable
{
    /// <summary>
    /// Every creature or forge a test spawns is listed here so Dispose can destroy it. Some entries
    /// may already be destroyed, such as a foe that was killed.
    /// </summary>
    private readonly List<GameObject> spawned = new List<GameObject>();

    /// <summary>
    /// Runs after every test. It closes the inventory, console and menu, drops the station, stops
    /// blocking, faces forward at the origin and turns cheats off. Leaving cheats on would let the
    /// next test reach the debug command. The final Step runs one frame and fails the test if the
    /// teardown threw.
    /// </summary>
    public void Dispose()
    {
        // A destroyed Unity object compares as false, so creatures killed during the test are
        // skipped here.
        foreach (GameObject go in spawned) if (go) ZNetScene.instance.Destroy(go);
        InventoryGui.instance.Hide();
        global::Console.instance.m_open = false;
        Menu.m_open = false;
        Play.Me.SetCraftingStation(null);
        Play.Me.SetBlocking(false);
        Play.Me.SetLookDir(Vector3.forward);
        Play.Me.transform.position = Vector3.zero;
        // The devcommands command toggles cheats. It is run only when cheats are on, because
        // running it unconditionally would switch them on for the next test.
        if (global::Console.instance.IsCheatsEnabled()) Run("devcommands");
        Play.Step();
    }

    /// <summary>
    /// Spawns a creature the given distance straight ahead of the player, turned 180 degrees to
    /// face them. Its AI is disabled, so it neither moves nor attacks by itself, and the tests
    /// trigger its attacks explicitly.
    /// </summary>
    private Humanoid Foe(string name, float distance, float health)
    {
        Humanoid foe = StandInActors.SpawnCreature(name, Play.Me.transform.position + Vector3.forward * distance, 180f);
        foe.GetComponent<MonsterAI>().enabled = false;
        foe.SetHealth(health);
        spawned.Add(foe.gameObject);
        return foe;
    }

    /// <summary>
    /// Gives a fresh item at the given quality and equips it. The returned ItemData is the object
    /// the tests later read the trial view from.
    /// </summary>
    private static ItemDrop.ItemData Equip(string prefab, int quality = 1)
    {
        ItemDrop.ItemData item = Play.Give(prefab, 1, quality);
        Play.Me.EquipItem(item);
        return item;
    }

    /// <summary>
    /// Stamina is refilled through the private field so the attack cannot be refused for lack of
    /// it. The look direction then tilts down by the given amount: for example, down 0.1 looks
    /// along (0, -0.1, 1), just below level. The assert fails the test if the attack could not
    /// start.
    /// </summary>
    private static void Attack(bool secondary = false, float down = 0f)
    {
        typeof(Player).GetField("m_stamina", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(Play.Me, 100f);
        Play.Me.SetLookDir(new Vector3(0f, -down, 1f));
        Assert.True(Play.Me.StartAttack(null, secondary));
    }

    // An arrow from the foe's chest at the player's.
    private static void Shoot(Character foe)
    {
        // The hit is ranged, deals only pierce damage and names the foe as attacker. The arrow
        // starts 0.6 units from the foe's centre toward the player and flies at 30 units per
        // second along that line.
        Vector3 from = foe.GetCenterPoint(), dir = (Play.Me.GetCenterPoint() - from).normalized;
        HitData hit = new HitData { m_damage = new HitData.DamageTypes { m_pierce = 20f }, m_ranged = true };
        hit.SetAttacker(foe);
        StandInActors.Spawn(StandInActors.ProjectilePrefab("bow_projectile"), from + dir * 0.6f, Quaternion.LookRotation(dir))
            .GetComponent<Projectile>().Setup(foe, dir * 30f, 0f, hit, null, null);
    }

    /// <summary>
    /// Returns only the chat lines that the command added, by skipping the lines the buffer held
    /// beforehand. An unknown command yields the single "Unknown command" line that the tests
    /// compare against.
    /// </summary>
    private static List<string> Run(string line)
    {
        int before = global::Console.instance.m_chatBuffer.Count;
        global::Console.instance.TryRunCommand(line);
        return global::Console.instance.m_chatBuffer.Skip(before).ToList();
    }

    /// <summary>
    /// Builds a ledger value whose counts equal every objective's Required, followed by an empty
    /// death list. For requirements 10 and 2 this gives Signature + "|10,2|", the same value a
    /// finished level-2 sword ledger holds.
    /// </summary>
    private static string Full(QuenchingQuest q) => q.Signature + "|" + string.Join(",", q.Objectives.Select(o => o.Required)) + "|";

    /// <summary>
    /// True while the player's custom data holds any key with the pending prefix, meaning a kill
    /// credit is parked and not yet applied to an item.
    /// </summary>
    private static bool Pending() => Play.Me.m_customData.Keys.Any(k => k.StartsWith("EldeBex.Quenching.Pending.v1.", StringComparison.Ordinal));

    // ---- the jobs ----

    [Fact]
    public void AMeleeKillCountsOnTheWeaponsNextLevelTrial()
    {
        Play.Reset();
        ItemDrop.ItemData sword = Equip("EldeBex_Sword");
        Humanoid wolf = Foe("Wolf", 1.5f, 50f);
        Attack();
        Play.Step(30);
        // Once the wolf is destroyed, the Unity object reads as false, so this checks that the
        // kill happened within the 30 frames.
        Assert.False(wolf);
        // The view counts down what is left. The wolves need 10 at level 2, so one kill shows
        // "Hunt (9)", while the untouched cultists still show their full 2.
        Assert.Contains("Steel Sword -> Level 2\nFangs for the Forge\nHunt (9) Wolves\nCull (2) Cultists", Quenching.View(sword));
    }

    [Theory]
    [InlineData("ArrowFire")]
    [InlineData("ArrowPoison")]
    public void AKillByTheBurnOrPoisonOfAnArrowCountsForTheBow(string arrow)
    {
        Play.Reset();
        ItemDrop.ItemData bow = Equip("EldeBex_Bow");
        Play.Give(arrow, 10);
        Humanoid wolf = Foe("Wolf", 6f, 20f);
        wolf.m_damageModifiers.m_pierce = HitData.DamageModifier.Immune; // only the status ticks hurt it
        Attack(down: 0.1f);
        // The bow is drawn for 60 frames before release. The 400 frames after it give the burn or
        // poison ticks time to finish the 20-health wolf.
        Play.Step(60);
        Assert.True(Play.Me.ReleaseAttack());
        Play.Step(400);
        Assert.False(wolf);
        // The death came from the status effect and not from the arrow's hit, yet it still counts
        // for the bow that fired it.
        Assert.Contains("Hunt (9) Wolves", Quenching.View(bow));
    }

    [Fact]
    public void AKillWhileTheThrownSpearIsAwayIsKeptUntilItIsPickedUp()
    {
        Play.Reset();
        Equip("EldeBex_Spear");
        Humanoid wolf = Foe("Wolf", 5f, 10f);
        // The secondary attack throws the spear, so the inventory is already empty when the wolf
        // dies.
        Attack(secondary: true, down: 0.1f);
        Play.Step(30);
        Assert.False(wolf);
        Assert.Empty(Play.Me.GetInventory().GetAllItems());
        // With the weapon out of the inventory, the credit is parked as pending rather than
        // applied.
        Assert.True(Pending());
        // Single fails the test unless exactly one dropped item in the world is this spear.
        ItemDrop drop = Object.FindObjectsOfType<ItemDrop>().Single(d => d.m_itemData.m_dropPrefab && d.m_itemData.m_dropPrefab.name == "EldeBex_Spear");
        Play.Me.transform.position = drop.transform.position;
        // The 150 frames with the player standing on the drop give the pickup time to happen.
        Play.Step(150);
        ItemDrop.ItemData spear = Play.Me.GetInventory().GetAllItems().Single();
        Assert.Contains("Hunt (9) Wolves", Quenching.View(spear));
        // Taking the spear back applies the parked kill to it and clears the pending entry.
        Assert.False(Pending());
    }

    [Theory]
    [InlineData("EldeBex_RoundShield", 1, "Wolf", "Block (18) Wolf attacks\nParry (4) Wolf attacks")]
    [InlineData("EldeBex_KiteShield", 3, "GoblinArcher", "Block (58) Fuling attacks\nBlock (8) hostile projectiles")]
    [InlineData("EldeBex_KiteShield", 4, "GoblinBrute", "Block (73) Fuling attacks\nWithstand (8) Berserker blows")]
    public void BlocksWithAShieldCountItsDefenceTrial(string prefab, int quality, string creature, string expected)
    {
        Play.Reset();
        ItemDrop.ItemData shield = Equip(prefab, quality);
        Humanoid foe = Foe(creature, 1.5f, 100f);
        Play.Me.SetBlocking(true);
        // Two blows land 20 frames apart, because the step sits in the loop's increment and runs
        // after each blow. The archer's arrow is fired by hand because its AI is off; the other
        // creatures' melee attacks are triggered directly.
        for (int blow = 0; blow < 2; blow++, Play.Step(20)) // the first inside the parry window
            if (creature == "GoblinArcher") Shoot(foe);
            else foe.GetComponent<MonsterAI>().DoAttack(Play.Me);
        // The view shows the trial for the level after the shield's quality, so quality 3 shows
        // level 4. Each row lists the objective lines that two blocks are expected to leave.
        Assert.Contains(expected, Quenching.View(shield));
    }

    [Fact]
    public void TheUpgradeWaitsForTheTrialThenKeepsTheQuenchIdAndLaterProgress()
    {
        Play.Reset();
        ItemDrop.ItemData sword = Equip("EldeBex_Sword");
        Foe("Wolf", 1.5f, 50f);
        Attack();
        Play.Step(30);
        // A forge at the player, set as the current station, makes the sword's upgrade recipe
        // available.
        GameObject forge = StandInWorld.Spawn("forge", Play.Me.transform.position);
        spawned.Add(forge);
        Play.Me.SetCraftingStation(forge.GetComponent<CraftingStation>());
        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item && r.m_item.name == "EldeBex_Sword");
        // GetAmount(2) gives the materials needed for quality 2, so only the unfinished trial can
        // block the upgrade.
        foreach (Piece.Requirement need in recipe.m_resources) Play.Give(need.m_resItem.name, need.GetAmount(2));
        InventoryGui gui = InventoryGui.instance;
        gui.Show();
        // Selects the upgrade entry that belongs to this very sword object.
        gui.SetRecipe(gui.m_availableRecipes.FindIndex(r => r.ItemData == sword), false);
        Assert.Equal("Steel needs Quenching.", gui.m_itemCraftType.text);
        Assert.False(gui.m_craftButton.interactable);
        // Pressing craft anyway must be refused with a message naming what is left, and must keep
        // the original sword object in the inventory.
        gui.OnCraftPressed();
        Assert.StartsWith("Quench the steel before upgrading to level 2.\nHunt (9) Wolves", MessageHud.instance.m_messages.Last().Value);
        Assert.Same(sword, Play.Me.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "EldeBex_Sword"));

        // The order matters. Cheats go on first, octodebug then unlocks the completion command,
        // the command finishes the trial, and the last devcommands turns cheats off again.
        foreach (string line in new[] { "devcommands", "octodebug", "oa_quench_complete", "devcommands" }) Run(line);
        // The panel is rebuilt so the recipe list and the button reflect the finished trial.
        gui.UpdateCraftingPanel();
        gui.SetRecipe(gui.m_availableRecipes.FindIndex(r => r.ItemData == sword), false);
        Assert.True(gui.m_craftButton.interactable);
        gui.OnCraftPressed();
        ItemDrop.ItemData upgraded = Play.Me.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "EldeBex_Sword");
        Assert.Equal(2, upgraded.m_quality);
        // The upgraded item carries over the quench id of the item it replaced.
        Assert.Equal(sword.m_customData["EldeBex.Quenching.Id.v1"], upgraded.m_customData["EldeBex.Quenching.Id.v1"]);
        gui.Hide();
        Play.Me.EquipItem(upgraded);
        Foe("Wolf", 1.5f, 50f);
        Attack();
        Play.Step(30);
        // Level 3 starts its own count. Its 15 wolves minus this one kill leave "Hunt (14)".
        Assert.Contains("Steel Sword -> Level 3\nSilence the Mountain\nHunt (14) Wolves", Quenching.View(upgraded));
    }

    [Fact]
    public void TheTrackerShowsBesideTheHotbarHidesUnderMenusAndNTogglesItWithTheChoiceSaved()
    {
        Play.Reset();
        Equip("EldeBex_Sword");
        Equip("EldeBex_RoundShield");
        Play.Step(15);
        // The text is found by object name among all HUD children, inactive ones included.
        TextMeshProUGUI text = Hud.instance.GetComponentsInChildren<TextMeshProUGUI>(true).Single(t => t.name == "EldeBexQuenchingText");
        RectTransform panel = (RectTransform)text.transform.parent;
        // The last hotbar child other than the tracker panel itself.
        RectTransform last = Hud.instance.GetComponentsInChildren<HotkeyBar>().Single().transform.Cast<RectTransform>().Where(t => t != panel).Last();
        Assert.True(panel.gameObject.activeInHierarchy);
        // The panel's x must lie beyond that element's right edge, which is its centre plus half
        // its width.
        Assert.True(panel.localPosition.x > last.localPosition.x + last.sizeDelta.x * 0.5f);
        Assert.StartsWith("<color=#CBB996><size=85%>Quenching the steel</size></color>\nSteel Sword -> Level 2\n", text.text);
        Assert.Contains("\nViking Round Shield -> Level 2\nStand Against the Fangs\nBlock (20) Wolf attacks", text.text);

        // The inventory, the console and the menu each must hide the tracker within one frame, and
        // the tracker must return within 15 frames after each one closes.
        foreach ((Action open, Action close) in new (Action, Action)[]
        {
            (() => InventoryGui.instance.Show(), () => InventoryGui.instance.Hide()),
            (() => global::Console.instance.m_open = true, () => global::Console.instance.m_open = false),
            (() => Menu.m_open = true, () => Menu.m_open = false)
        })
        {
            open();
            Play.Step();
            Assert.False(panel.gameObject.activeInHierarchy);
            close();
            Play.Step(15);
            Assert.True(panel.gameObject.activeInHierarchy);
        }

        Chat.instance.m_focused = true; // typing N in chat
        UnityEngine.Input.Press(KeyCode.N);
        Play.Step();
        UnityEngine.Input.Release(KeyCode.N);
        Chat.instance.m_focused = false;
        Play.Step();
        // Pressing N while chat has focus is typing, not a toggle, so the tracker is still shown.
        Assert.True(panel.gameObject.activeInHierarchy);
        string file = Path.Combine(GameFixture.ConfigPath, "EldeBex.cfg");
        // The first press hides the tracker and the second shows it again. Each choice is written
        // to the settings file as ShowTracker.
        foreach (bool shown in new[] { false, true })
        {
            UnityEngine.Input.Press(KeyCode.N);
            Play.Step();
            UnityEngine.Input.Release(KeyCode.N);
            Play.Step(15);
            Assert.Equal(shown, panel.gameObject.activeInHierarchy);
            Assert.Contains("ShowTracker = " + (shown ? "true" : "false"), File.ReadAllText(file));
        }
    }

    [Fact]
    public void OctodebugUnlocksQuenchCompleteOnlyWithCheatsOnAndACheatToggleRevokesIt()
    {
        Play.Reset();
        ItemDrop.ItemData sword = Equip("EldeBex_Sword");
        ItemDrop.ItemData shield = Equip("EldeBex_RoundShield");
        // Cheats start off, so octodebug is first tried without them.
        if (global::Console.instance.IsCheatsEnabled()) Run("devcommands");
        Run("octodebug");
        Run("devcommands");
        // Turning cheats on after octodebug ran without them does not unlock the command.
        Assert.Equal(new[] { "Unknown command: oa_quench_complete" }, Run("oa_quench_complete both"));
        Run("octodebug");
        // The argument "both" completes the trials of the sword and the shield, and one line
        // reports each.
        Assert.Equal(new[]
        {
            "Steel Sword (level 1): quenching for level 2 completed. Materials and forge requirements still apply.",
            "Viking Round Shield (level 1): quenching for level 2 completed. Materials and forge requirements still apply."
        }, Run("oa_quench_complete both"));
        Assert.Contains("Steel quenched - Return to the forge.", Quenching.View(sword));
        Assert.Contains("Steel quenched - Return to the forge.", Quenching.View(shield));
        // Completing a trial that is already done reports that fact instead of completing it
        // again.
        Assert.Contains("is already complete", Run("oa_quench_complete shield").Single());
        Run("devcommands");
        Run("devcommands");
        // Switching cheats off and on again revokes the unlock, so the command is unknown even
        // though cheats are back on.
        Assert.Equal(new[] { "Unknown command: oa_quench_complete" }, Run("oa_quench_complete"));
    }

    // ---- the rules ----

    [Fact]
    public void TheLedgerCountsEachDeathOnceStopsAtRequiredAndStartsOverUnderANewSignature()
    {
        // This is the level-2 sword quest: wolves (10 required) come first, then cultists (2), as
        // the finished value below shows.
        QuenchingQuest quest = QuenchingRules.For("Sword", 2);
        Assert.Equal("EldeBex.Quenching.Stage.v1.2", QuenchingLedger.StageKey(2));
        // A null value starts an empty ledger, and the new value comes back through saved. A death
        // id counts once, so crediting it again returns false and leaves the value unchanged.
        Assert.True(QuenchingLedger.Credit(quest, null, "Fenring_Cultist", "7:1:1", out string saved));
        Assert.False(QuenchingLedger.Credit(quest, saved, "Fenring_Cultist", "7:1:1", out string again));
        Assert.Equal(saved, again);
        Assert.True(QuenchingLedger.Credit(quest, saved, "Fenring_Cultist", "7:1:2", out saved));
        // A third cultist is refused because cultists stop at 2. A troll matches no objective, and
        // an id not shaped like the others counts nothing.
        Assert.False(QuenchingLedger.Credit(quest, saved, "Fenring_Cultist", "7:1:3", out _));
        Assert.False(QuenchingLedger.Credit(quest, saved, "Troll", "7:1:4", out _));
        Assert.False(QuenchingLedger.Credit(quest, saved, "Wolf", "not-a-death", out _));
        Assert.Equal(new[] { 0, 2 }, QuenchingLedger.Counts(quest, saved));
        // Ten distinct wolf deaths fill the first objective.
        for (int i = 10; i < 20; i++) Assert.True(QuenchingLedger.Credit(quest, saved, "Wolf", "7:1:" + i, out saved));
        Assert.True(QuenchingLedger.Complete(quest, saved));
        // Once the stage is complete, the value holds only the signature and the counts, and the
        // death list is dropped.
        Assert.Equal(quest.Signature + "|10,2|", saved);
        // Level 3 has a different signature, so the level-2 value reads as zeros and as not
        // complete.
        QuenchingQuest next = QuenchingRules.For("Sword", 3);
        Assert.Equal(new[] { 0, 0 }, QuenchingLedger.Counts(next, saved));
        Assert.False(QuenchingLedger.Complete(next, saved));
        // The counts come from the count field and not from the listed ids, so this value reads as
        // one wolf.
        Assert.Equal(new[] { 1, 0 }, QuenchingLedger.Counts(quest, quest.Signature + "|1,0|7:1:1,7:1:2"));
    }

    /// <summary>
    /// Each of these values reads as no progress: empty, no separators, too few counts for two
    /// objectives, a count that is not a number, or a repeated death id.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("garbage")]
    [InlineData("{0}|1|")]
    [InlineData("{0}|1,x|")]
    [InlineData("{0}|1,0|7:1:1,7:1:1")]
    public void AMalformedValueReadsAsZeros(string value)
    {
        QuenchingQuest quest = QuenchingRules.For("Sword", 2);
        Assert.Equal(new[] { 0, 0 }, QuenchingLedger.Counts(quest, string.Format(value, quest.Signature)));
    }

    /// <summary>
    /// Each row gives the shield, its target level, the blocking creature and the kind of block.
    /// The last two numbers are the counts expected for the trial's first and second objectives
    /// after one event. The special count stays 0 in every row, and only the round shield's Goblin
    /// block counts nothing.
    /// </summary>
    [Theory]
    [InlineData("RoundShield", 2, "Goblin", true, false, false, 0, 0)]
    [InlineData("KiteShield", 4, "GoblinArcher", true, false, true, 1, 0)]
    [InlineData("KiteShield", 5, "GoblinBrute", true, true, false, 1, 0)]
    [InlineData("KiteShield", 5, "Goblin", false, false, true, 1, 0)]
    public void EachDefenceEventCountsOnlyItsOwnBlocks(string kind, int target, string enemy, bool parry, bool projectile, bool heavy, int block, int special)
    {
        QuenchingQuest quest = QuenchingRules.For(kind, target);
        bool counted = QuenchingLedger.CreditDefence(quest, null, enemy, "7:block:1", parry, projectile, heavy, out string saved);
        Assert.Equal(block > 0, counted);
        Assert.Equal(new[] { block, special }, QuenchingLedger.Counts(quest, saved));
        // Sending the same event id again is refused in every row, including the row where the
        // first event counted nothing.
        Assert.False(QuenchingLedger.CreditDefence(quest, saved, enemy, "7:block:1", parry, projectile, heavy, out _));
    }

    [Fact]
    public void ACreditCountsOnlyForTheLevelItsTokenNamed()
    {
        Play.Reset();
        ItemDrop.ItemData sword = Play.Give("EldeBex_Sword");
        // The token is made while the sword is at quality 1, so it names level 2.
        QuenchingToken token = Quenching.Token(sword);
        Assert.Equal(2, token.Target);
        Quenching.Credit(Play.Me, token, "Wolf", "7001:9:1");
        Assert.Contains("Hunt (9) Wolves", Quenching.View(sword));
        // The credit landed under the level-2 stage key. Its value is kept to show that later
        // credits leave it alone.
        string level2 = sword.m_customData[QuenchingLedger.StageKey(2)];
        sword.m_quality = 2;
        // The sword is now at quality 2, and this credit still carries the level-2 token. It is
        // dropped: level 3 shows its full 15 wolves, the level-2 value is unchanged and nothing is
        // parked as pending.
        Quenching.Credit(Play.Me, token, "Wolf", "7001:9:2");
        Assert.Contains("Hunt (15) Wolves", Quenching.View(sword));
        Assert.Equal(level2, sword.m_customData[QuenchingLedger.StageKey(2)]);
        Assert.False(Pending());
        sword.m_customData[QuenchingLedger.StageKey(3)] = Full(QuenchingRules.For("Sword", 3));
        // Once level 3's stage reads as complete, Token returns null for the sword.
        Assert.Null(Quenching.Token(sword));
    }

    // The damage envelope as another peer could send it: the hit lands whatever the metadata says, but only honest
    // metadata enters the creature's contributor ledger, and even then its death credits nothing this player never sent.
    [Theory]
    [InlineData(0, true)]
    [InlineData(1, false)] // another peer claimed
    [InlineData(2, false)] // another player id
    [InlineData(3, false)] // another protocol
    [InlineData(4, false)] // a sword token flagged as a shield
    public void AForgedDamagePacketLosesItsCreditButNotItsDamage(int forgery, bool kept)
    {
        Play.Reset();
        ItemDrop.ItemData sword = Play.Give("EldeBex_Sword");
        QuenchingToken token = Quenching.Token(sword);
        Humanoid wolf = Foe("Wolf", 3f, 30f);
        ZDO zdo = wolf.GetComponent<ZNetView>().GetZDO();
        // Thirty slash damage against a 30-health wolf, so the hit alone kills it.
        HitData hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 30f } };
        hit.SetAttacker(Play.Me);
        ZPackage packet = new ZPackage();
        hit.Serialize(ref packet);
        // Each forgery changes one field. Case 3 writes 1 instead of 2 for the protocol, case 1
        // uses 99 as the session, case 2 uses 5 as the player id, and case 4 sets the shield flag
        // on a sword token.
        packet.Write(forgery == 3 ? 1 : 2);
        packet.Write(Play.Me.GetZDOID());
        packet.Write(forgery == 1 ? 99L : ZDOMan.GetSessionID());
        packet.Write(forgery == 2 ? 5L : Play.Me.GetPlayerID());
        packet.Write(true);
        packet.Write(token.ItemId);
        packet.Write(token.Kind);
        packet.Write(token.Target);
        packet.Write(forgery == 4);
        packet.Write(false);
        wolf.GetComponent<ZNetView>().InvokeRPC("EldeBex.QuenchDamage.v2", packet);
        Play.Step();
        // The wolf dies in every case. Only the honest packet leaves a contributor record on the
        // wolf, and the sword gains no level-2 stage either way.
        Assert.False(wolf);
        Assert.Equal(kept, zdo.GetByteArray("EldeBex.QuenchContributors.v2") != null);
        Assert.False(sword.m_customData.ContainsKey(QuenchingLedger.StageKey(2)));
    }
}
