using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SteadyFrame.Core
{
    /// <summary>
    /// Calls into the optional Valheim Community Patch (VCP) through its API
    /// receiver, found by reflection; every call tolerates a VCP without it.
    /// </summary>
    internal static class VcpApi
    {
        /// <summary>
        /// The Harmony owner id VCP patches under; Blockers compares owners against it by exact
        /// string match.
        /// </summary>
        internal const string Guid = "MidnightsFX.ValheimCommunityPatch";

        /// <summary>
        /// The state value FixState returns for a fix VCP currently runs.
        /// </summary>
        internal const int StateActive = 1;

        /// <summary>
        /// Set before the lookup, so a failed or missing receiver is never searched for again.
        /// </summary>
        private static bool _resolved;

        private static Func<int> _apiVersion;

        private static Func<string, int> _fixState;

        private static Func<string, bool> _canDisable;

        private static Func<string, string, bool> _disable;

        private static Func<bool> _terrainLoopActive;

        private static Func<System.Collections.Generic.IList<Vector2s>, bool> _setPriority;

        private static Action _clearPriority;

        private static Action<Action<HeightmapBuilder.HMBuildData>> _addBuildFinished;

        private static Func<HeightmapBuilder.HMBuildData, bool> _submitBuild;

        private static Action<bool> _setSkipGhost;

        private static Func<bool> _skipGhostSupported;

        /// <summary>
        /// Only the first failed call is logged, so a broken API cannot flood the log every frame.
        /// </summary>
        private static bool _callFailed;

        /// <summary>
        /// The receiver's version, or 0 when the installed VCP predates it.
        /// </summary>
        internal static int Version
        {
            get
            {
                Resolve();
                return Call(_apiVersion, 0);
            }
        }

        /// <summary>
        /// A VCP without the receiver reports version 0 and counts as unavailable.
        /// </summary>
        internal static bool Available => Version >= 1;

        /// <summary>
        /// The state of a fix as VCP reports it, or 0 when VCP cannot say
        /// (not installed, or the call failed).
        /// </summary>
        internal static int FixState(string fixId)
        {
            Resolve();
            // A null delegate gives 0, the same as a failed call.
            return _fixState == null ? 0 : Call(() => _fixState(fixId), 0);
        }

        /// <summary>
        /// Whether VCP reports the fix as known but not running: neither 0 (cannot say) nor active.
        /// </summary>
        internal static bool KnownIdle(string fixId)
        {
            var state = FixState(fixId);
            return state != 0 && state != StateActive;
        }

        internal static bool KnownIdle(Patch patch) => VcpTakeover.FixOf(patch) is string fix && KnownIdle(fix);

        /// <summary>
        /// Whether VCP will accept a request to disable the fix, given its rules.
        /// </summary>
        internal static bool CanDisable(string fixId)
        {
            Resolve();
            // Both members must exist; otherwise Disable could be offered but not carried out.
            return _canDisable != null && _disable != null && Call(() => _canDisable(fixId), false);
        }

        /// <summary>
        /// Asks VCP to disable a fix; false when it cannot or the call failed.
        /// </summary>
        internal static bool Disable(string fixId, string reason) =>
            CanDisable(fixId) && Call(() => _disable(fixId, reason), false);

        /// <summary>
        /// Whether the terrain build loop is active, tolerating a VCP without
        /// the method.
        /// </summary>
        internal static bool TerrainLoopActive
        {
            get
            {
                Resolve();
                return Call(_terrainLoopActive, false);
            }
        }

        /// <summary>
        /// Sets VCP's scheduling priority zones, so its own loop builds these
        /// zones first. Priority is a request, not a guarantee.
        /// </summary>
        internal static bool SetTerrainPriority(System.Collections.Generic.IList<Vector2s> zones)
        {
            Resolve();
            return _setPriority != null && Call(() => _setPriority(zones), false);
        }

        /// <summary>
        /// Releases the terrain priority zones so a stale request cannot
        /// outlive its claim; a later request is a new request.
        /// </summary>
        internal static void ClearTerrainPriority()
        {
            Resolve();
            if (_clearPriority != null)
            {
                // The void call is wrapped to return a value so Call's failure handling also
                // covers it.
                Call(() => { _clearPriority(); return true; }, false);
            }
        }

        /// <summary>
        /// Watches every terrain build result.
        /// </summary>
        internal static bool OnTerrainBuilt(Action<HeightmapBuilder.HMBuildData> handler)
        {
            Resolve();
            return _addBuildFinished != null && Call(() => { _addBuildFinished(handler); return true; }, false);
        }

        /// <summary>
        /// Hands a finished terrain build back so the loop applies it.
        /// </summary>
        internal static bool SubmitTerrain(HeightmapBuilder.HMBuildData data)
        {
            Resolve();
            return _submitBuild != null && Call(() => _submitBuild(data), false);
        }

        /// <summary>
        /// Whether the installed VCP exposes the skip-ghost toggle.
        /// </summary>
        internal static bool SkipGhostZonesSupported
        {
            get
            {
                Resolve();
                return Call(_skipGhostSupported, false);
            }
        }

        /// <summary>
        /// Switches VCP's ghost-zone skipping on or off; unsupported calls are ignored.
        /// </summary>
        internal static void SetSkipGhostZones(bool skip)
        {
            Resolve();
            if (_setSkipGhost != null)
            {
                Call(() => { _setSkipGhost(skip); return true; }, false);
            }
        }

        /// <summary>
        /// Any exception inside VCP is caught and the fallback returned, so a VCP fault never stops
        /// SteadyFrame's own code.
        /// </summary>
        private static T Call<T>(Func<T> member, T fallback)
        {
            if (member == null) return fallback;
            try { return member(); }
            catch (Exception e)
            {
                if (!_callFailed)
                {
                    _callFailed = true;
                    SteadyFramePlugin.Log.LogWarning($"[vcp] VCP's API failed, SteadyFrame acts as if VCP lacked it: {e.GetBaseException().Message}");
                }
                return fallback;
            }
        }

        private static void Resolve()
        {
            if (_resolved) return;
            _resolved = true;
            Type receiver = null;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The game assembly is "assembly_valheim" and VCP's own one
                // "ValheimCommunityPatch"; the receiver lives in the second.
                if (assembly.GetName().Name != "ValheimCommunityPatch") continue;
                receiver = assembly.GetType("ValheimCommunityPatch.APIReceiver", false);
                if (receiver != null) break;
            }
            // Without the receiver every delegate stays null and each call returns its fallback.
            if (receiver == null) return;
            _apiVersion = Bind<Func<int>>(receiver, "GetApiVersion");
            _fixState = Bind<Func<string, int>>(receiver, "GetFixState");
            _canDisable = Bind<Func<string, bool>>(receiver, "CanDisableFix");
            _disable = Bind<Func<string, string, bool>>(receiver, "DisableFix");
            _terrainLoopActive = Bind<Func<bool>>(receiver, "IsTerrainBuildLoopActive");
            _setPriority = Bind<Func<System.Collections.Generic.IList<Vector2s>, bool>>(receiver, "SetTerrainPriorityZones");
            _clearPriority = Bind<Action>(receiver, "ClearTerrainPriorityZones");
            _addBuildFinished = Bind<Action<Action<HeightmapBuilder.HMBuildData>>>(receiver, "AddTerrainBuildFinished");
            _submitBuild = Bind<Func<HeightmapBuilder.HMBuildData, bool>>(receiver, "SubmitFinishedTerrainBuild");
            // The receiver's method has the same name as this wrapper, which nameof ties it to.
            _setSkipGhost = Bind<Action<bool>>(receiver, nameof(SetSkipGhostZones));
            _skipGhostSupported = Bind<Func<bool>>(receiver, "IsSkipGhostZonesSupported");
        }

        /// <summary>
        /// Binds the receiver's static member with the delegate's own
        /// parameter types (so overloads cannot be confused), or null.
        /// </summary>
        private static T Bind<T>(Type receiver, string name) where T : class
        {
            try
            {
                var invoke = typeof(T).GetMethod("Invoke");
                var parameters = invoke.GetParameters();
                var types = new Type[parameters.Length];
                for (var i = 0; i < parameters.Length; i++) types[i] = parameters[i].ParameterType;
                // Matching exact parameter types picks the one overload the delegate fits; a
                // changed signature makes the binding null.
                var method = receiver.GetMethod(name, BindingFlags.Static | BindingFlags.Public, null, types, null);
                // A different return type would fail CreateDelegate, so it is turned away first.
                if (method == null || method.ReturnType != invoke.ReturnType) return null;
                // The false argument makes CreateDelegate return null on a mismatch instead of
                // throwing.
                return Delegate.CreateDelegate(typeof(T), method, false) as T;
            }
            catch (Exception) { return null; }
        }
    }
}
