using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BrateRix.Shared;

/// What the Seasons mod (Harmony owner "shudnal.Seasons") says about the grass. No grass API of Seasons is bound here,
/// so it answers as with Seasons absent, and a Try call, unable to ask, returns false ("cannot say").
internal static class SeasonsApi
{
  /// Whether Seasons' grass API is there to answer.
  internal static bool Grass => false;

  /// Whether Seasons has taken the grass away.
  internal static bool GrassLost => false;

  /// Whether a Seasons patch on the game's build only does placement that the build here does too.
  internal static bool ReplacesPlacementPatch(MethodInfo patch) => false;

  /// Whether a clutter entry is one of Seasons' shield copies; false when Seasons cannot be asked.
  internal static bool TryShieldedClutter(ClutterSystem.Clutter clutter, out bool shieldCopy)
  {
    shieldCopy = false;
    return false;
  }

  /// The shield spheres around a cell (centre, half size): outer and inner, with w the squared radius; false when
  /// Seasons cannot be asked.
  internal static bool TryGrassProtection(Vector3 center, float half, List<Vector4> outer, List<Vector4> inner, out bool shielded)
  {
    shielded = false;
    return false;
  }
}
