// Stand-in for the game's Room (assembly_valheim): a dungeon room prefab (its pieces are its children) and its size.
using UnityEngine;

public class Room : MonoBehaviour
{
    public Vector3 m_size = new Vector3(8f, 4f, 8f);
}
