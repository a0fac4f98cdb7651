// Stand-in for the game's DefeatScenariosManager: after a defeat the game loads a scene and sets
// the defeat scenario up in a check it invokes a little later.

using UnityEngine;

public class DefeatScenariosManager : MonoBehaviour
{
    // Read by the plug-in through reflection, as the game keeps them private.
    private bool m_loadedSceneForDefeat;
    private string m_activeDefeatScenarioID;

    public static DefeatScenariosManager Instance { get; private set; }

    private void Awake() { Instance = this; }

    // Marks the scene being loaded as the one a defeat chose.
    public void LoadSceneForDefeat(float checkDelay)
    {
        m_loadedSceneForDefeat = true;
        Invoke(nameof(CheckForLoadSceneDefeat), checkDelay);
    }

    // The game places the defeated players and applies the scenario here; then nothing is pending.
    private void CheckForLoadSceneDefeat()
    {
        m_loadedSceneForDefeat = false;
        m_activeDefeatScenarioID = null;
    }
}
