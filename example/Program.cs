// The host's part: BepInEx's chain loader, Unity's player loop, SideLoader's start-up and one
// level load of the game.
// Usage: dotnet run --project example -- GAME_FOLDER [--defeat]

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using FastLoad;
using SideLoader;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        Paths.SetBepInExPath(Path.Combine(args[0], "BepInEx"));
        // BepInEx loads every plug-in's assembly before it creates any plug-in.
        Assembly.Load("SideLoader");
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        SL.LoadPacks();
        NetworkLevelLoader loader = LoadLevel(args.Contains("--defeat"));
        // Unity's frames, at about 60 a second, until the level load unpauses gameplay.
        while (loader.IsGameplayPaused)
        {
            MonoBehaviour.RunFrame();
            Thread.Sleep(16);
        }
        Console.WriteLine("Level loaded");
        return 0;
    }

    // A level: a ground box whose top is at y = 0, two local players standing on it, the defeat
    // manager (with the scene chosen by a defeat when asked) and the loader finishing the load.
    public static NetworkLevelLoader LoadLevel(bool defeat)
    {
        GameObject ground = new GameObject("Ground");
        ground.transform.position = new Vector3(0, -0.5f, 0);
        ground.AddComponent<BoxCollider>().size = new Vector3(10, 1, 10);
        SplitScreenManager players = new GameObject("SplitScreenManager").AddComponent<SplitScreenManager>();
        for (int i = 0; i < 2; i++)
        {
            GameObject player = new GameObject("Player " + i);
            player.transform.position = new Vector3(i, 0, 0);
            players.LocalPlayers.Add(new SplitPlayer { AssignedCharacter = player.AddComponent<Character>() });
        }
        DefeatScenariosManager defeats = new GameObject("DefeatScenariosManager").AddComponent<DefeatScenariosManager>();
        // The check runs sooner than the game's own delay.
        if (defeat) defeats.LoadSceneForDefeat(0.3f);
        NetworkLevelLoader loader = new GameObject("NetworkLevelLoader").AddComponent<NetworkLevelLoader>();
        loader.StartCoroutine(loader.FinishLoadLevel());
        return loader;
    }
}
