// Stand-in for the game's ZLog (assembly_valheim): the game's log, written through Unity's.
using UnityEngine;

public static class ZLog
{
    public static void Log(object o) => Debug.Log(o);
}
