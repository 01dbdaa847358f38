// Stand-in for the game's Piece: marks a prefab as a built piece.
using UnityEngine;

public class Piece : MonoBehaviour
{
}
