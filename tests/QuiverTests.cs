// The quiver as a player uses it: worn from a backpack slot, holding arrows only, feeding the bow first, drawn on the
// back with its arrows swaying, kept through a reload, and never worn together with the javelin carrier.
using UnityEngine;
using Xunit;
using Carrier = EldeBex.Carrier.Items;
using Quiver = NordeTor.Quiver.Items;

[Collection("Game")]
public sealed class QuiverTests : System.IDisposable
{
    public void Dispose() => Kit.Clear();

    [Fact]
    public void QuiverFeedsTheBowFirstSwitchesArrowsByKeyAndShowsThemSwayingOnTheBack()
    {
        ItemDrop.ItemData quiver = Kit.Craft("Recipe_NordeTor_Quiver");
        Assert.Equal("Quiver", quiver.m_shared.m_name);
        Kit.Wear(quiver);
        Assert.Same(quiver, Quiver.Active?.Item);
        ItemDrop.ItemData wood = Play.Give("ArrowWood", 10), iron = Play.Give("ArrowIron", 10);
        Kit.Drag(wood, new Vector2i(0, 0));
        GameObject dropped = StandInWorld.Spawn("ArrowFlint", Play.Me.transform.position);
        ItemDrop.ItemData flint = dropped.GetComponent<ItemDrop>().m_itemData;
        flint.m_stack = 5;
        Assert.True(Play.Me.Pickup(dropped));
        Kit.Gui.Hide();
        Assert.Equal(new[] { "ArrowWood", "ArrowFlint", "" }, Kit.Slots(Quiver.Active.Inventory));
        Assert.True(Play.Me.EquipItem(Play.Give("BowFineWood")));
        // With no arrows chosen, the bow takes the quiver's first stack before the arrows in the bag.
        Shoot();
        Assert.Equal(9, wood.m_stack);
        Assert.Equal(10, iron.m_stack);
        Kit.Press(KeyCode.Alpha2);
        Assert.Same(flint, Play.Me.GetAmmoItem());
        Shoot();
        Assert.Equal(4, flint.m_stack);
        Assert.True(Quiver.Active.Inventory.ContainsItem(flint));
        // On the back: up to two arrow tails per slot, swaying when the wearer moves.
        Play.Step(60);
        Transform model = NordeTor.BackpackPlugin.GetPackRoot(Play.Me).Find("BackpackSpring/NordeTor_Quiver");
        Assert.True(model.gameObject.activeInHierarchy);
        Transform arrow = model.Find("QuiverSlot1Arrow1");
        Transform tail = model.Find("QuiverSlot0Arrow1/NativeArrowShaftAndFletching");
        // Each arrow hangs from its tail end: the kept shaft lies below the slot's pivot.
        Vector3 shaft = tail.GetComponentInChildren<MeshFilter>().sharedMesh.bounds.center;
        Assert.True(tail.parent.InverseTransformPoint(tail.TransformPoint(shaft)).y < 0f);
        Quaternion rest = arrow.localRotation;
        Vector3 home = Play.Me.transform.position;
        for (int i = 0; i < 10; i++)
        {
            Play.Me.transform.position += new Vector3(0.01f * i, 0, 0);
            Play.Step(1);
        }
        Play.Me.transform.position = home;
        Assert.True(Quaternion.Angle(rest, arrow.localRotation) > 0.1f);
    }

    [Fact]
    public void OnlyArrowsGoIntoTheQuiverAndTheyStayThroughAReload()
    {
        Kit.Wear(Kit.Craft("Recipe_NordeTor_Quiver"));
        ItemDrop.ItemData spear = Play.Give("SpearWolfFang"), bolts = Play.Give("BoltBone", 10), arrows = Play.Give("ArrowFire", 30);
        Kit.Drag(spear, new Vector2i(0, 0));
        Kit.Drag(bolts, new Vector2i(1, 0));
        Kit.Drag(arrows, new Vector2i(2, 0));
        Assert.False(Quiver.Active.Inventory.AddItem(spear));
        Play.Me.Pickup(StandInWorld.Spawn("BoltIron", Play.Me.transform.position));
        Kit.Gui.Hide();
        Assert.Equal(new[] { "", "", "ArrowFire" }, Kit.Slots(Quiver.Active.Inventory));
        Assert.True(Kit.Bag.ContainsItem(spear) && Kit.Bag.ContainsItem(bolts));
        ZPackage saved = new ZPackage();
        Play.Me.Save(saved);
        Play.Me.Load(new ZPackage(saved.GetArray()));
        Play.Step(10);
        Assert.Equal(new[] { "", "", "ArrowFire" }, Kit.Slots(Quiver.Active.Inventory));
        Assert.Equal(30, Quiver.Active.Inventory.GetItemAt(2, 0).m_stack);
        Assert.Equal(1.5f + 3f, Quiver.Active.Item.GetWeight(), 3);
    }

    [Fact]
    public void QuiverAndCarrierAreNeverWornTogetherAndTheQuiverTakesItsArrowsOffTheBow()
    {
        ItemDrop.ItemData carrier = Kit.Craft("Recipe_EldeBex_JavelinCarrier"), quiver = Kit.Craft("Recipe_NordeTor_Quiver", false);
        Kit.Wear(carrier);
        Kit.Wear(quiver, 6);
        Assert.Same(quiver, Quiver.Active?.Item);
        Assert.Null(Carrier.Active);
        Assert.False(carrier.m_equipped);
        ItemDrop.ItemData arrows = Play.Give("ArrowWood", 10);
        Kit.Drag(arrows, new Vector2i(0, 0));
        Kit.Panel().RightClick(new Vector2i(0, 0));
        Assert.Same(arrows, Play.Me.GetAmmoItem());
        Kit.Gui.m_playerGrid.RightClick(carrier.m_gridPos);
        Kit.Gui.Hide();
        Assert.Same(carrier, Carrier.Active?.Item);
        Assert.Null(Quiver.Active);
        Assert.Null(Play.Me.GetAmmoItem());
        Assert.False(arrows.m_equipped);
        // A lantern arm worn from the backpack turns the carrier off in turn.
        ItemDrop.ItemData arm = Play.Give("Wishbone");
        arm.m_customData["NordeTor.LanternArm.Item.v1"] = "1";
        Kit.Wear(arm, 5);
        Kit.Gui.Hide();
        Play.Step(10);
        Assert.True(arm.m_equipped);
        Assert.Null(Carrier.Active);
    }

    // Draws the equipped bow fully and lets go.
    static void Shoot()
    {
        Assert.True(Play.Me.StartAttack(null, false));
        Play.Step(60);
        Assert.True(Play.Me.ReleaseAttack());
        Play.Step(5);
    }
}
