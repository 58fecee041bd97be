// The start: plays the host's part (the stand-in world, the loader, frames and the console) and no more.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Host
{
    /// <summary>
    /// Loads the backpack stand-in (and Better Archery's when asked), then every [BepInPlugin] of the plug-in's
    /// assembly as the loader does, then wakes the stand-in world and runs frames until the settings settle.
    /// </summary>
    public static void Start(string[] args)
    {
        if (args.Contains("-batchmode")) Application.SetBatchMode(true);
        Chainloader.Load(typeof(NordeTor.BackpackPlugin));
        if (args.Contains("--better-archery")) Chainloader.Load(typeof(BetterArchery.BetterArchery));
        foreach (Type type in typeof(EldeBex.Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            Chainloader.Load(type);
        StandInWorld.Create();
        StandInActors.SpawnPlayer(1L, "Player", Vector3.zero);
        Frames.Step(150);
    }

    /// <summary>Each line typed on stdin goes to the game's console; frames run between lines.</summary>
    public static void Main(string[] args)
    {
        Start(args);
        for (string line; (line = System.Console.ReadLine()) != null;)
        {
            global::Console.instance.TryRunCommand(line);
            Frames.Step(25);
        }
    }
}
