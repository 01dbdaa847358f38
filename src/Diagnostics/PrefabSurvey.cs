/*
 * Logs a per-prefab breakdown for the leading entries of a ranked prefab list: component counts
 * across the whole hierarchy, and the meshes and materials of one LOD level. Report prints a
 * column header, then Describe builds one warning line per prefab, using Cheapest to choose which
 * renderers to detail.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace SteadyFrame.Diagnostics;

internal static class PrefabSurvey
{
  /// <summary>
  /// Visits at most depth entries, in list order; a depth of zero or less logs only the header.
  /// </summary>
  public static void Report(List<KeyValuePair<GameObject, int>> ranked, int depth)
  {
    SteadyFramePlugin.Log.LogWarning("[survey] prefab anatomy: name xN piece=? renderers=N lods=N colliders=N scripts=N | cheapest lod: mesh verts submeshes materials instancing");
    for (int i = 0; i < ranked.Count && i < depth; i++)
    {
      Describe(ranked[i].Key, ranked[i].Value);
    }
  }

  private static void Describe(GameObject prefab, int population)
  {
    StringBuilder sb = new StringBuilder("[survey] ");
    sb.Append(prefab.name).Append(" x").Append(population);
    sb.Append(" piece=").Append(prefab.GetComponent<Piece>() != null ? "yes" : "no");
    // includeInactive: true also counts disabled children, so totals cover the prefab's full
    // hierarchy.
    MeshRenderer[] renderers = prefab.GetComponentsInChildren<MeshRenderer>(includeInactive: true);
    LODGroup[] groups = prefab.GetComponentsInChildren<LODGroup>(includeInactive: true);
    Collider[] cols = prefab.GetComponentsInChildren<Collider>(includeInactive: true);
    MonoBehaviour[] behaviours = prefab.GetComponentsInChildren<MonoBehaviour>(includeInactive: true);
    sb.Append(" renderers=").Append(renderers.Length);
    // Only the first LODGroup found is reported; any other groups in the hierarchy are ignored.
    sb.Append(" lods=").Append((groups.Length != 0) ? groups[0].lodCount : 0);
    sb.Append(" colliders=").Append(cols.Length);
    sb.Append(" scripts=").Append(behaviours.Length);
    Renderer[] shown = Cheapest(groups, renderers);
    sb.Append(" | ");
    if (shown == null || shown.Length == 0)
    {
      sb.Append("no renderer");
      SteadyFramePlugin.Log.LogWarning(sb.ToString());
      return;
    }
    sb.Append(shown.Length).Append(" renderer(s):");
    foreach (Renderer r in shown)
    {
      if (!(r == null))
      {
        // Mesh data comes from a MeshFilter on the renderer itself; without one the entry reads
        // none/0v/0sub.
        MeshFilter mf = r.GetComponent<MeshFilter>();
        Mesh mesh = (mf != null) ? mf.sharedMesh : null;
        sb.Append(' ').Append((mesh != null) ? mesh.name : "none");
        sb.Append('/').Append((mesh != null) ? mesh.vertexCount : 0).Append('v');
        sb.Append('/').Append((mesh != null) ? mesh.subMeshCount : 0).Append("sub");
        foreach (Material m in r.sharedMaterials)
        {
          if (!(m == null))
          {
            sb.Append(" [").Append(m.name);
            sb.Append(m.enableInstancing ? " inst" : " NOINST");
            sb.Append(']');
          }
        }
      }
    }
    SteadyFramePlugin.Log.LogWarning(sb.ToString());
  }

  /// <summary>
  /// Walks the first LODGroup's levels from last to first and returns the first level that has
  /// renderers; in Unity the highest index is the lowest-detail level. With three LODs and LOD2
  /// empty, LOD1's renderers are returned. Falls back to all MeshRenderers when there is no group,
  /// no levels, or every level is empty.
  /// </summary>
  private static Renderer[] Cheapest(LODGroup[] groups, MeshRenderer[] fallback)
  {
    if (groups.Length == 0 || groups[0] == null)
    {
      return fallback;
    }
    LOD[] lods = groups[0].GetLODs();
    if (lods == null || lods.Length == 0)
    {
      return fallback;
    }
    for (int i = lods.Length - 1; i >= 0; i--)
    {
      if (lods[i].renderers != null && lods[i].renderers.Length != 0)
      {
        return lods[i].renderers;
      }
    }
    return fallback;
  }
}
