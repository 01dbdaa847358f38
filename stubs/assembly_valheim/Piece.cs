// Stand-in for the game's Piece (assembly_valheim): marks a prefab as a built piece.
using UnityEngine;

public class Piece : MonoBehaviour
{
}
