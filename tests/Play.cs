// What a player's hands do in the tests: clear the slate, take items, let frames pass.
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public static class Play
{
    public static Player Me => Player.m_localPlayer;

    /// <summary>Unequips and empties the local player's inventory, heals them and clears the messages shown.</summary>
    public static void Reset()
    {
        Me.UnequipAllItems();
        foreach (ItemDrop.ItemData item in Me.GetInventory().GetAllItems().ToArray()) Me.GetInventory().RemoveItem(item);
        Me.SetHealth(Me.GetMaxHealth());
        MessageHud.instance.m_messages.Clear();
    }

    /// <summary>A new item from its prefab in the local player's inventory, as the game adds a crafted item.</summary>
    public static ItemDrop.ItemData Give(string prefab, int stack = 1, int quality = 1, int variant = 0) =>
        Me.GetInventory().AddItem(prefab, stack, quality, variant, Me.GetPlayerID(), Me.GetPlayerName(),
            new Vector2i(-1, -1), false, false, true);

    /// <summary>Lets frames pass, and fails the test when anything threw in a frame since the last step.</summary>
    public static void Step(int frames = 1)
    {
        Frames.Step(frames);
        Exception[] thrown = Frames.Errors.ToArray();
        Frames.Errors.Clear();
        Assert.Empty(thrown);
    }
}
