// Stand-in for the game's WorldGenerator (assembly_valheim): the forest factor, a smooth noise of the position.
using UnityEngine;

public class WorldGenerator
{
    public static float GetForestFactor(Vector3 pos) => Utils.Fbm(pos * 0.01f, 3, 1.6f, 0.7f) * 2f;
}
