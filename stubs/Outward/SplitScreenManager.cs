// Stand-in for the game's SplitScreenManager: the local players.

using System.Collections.Generic;
using UnityEngine;

public class SplitScreenManager : MonoBehaviour
{
    public static SplitScreenManager Instance { get; private set; }

    public List<SplitPlayer> LocalPlayers { get; } = new List<SplitPlayer>();

    private void Awake() { Instance = this; }
}
