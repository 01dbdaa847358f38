// Stand-in for the game's Game (assembly_valheim): the running world; PortalPrefabHash lists the
// prefab hashes of portals.
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public List<int> PortalPrefabHash = new List<int>();

    private void Awake()
    {
        instance = this;
    }
}
