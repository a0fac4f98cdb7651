// Stand-in for the game's Character: a body in the scene that the game can teleport.

using UnityEngine;

public class Character : MonoBehaviour
{
    public void Internal_SendTeleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
    }
}
