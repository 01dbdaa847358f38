// Stand-in for the game's TerrainComp (assembly_valheim): the component of a zone's saved ground
// edits; here only its presence on a prefab is looked up.
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
}
