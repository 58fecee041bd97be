// Weapon models: the parts of the quality's tier and the style on hands, backs, the ground, in flight and on item
// stands; the approved poses; the Berserker Axes' second axe; the template's lights.
using System.Linq;
using EldeBex;
using UnityEngine;
using Xunit;

[Collection("Game")]
public sealed class ModelTests
{
    private static Player Me => Play.Me;
    private static VisEquipment Vis => Me.GetComponent<VisEquipment>();

    // The material names of the parts drawn under a model.
    private static string[] Shown(GameObject root) => root.GetComponentsInChildren<Renderer>(true)
        .Where(r => r.enabled && r is not LineRenderer && r.sharedMaterial).Select(r => r.sharedMaterial.name).OrderBy(n => n, System.StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Positions match within a thousandth of a unit; the failure message shows both.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, expected + " != " + actual);

    [Fact]
    public void HeldSheathedDroppedAndThrownWeaponsShowTheirTierAndStyle()
    {
        Play.Reset();
        // Right as it is attached, before any frame passes.
        Me.EquipItem(Play.Give("EldeBex_RoundShield", 1, 5, 2));
        // Quality 5, style 2: a Stage5 rim and a Style2 face.
        Assert.Equal(new[] { "Stage5_Style-1_Rim", "Stage5_Style2_Face" }, Shown(Vis.GetLeftItemInstance()));
        Me.EquipItem(Play.Give("EldeBex_DaneAxe", 1, 5));
        // The Dane axe at quality 5 shows its haft and honed edge beside the Tier5 head.
        Assert.Equal(new[] { "EldeBex_Haft", "EldeBex_HonedEdge", "EldeBex_Tier5_Head" }, Shown(Vis.GetRightItemInstance()));

        // Slung on the back: the bow's own back model carries the weapon too.
        Play.Reset();
        Me.EquipItem(Play.Give("EldeBex_Bow", 1, 10));
        // Hiding the hands moves the bow to the back, and it is checked two frames later.
        Me.HideHandItems();
        Play.Step(2);
        GameObject back = Vis.GetLeftBackItemInstance();
        Assert.Equal("attach_back(Clone)", back.name);
        // At quality 10 the back model shows the Stage10 limbs.
        Assert.Equal(new[] { "Stage10_Style-1_Limbs" }, Shown(back));

        // On the ground the parts follow the item's data; in flight, the thrown item's.
        ItemDrop dropped = ItemDrop.DropItem(Play.Give("EldeBex_Sword", 1, 3), 1, Me.transform.position + new Vector3(30f, 0f, 30f), Quaternion.identity);
        Play.Step(12);
        Assert.Equal(new[] { "Stage3_Style-1_Blade" }, Shown(dropped.gameObject));
        // Changing quality on the dropped item's data alone is enough; twelve frames later the
        // blade follows to Stage8.
        dropped.m_itemData.m_quality = 8;
        Play.Step(12);
        Assert.Equal(new[] { "Stage8_Style-1_Blade" }, Shown(dropped.gameObject));
        Object.Destroy(dropped.gameObject);

        Play.Reset();
        Me.EquipItem(Play.Give("EldeBex_Spear", 1, 6));
        // Steps up to 1000 frames until the player has 20 stamina for the throw.
        for (int i = 0; i < 1000 && !Me.HaveStamina(20f); i++) Play.Step();
        Assert.True(Me.StartAttack(null, true));
        Play.Step(2);
        // The flying spear is found by its spawn item's quality of 6, which still draws the Stage5
        // head.
        Projectile thrown = Object.FindObjectsOfType<Projectile>().Single(p => p.GetSpawnItem()?.m_quality == 6);
        Assert.Equal(new[] { "Stage5_Style-1_Head" }, Shown(thrown.transform.Find("attach(Clone)").gameObject));
        Object.Destroy(thrown.gameObject);
        Play.Step();
    }

    [Fact]
    public void ModelsHoldTheirApprovedPoseAndBerserkerAxesFillBothHands()
    {
        Play.Reset();
        Me.EquipItem(Play.Give("EldeBex_RoundShield"));
        Play.Step();
        Transform shield = Vis.GetLeftItemInstance().GetComponentInChildren<ModelPose>().transform;
        // The shield's pose is knocked out of place; one frame later it must be back at the
        // approved fit.
        shield.localPosition = Vector3.one;
        shield.localRotation = Quaternion.identity;
        Play.Step();
        ApprovedFit.Pose fit = ApprovedFit.For("EldeBex_RoundShield");
        Near(fit.Position, shield.localPosition);
        // The expected rotation is 180 about Y, then 90 about Z, then the fit's own rotation; the
        // expected scale is the fit's scale times 1.2.
        Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 180f, 0f) * Quaternion.Euler(0f, 0f, 90f) * Quaternion.Euler(fit.Rotation), shield.localRotation) < 0.1f);
        Near(Vector3.one * fit.Scale * 1.2f, shield.localScale);

        // The second axe sits in the left hand as the first sits in the right.
        Play.Reset();
        Me.EquipItem(Play.Give("EldeBex_BerserkerAxes"));
        Play.Step(2);
        Transform main = Vis.GetRightItemInstance().transform.Find("EldeBex_WeaponModel");
        Transform other = Vis.GetRightItemInstance().transform.Find("EldeBex_OffHand");
        // Each part is compared in its own hand's local space, so the off-hand axe must match the
        // main one's offset and turn.
        Near(Vis.m_rightHand.InverseTransformPoint(main.position), Vis.m_leftHand.InverseTransformPoint(other.position));
        Assert.True(Quaternion.Angle(Quaternion.Inverse(Vis.m_rightHand.rotation) * main.rotation, Quaternion.Inverse(Vis.m_leftHand.rotation) * other.rotation) < 0.1f);

        // Sheathed, it goes back to its stowed pose beside the first.
        Me.HideHandItems();
        Play.Step(2);
        main = Vis.GetRightBackItemInstance().transform.Find("EldeBex_WeaponModel");
        other = Vis.GetRightBackItemInstance().transform.Find("EldeBex_OffHand");
        // Stowed on the back, the second axe sits 0.12 along x and 0.03 along z from the first.
        Near(main.localPosition + new Vector3(0.12f, 0f, 0.03f), other.localPosition);
        Play.Reset();
    }

    [Fact]
    public void TheTemplatesLightsStayOff()
    {
        Play.Reset();
        // The database prefab carries no UpgraderGlow child at all.
        Assert.Null(ObjectDB.instance.GetItemPrefab("EldeBex_Longsword").GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "UpgraderGlow"));
        Me.EquipItem(Play.Give("EldeBex_Longsword"));
        Play.Step();
        Light light = Vis.GetRightItemInstance().GetComponentInChildren<Light>(true);
        Assert.False(light.enabled);
        // The light is switched on by hand and must be off again within 15 frames.
        light.enabled = true;
        Play.Step(15);
        Assert.False(light.enabled);
        Play.Reset();
    }

    [Fact]
    public void ItemStandsShowTierStyleAndTheApprovedFitOfTheirKind()
    {
        Play.Reset();
        GameObject upright = StandInWorld.Spawn("itemstand", new Vector3(3f, 0f, 0f));
        GameObject lying = StandInWorld.Spawn("itemstandh", new Vector3(-3f, 0f, 0f));
        GameObject other = StandInWorld.Spawn("itemstand", new Vector3(0f, 0f, 3f));
        foreach (GameObject stand in new[] { upright, lying })
            Assert.True(stand.GetComponent<ItemStand>().UseItem(Me, Play.Give("EldeBex_KiteShield", 1, 7, 4)));
        Assert.True(other.GetComponent<ItemStand>().UseItem(Me, Play.Give("EldeBex_Longsword")));
        Play.Step(2);
        foreach ((GameObject stand, string kind) in new[] { (upright, "itemstand"), (lying, "itemstandh") })
        {
            Transform model = stand.GetComponent<ItemStand>().m_attach.GetChild(0);
            // Quality 7 draws Stage5 parts.
            Assert.Equal(new[] { "Stage5_Style-1_Rim", "Stage5_Style4_Face" }, Shown(model.gameObject));
            // Fits are looked up by stand prefab and item prefab joined with a dot, e.g.
            // itemstandh.EldeBex_KiteShield.
            StandFitting.Pose fit = ApprovedStandFit.For(kind + ".EldeBex_KiteShield");
            Near(fit.Position, model.localPosition);
            Assert.True(Quaternion.Angle(Quaternion.Euler(fit.Rotation), model.localRotation) < 0.1f);
        }
        // The longsword's model stays at zero offset and identity rotation.
        Transform unfitted = other.GetComponent<ItemStand>().m_attach.GetChild(0);
        Near(Vector3.zero, unfitted.localPosition);
        Assert.True(Quaternion.Angle(Quaternion.identity, unfitted.localRotation) < 0.1f);

        // Another player's change to the stand arrives through its ZDO.
        lying.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_quality, 10);
        lying.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_variant, 1);
        Play.Step(2);
        Assert.Equal(new[] { "Stage10_Style-1_Rim", "Stage10_Style1_Face" }, Shown(lying.GetComponent<ItemStand>().m_attach.GetChild(0).gameObject));
        foreach (GameObject stand in new[] { upright, lying, other }) Object.Destroy(stand);
        Play.Step();
    }

    /// <summary>
    /// Checks QualityVisual.Visible directly: the Stage3 blade shows at quality 4 but not 5, the
    /// Tier5 head still shows at 10 while the Tier10 head is hidden at 9, and the haft is hidden at
    /// 10.
    /// </summary>
    [Theory]
    [InlineData("EldeBex_Sword", "Stage3_Style-1_Blade", 4, 0, true)]
    [InlineData("EldeBex_Sword", "Stage3_Style-1_Blade", 5, 0, false)]
    [InlineData("EldeBex_RoundShield", "Stage10_Style2_Face", 12, 2, true)]
    [InlineData("EldeBex_RoundShield", "Stage5_Style2_Face", 5, 3, false)]
    [InlineData("EldeBex_DaneAxe", "EldeBex_CarvedWood", 4, 0, true)]
    [InlineData("EldeBex_DaneAxe", "EldeBex_CarvedWood", 5, 0, false)]
    [InlineData("EldeBex_DaneAxe", "EldeBex_Tier5_Head", 10, 0, true)]
    [InlineData("EldeBex_DaneAxe", "EldeBex_Tier10_Head", 9, 0, false)]
    [InlineData("EldeBex_DaneAxe", "EldeBex_Haft", 10, 0, false)]
    public void PartsShowByTierAndStyle(string weapon, string part, int quality, int style, bool shown) =>
        Assert.Equal(shown, QualityVisual.Visible(Weapons.Find(weapon), part, quality, style));
}
