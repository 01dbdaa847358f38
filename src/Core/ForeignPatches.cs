using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace SteadyFrame.Core
{
    /// <summary>
    /// Whether anything other than this mod has been patched onto the given targets - in any of the four
    /// kinds - looked up no more than once a second. A substitute for a method is only faithful to the
    /// method as this mod knows it, so the checks use this to stand down while another mod patches one.
    /// </summary>
    internal sealed class ForeignPatches
    {
        private readonly MethodBase[] _methods;
        private readonly System.Func<Patch, bool> _ignored;
        private bool _foreign;
        /// <summary>
        /// Negative, so the first read always looks the patches up.
        /// </summary>
        private float _next = -1f;

        internal ForeignPatches(params MethodBase[] methods) : this(null, methods)
        {
        }

        internal ForeignPatches(System.Func<Patch, bool> ignored, params MethodBase[] methods)
        {
            _ignored = ignored;
            _methods = methods;
        }

        /// <summary>
        /// True while some other mod - Harmony's id beginning with anything but this mod's own - is in
        /// any of the targets' Prefix, Postfix, Transpiler or Finalizer lists.
        /// </summary>
        internal bool Present
        {
            get
            {
                var now = UnityEngine.Time.realtimeSinceStartup;
                // Looked up at most once per second of real time, so a patch added in between goes
                // unseen for up to a second.
                if (now >= _next)
                {
                    _next = now + 1f;
                    _foreign = false;
                    foreach (var method in _methods)
                    {
                        // Null when the method has no patches at all.
                        var patches = Harmony.GetPatchInfo(method);
                        if (patches != null)
                        {
                            foreach (var patch in patches.Prefixes.Concat(patches.Postfixes)
                                         .Concat(patches.Transpilers).Concat(patches.Finalizers))
                            {
                                // This mod's own patches, and those the caller chose to ignore, don't count.
                                if (!patch.owner.StartsWith("ru.renvitia.steadyframe", System.StringComparison.Ordinal) &&
                                    _ignored?.Invoke(patch) != true)
                                {
                                    _foreign = true;
                                }
                            }
                        }
                    }
                }

                return _foreign;
            }
        }
    }
}
