// Stand-in for the game's NetworkLevelLoader: gameplay stays paused while a level loads, and the
// end of the load waits a fixed delay before it unpauses.

using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public class NetworkLevelLoader : MonoBehaviour
{
    // The game's own delay, in seconds.
    private const float FinishDelay = 1f;

    public bool IsGameplayPaused { get; private set; } = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator FinishLoadLevel()
    {
        yield return new WaitForSeconds(FinishDelay);
        IsGameplayPaused = false;
    }
}
