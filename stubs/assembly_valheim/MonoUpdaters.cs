// Stand-in for the game's MonoUpdaters (assembly_valheim): the component whose LateUpdate runs the
// grass renderers' pass (InstanceRenderer.Instances) through MonoUpdatersExtra each frame.
using System.Collections.Generic;
using UnityEngine;

public class MonoUpdaters : MonoBehaviour
{
    private static readonly List<IMonoUpdater> s_updateList = new List<IMonoUpdater>();

    private void LateUpdate()
    {
        s_updateList.CustomUpdate(InstanceRenderer.Instances, Time.deltaTime);
    }
}
