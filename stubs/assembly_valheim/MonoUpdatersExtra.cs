// Stand-in for the game's MonoUpdatersExtra (assembly_valheim): one update pass over a list of
// updaters, run from a copy so an updater may leave the list during the pass.
using System.Collections.Generic;
using UnityEngine;

public static class MonoUpdatersExtra
{
    public static void CustomUpdate(this List<IMonoUpdater> container, List<IMonoUpdater> source, float deltaTime)
    {
        container.Clear();
        container.AddRange(source);
        var time = Time.time;
        foreach (var updater in container)
            updater.CustomUpdate(deltaTime, time);
    }
}
