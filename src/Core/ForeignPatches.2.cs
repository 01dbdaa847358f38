using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SteadyFrame.Core
{
    // Present while anything besides this mod patches one of these methods.
    // Harmony's lookup is read at most once a second.
    internal sealed class ForeignPatches
    {
        readonly MethodBase[] _methods;
        bool _foreign;
        float _next = -1f;

        internal ForeignPatches(params MethodBase[] methods) { _methods = methods; }

        internal bool Present
        {
            get
            {
                float now = Time.realtimeSinceStartup;
                if (now >= _next)
                {
                    // At most one Harmony lookup per second. Between lookups the previous answer
                    // is returned, even if patches have changed.
                    _next = now + 1f;
                    _foreign = false;
                    foreach (var m in _methods)
                    {
                        var p = Harmony.GetPatchInfo(m);
                        if (p == null) continue;
                        // Any owner whose id does not start with this mod's prefix marks the
                        // methods as foreign-patched.
                        foreach (string owner in p.Owners)
                            if (!owner.StartsWith("ru.renvitia.steadyframe", StringComparison.Ordinal))
                                _foreign = true;
                    }
                }
                return _foreign;
            }
        }
    }
}
