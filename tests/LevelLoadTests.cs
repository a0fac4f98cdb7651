using System;
using System.IO;
using System.Threading;
using BepInEx;
using FastLoad;
using UnityEngine;
using Xunit;

// The plug-in as BepInEx creates it, in this process, where SideLoader's assembly is not loaded,
// and the game's level load run frame by frame.
public class LevelLoadTests
{
    private static readonly StringWriter s_log = new StringWriter();

    static LevelLoadTests()
    {
        Console.SetOut(s_log);
        Paths.SetBepInExPath(Path.Combine(Path.GetTempPath(), "fastload-" + Guid.NewGuid(), "BepInEx"));
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    [Fact]
    public void ResumesOnGroundOnceTheDefeatIsSetUpAndSendsBackWhoFell()
    {
        NetworkLevelLoader loader = Program.LoadLevel(defeat: true);
        Character fell = SplitScreenManager.Instance.LocalPlayers[0].AssignedCharacter;
        Vector3 spot = fell.transform.position;
        fell.transform.position = new Vector3(50, -20, 0);
        (float seconds, string log) = Run(loader);
        Assert.Contains("SideLoader not found: SideLoader boosts disabled", s_log.ToString());
        Assert.Contains("(ground detected)", log);
        Assert.Equal(spot, fell.transform.position);
        // The example's check runs 0.3 s in, well before the game's own 1 s.
        Assert.False(DefeatScenariosManager.Instance.IsInvoking("CheckForLoadSceneDefeat"));
        Assert.InRange(seconds, 0.25f, 0.8f);
    }

    [Fact]
    public void WaitsTheGameDelayWhenNothingUnderThePlayerIsGround()
    {
        // Far from other tests' ground: a trigger, a box on a layer the player does not collide
        // with, and the player's own collider.
        Physics.IgnoreLayerCollision(0, 9, true);
        Box(new Vector3(1000, -0.5f, 0)).isTrigger = true;
        Box(new Vector3(1000, -1.5f, 0)).gameObject.layer = 9;
        Character player = new GameObject("Player").AddComponent<Character>();
        player.transform.position = new Vector3(1000, 0, 0);
        Box(player.transform.position).transform.parent = player.transform;
        new GameObject("SplitScreenManager").AddComponent<SplitScreenManager>().LocalPlayers.Add(new SplitPlayer { AssignedCharacter = player });
        new GameObject("DefeatScenariosManager").AddComponent<DefeatScenariosManager>();
        NetworkLevelLoader loader = new GameObject("NetworkLevelLoader").AddComponent<NetworkLevelLoader>();
        loader.StartCoroutine(loader.FinishLoadLevel());
        (float seconds, string log) = Run(loader);
        Assert.Contains("(vanilla delay reached)", log);
        Assert.InRange(seconds, 0.9f, 1.5f);
    }

    private static BoxCollider Box(Vector3 position)
    {
        BoxCollider box = new GameObject("Box").AddComponent<BoxCollider>();
        box.transform.position = position;
        return box;
    }

    private static (float, string) Run(NetworkLevelLoader loader)
    {
        int from = s_log.ToString().Length;
        float start = Time.realtimeSinceStartup;
        // Bounded, so a wait that never ends fails the test instead of hanging it.
        while (loader.IsGameplayPaused && Time.realtimeSinceStartup - start < 5)
        {
            MonoBehaviour.RunFrame();
            Thread.Sleep(10);
        }
        return (Time.realtimeSinceStartup - start, s_log.ToString()[from..]);
    }
}
