using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BrateRix.Shared;

/// Every patch of grass the clutter system has is walked again, every frame, even when they are all still
/// standing. This keeps the list, notices what changes, and walks only that.
///
/// It is offered by every version that wants it: one installs once, and the others' settings are asked
/// whether it is wanted.
///
/// And no mod on the ClutterSystem's methods but this and the ones named in Compatible: the tracker answers
/// for the patches the game made, so another mod's patch on those methods changes the count the tracker takes
/// for the truth, and the grass is left to the game then.
///
/// CommunityPatchExtras' prefixes on the three methods that build a grass patch are allowed, and its
/// patches-per-frame setting is applied above its distance.
internal static class GrassPatches
{
  private const int Version = 3;
  private const string Slot = "BrateRix.Shared.GrassPatches";
  private const string HarmonyId = "BrateRix.Shared.GrassPatches";
  private const string CompatiblePrefix = "ru.renvitia.steadyframe";

  private static readonly string[] Compatible = ["BrateRix.Shared.GrassPatches", "MidnightsFX.ValheimCommunityPatch"];
  /// The methods on ClutterSystem whose patches by other mods are checked.
  private static readonly string[] Methods = ["UpdateGrass", "GeneratePatches", "GeneratePatch", "TimeoutPatches"];
  /// The prefixes CommunityPatchExtras lays on the three methods that build a grass patch.
  private static readonly string[] ExtrasPrefixes =
    ["UpdateGrass.UpdateGrassPrefix", "GeneratePatches.GeneratePatchesPrefix", "GeneratePatch.GeneratePatchPrefix"];
  private const string Extras = "MidnightsFX.ValheimCommunityPatchExtras";
  private const string ExtrasClass = "CommunityPatchExtras.Patches.GrassDistancePatch";
  /// The distance above which its patches-per-frame setting applies, read from its _vanillaDistance.
  private static float _extrasAbove = float.PositiveInfinity;
  private static ConfigEntry<int> _extrasPerFrame;
  private static ManualLogSource _log;
  private static Func<bool>[] _wanted;
  private static Tracker _tracker;
  private static bool _ranOriginal;
  private static bool _broken;
  private static bool _rebuildAsked;
  private static ClutterSystem _checked;
  private static bool _foreign;

  /// Setting this returns the grass to the game and leaves it there; it comes back when that is false again.
  internal static bool Paused;

  private const int RunsAt = 4;

  private static List<object[]> Offers => SharedElection.Offers(Slot);

  /// Offer to do the keeping, with the settings that say whether the asking version wants it done (and
  /// whether it runs at all).
  internal static void Offer(string owner, Func<bool> wanted, Func<bool> runs = null) =>
    Offers.Add([Version, owner, (Action)Install, wanted, runs ?? (() => true)]);

  internal static void Elect() => SharedElection.Elect(Slot, RunsAt);

  private static void Install()
  {
    if (SharedElection.HandedOn(Slot, typeof(GrassPatches), RunsAt)) return;

    _log = BepInEx.Logging.Logger.CreateLogSource("Grass patches");
    var offered = Offers;
    _wanted = offered.Select(o => (Func<bool>)o[3]).ToArray();
    var by = string.Join(", ", offered.Select(o => (string)o[1]));

    try
    {
      var dataType = AccessTools.Inner(typeof(ClutterSystem), "PatchData");
      var update = AccessTools.Method(typeof(ClutterSystem), "UpdateGrass",
        [typeof(float), typeof(bool), typeof(Vector3)]);
      if (dataType == null || update == null)
        throw new MissingMemberException("ClutterSystem.PatchData or UpdateGrass");

      _tracker = (Tracker)Activator.CreateInstance(typeof(Tracker<>).MakeGenericType(dataType), true);

      var harmony = new Harmony(HarmonyId);
      harmony.Patch(update,
        new HarmonyMethod(typeof(GrassPatches), nameof(Asked)) { priority = Priority.First });
      // The tracking prefix and postfix run last, so every other mod's prefix has had its say
      // before the original is skipped or run.
      harmony.Patch(update,
        new HarmonyMethod(typeof(GrassPatches), nameof(Prefix)) { priority = Priority.Last },
        new HarmonyMethod(typeof(GrassPatches), nameof(Postfix)) { priority = Priority.Last });

      _log.LogInfo($"The grass follows the edge of its radius instead of walking every patch each frame " +
                   $"(version {Version}, offered by {by}; this copy: {typeof(GrassPatches).Assembly.GetName().Name}).");
    }
    catch (Exception e)
    {
      _tracker = null;
      _log.LogWarning($"The grass is left to the game: {e.Message}");
    }
  }

  private static bool Wanted()
  {
    if (Paused || _broken) return false;
    foreach (var w in _wanted)
      try { if (w()) return true; } catch { }
    return false;
  }

  private static void Asked(bool rebuildAll) => _rebuildAsked = rebuildAll;

  private static bool Prefix(ClutterSystem __instance, float dt, bool rebuildAll, Vector3 center)
  {
    var done = false;
    try
    {
      if (!ReferenceEquals(__instance, _checked)) Check(__instance);
      done = _tracker.Update(__instance, dt, rebuildAll || _rebuildAsked, center, Wanted() && !_foreign, PerFrame(__instance));
    }
    catch (Exception e) { Break(e); }
    // The postfix takes over only after a frame the original ran; a skipped frame has nothing new
    // to learn from.
    _ranOriginal = !done;
    return !done;
  }

  private static void Postfix(ClutterSystem __instance, float dt, Vector3 center)
  {
    if (!_ranOriginal) return;
    _ranOriginal = false;
    try { if (Wanted() && !_foreign) _tracker.Follow(__instance, dt, center); }
    catch (Exception e) { Break(e); }
  }

  /// A failing answer is never repeated; that session's grass is the game's own from here on.
  private static void Break(Exception e)
  {
    _broken = true;
    _tracker.Drop();
    _log.LogError($"The grass is left to the game from now on: {e}");
  }

  /// The same limit CommunityPatchExtras applies above its distance.
  private static int PerFrame(ClutterSystem cs) =>
    _extrasPerFrame is { } lim && cs.m_distance > _extrasAbove ? Math.Max(1, lim.Value) : 1;

  /// Asked whenever the system in effect is not the one looked at last: lists every other mod patching the
  /// system's grass methods, and reads CommunityPatchExtras' settings where only its known prefixes are there.
  private static void Check(ClutterSystem cs)
  {
    _checked = cs;
    _extrasPerFrame = null;
    _extrasAbove = float.PositiveInfinity;
    var foreign = new List<string>();
    Type extras = null;
    var extrasPrefixesSeen = 0;
    var extrasWanted = false;
    foreach (var name in Methods)
    {
      var method = AccessTools.Method(typeof(ClutterSystem), name);
      var info = method != null ? Harmony.GetPatchInfo(method) : null;
      if (info == null) continue;

      foreach (string owner in info.Owners)
        if (owner == Extras) extrasWanted = true;
        else if (Array.IndexOf(Compatible, owner) < 0 && !owner.StartsWith(CompatiblePrefix, StringComparison.Ordinal))
          foreign.Add($"{owner} ({name})");
      foreach (var p in info.Prefixes)
      {
        if (p.owner != Extras) continue;
        if (p.PatchMethod.DeclaringType?.FullName == ExtrasClass && ExtrasPrefixes.Contains($"{name}.{p.PatchMethod.Name}"))
        {
          extras = p.PatchMethod.DeclaringType;
          extrasPrefixesSeen++;
        }
        else foreign.Add($"{Extras} ({name}, {p.PatchMethod.Name})");
      }
      foreach (var p in info.Postfixes.Concat(info.Transpilers).Concat(info.Finalizers).Concat(info.ILManipulators))
        if (p.owner == Extras)
          foreign.Add($"{Extras} ({name}, {p.PatchMethod.Name})");
    }

    if (extrasWanted) ReadExtras(extras, extrasPrefixesSeen, foreign);

    var was = _foreign;
    _foreign = foreign.Count > 0;
    if (_foreign)
      _log.LogWarning($"The grass is left to the game: {string.Join(", ", foreign.Distinct())} also change its update.");
    else if (was) _log.LogInfo("The grass follows the edge of its radius again.");
  }

  /// CommunityPatchExtras' settings are read through field names it keeps, so the reading relies on those names
  /// and types holding, and on the prefixes being the only things on the three methods that are its. Anything
  /// else and they are left to the game, which is what naming them as foreign means.
  private static void ReadExtras(Type extras, int known, List<string> others)
  {
    var perFrame = extras == null ? null : AccessTools.Field(extras, "PatchesPerFrame");
    var above = extras == null ? null : AccessTools.Field(extras, "_vanillaDistance");
    var captured = extras == null ? null : AccessTools.Field(extras, "_vanillaCaptured");
    if (known != ExtrasPrefixes.Length || perFrame?.FieldType != typeof(ConfigEntry<int>) ||
        above?.FieldType != typeof(float) || captured?.FieldType != typeof(bool))
    {
      others.Add($"{Extras} (not as known)");
      return;
    }
    _extrasPerFrame = (ConfigEntry<int>)perFrame.GetValue(null);
    if ((bool)captured.GetValue(null)) _extrasAbove = (float)above.GetValue(null);
    _log.LogInfo($"CommunityPatchExtras' Grass Distance: above {_extrasAbove} m, as many patches a frame as it builds " +
                 $"({_extrasPerFrame?.Value.ToString() ?? "none"}).");
  }

  private abstract class Tracker
  {
    public abstract bool Update(ClutterSystem cs, float dt, bool rebuildAll, Vector3 center, bool wanted, int perFrame);
    public abstract void Follow(ClutterSystem cs, float dt, Vector3 center);
    public abstract void Drop();
  }

  /// Keeps the view across frames rather than taking it again each one. Inside the band around the radius the
  /// membership can change as the player moves, so that band is tested every frame; a move of more than a patch
  /// sorts the whole view again.
  private sealed class Tracker<TPatch> : Tracker where TPatch : class
  {
    private const float Slack = 0.5f;

    private static readonly AccessTools.FieldRef<ClutterSystem, Dictionary<Vector2Int, TPatch>> PatchesOf =
      AccessTools.FieldRefAccess<ClutterSystem, Dictionary<Vector2Int, TPatch>>("m_patches");
    private static readonly AccessTools.FieldRef<ClutterSystem, ClutterSystem.Quality> QualityOf =
      AccessTools.FieldRefAccess<ClutterSystem, ClutterSystem.Quality>("m_quality");
    private static readonly AccessTools.FieldRef<TPatch, float> Timer = AccessTools.FieldRefAccess<TPatch, float>("m_timer");
    private static readonly AccessTools.FieldRef<TPatch, bool> Reset = AccessTools.FieldRefAccess<TPatch, bool>("m_reset");
    private static readonly AccessTools.FieldRef<TPatch, List<GameObject>> Objects =
      AccessTools.FieldRefAccess<TPatch, List<GameObject>>("m_objects");
    private static readonly Func<ClutterSystem, Vector2Int, float, TPatch> Generate =
      AccessTools.MethodDelegate<Func<ClutterSystem, Vector2Int, float, TPatch>>(
        AccessTools.Method(typeof(ClutterSystem), "GenerateVegPatch"));
    private static readonly Action<ClutterSystem, TPatch> Free =
      AccessTools.MethodDelegate<Action<ClutterSystem, TPatch>>(
        AccessTools.Method(typeof(ClutterSystem), "FreePatch"));
    private static readonly Func<ClutterSystem, Vector3, float, Heightmap.Biome> Biomes =
      AccessTools.MethodDelegate<Func<ClutterSystem, Vector3, float, Heightmap.Biome>>(
        AccessTools.Method(typeof(ClutterSystem), "GetPatchBiomes"));

    private static readonly FieldInfo ZonesField = AccessTools.Field(typeof(ZoneSystem), "m_zones");
    private static readonly FieldInfo LoadingField = AccessTools.Field(typeof(ZoneSystem), "m_loadingObjectsInZones");
    private static readonly FieldInfo HeightmapsField = AccessTools.Field(typeof(Heightmap), "s_heightmaps");

    private ClutterSystem _cs;
    private Dictionary<Vector2Int, TPatch> _patches;

    private bool _valid;
    private float _radius;
    private float _size;
    private float _lastDt;
    private int _rings;
    private int _count;

    private Vector3 _sortedAt;
    private Vector2Int _origin;
    private int _half;
    private int _side;
    private bool[] _inside = [];
    private bool[] _spare = [];
    private readonly List<int> _band = [];

    private readonly List<Vector2Int> _missing = [];
    private readonly Dictionary<Vector2Int, TPatch> _running = [];
    private readonly List<Vector2Int> _drop = [];

    // A cell the game found no biome in is skipped until the land around it changes; if the land in use cannot
    // say whether it changed, nothing is remembered.
    private readonly object[] _land = new object[3];
    private readonly AccessTools.FieldRef<object, int>[] _versionOf = new AccessTools.FieldRef<object, int>[3];
    private readonly int[] _version = new int[3];
    private readonly HashSet<Vector2Int> _barren = [];
    private bool _noVersions;

    public override bool Update(ClutterSystem cs, float dt, bool rebuildAll, Vector3 center, bool wanted, int perFrame)
    {
      var patches = PatchesOf(cs);

      // Any change the tracker cannot follow hands the frame back to the game: a changed radius,
      // patch size or system, a count changed by someone else, or a long frame of a second or
      // more.
      if (!wanted || rebuildAll || cs.m_menuHack || QualityOf(cs) == ClutterSystem.Quality.Off || dt >= 1f ||
          !_valid || !ReferenceEquals(cs, _cs) || !ReferenceEquals(patches, _patches) ||
          patches.Count != _count || _radius != cs.m_distance || _size != cs.m_grassPatchSize)
      {
        WriteOut(cs);
        return false;
      }

      var cell = cs.GetVegPatch(center);
      // Walking more than one patch size from the last sort can move cells past the band, so the
      // whole window is sorted again; smaller moves only test the band.
      if (Utils.DistanceXZ(center, _sortedAt) > _size) Sort(center, cell);
      else
        foreach (var i in _band)
        {
          var p = Cell(i);
          var now = Inside(p, cell, center);
          if (now == _inside[i]) continue;
          _inside[i] = now;
          if (now) Enter(p);
          else Leave(p);
        }

      // Barren cells are looked at again once the land changes.
      if (_missing.Count > 0) LandChanged();
      // At least one patch is built a frame; more only when CommunityPatchExtras' limit applies,
      // and the loop stops early once nothing is left to build.
      for (var i = 0; i < perFrame && GenerateOne(cell); i++) { }

      // Patches outside the radius are freed after two seconds.
      TimeOut(dt);

      _lastDt = dt;
      _count = patches.Count;
      return true;
    }

    public override void Follow(ClutterSystem cs, float dt, Vector3 center)
    {
      if (cs.m_menuHack || QualityOf(cs) == ClutterSystem.Quality.Off) return;

      _cs = cs;
      _patches = PatchesOf(cs);
      _radius = cs.m_distance;
      _size = cs.m_grassPatchSize;
      // Rings reach the farthest patch whose centre can be within the radius; with a radius of 40
      // and patches of 10, (40 - 5) / 10 rounds up to 4 rings.
      _rings = Math.Max(0, Mathf.CeilToInt((_radius - _size / 2f) / _size));
      // The window is wider than the rings by a patch plus the slack and two more cells, so a move
      // of up to a patch before the next sort stays within it.
      _half = _rings + Mathf.CeilToInt((_size + Slack) / _size) + 2;
      _side = 2 * _half + 1;
      if (_inside.Length != _side * _side)
      {
        _inside = new bool[_side * _side];
        _spare = new bool[_side * _side];
      }

      _sortedAt = center;
      _origin = cs.GetVegPatch(center);
      _band.Clear();
      _missing.Clear();
      _running.Clear();
      _barren.Clear();

      for (var i = 0; i < _inside.Length; i++)
      {
        var p = Cell(i);
        var inside = _inside[i] = Inside(p, _origin, center);
        if (InBand(p)) _band.Add(i);
        if (!inside) continue;
        // A patch flagged for reset counts as missing, so it is built again rather than kept.
        if (!_patches.TryGetValue(p, out var existing) || Reset(existing)) _missing.Add(p);
      }
      foreach (var kv in _patches)
        if (!IsInside(kv.Key) || Reset(kv.Value)) _running.Add(kv.Key, kv.Value);

      _lastDt = dt;
      _count = _patches.Count;
      _valid = true;
    }

    public override void Drop()
    {
      _valid = false;
      _cs = null;
      _patches = null;
      _running.Clear();
      _missing.Clear();
    }

    /// Hands the patches back to the game: each one this was not timing out gets the last frame's delta as its
    /// timer.
    private void WriteOut(ClutterSystem cs)
    {
      if (_valid && ReferenceEquals(cs, _cs) && _patches != null)
        foreach (var kv in _patches)
          if (!_running.TryGetValue(kv.Key, out var p) || !ReferenceEquals(p, kv.Value))
            Timer(kv.Value) = _lastDt;

      _valid = false;
    }

    /// Sorts the view again around a new cell, entering and leaving every cell whose membership changed.
    private void Sort(Vector3 center, Vector2Int cell)
    {
      var old = _origin;
      // The two arrays swap, so the old membership can be read while the new is written without
      // allocating.
      var inside = _inside;
      _inside = _spare;
      _spare = inside;

      _origin = cell;
      _sortedAt = center;
      _band.Clear();

      for (var i = 0; i < _inside.Length; i++)
      {
        var p = Cell(i);
        var now = _inside[i] = Inside(p, cell, center);
        if (InBand(p)) _band.Add(i);
        var before = Index(p, old);
        var was = before >= 0 && inside[before];
        if (now != was)
        {
          if (now) Enter(p);
          else Leave(p);
        }
      }

      // Cells that were inside but fall outside the new window are never visited by the first
      // loop, so they are left here.
      for (var i = 0; i < inside.Length; i++)
        if (inside[i])
        {
          var p = new Vector2Int(old.x - _half + i % _side, old.y - _half + i / _side);
          if (Index(p, cell) < 0) Leave(p);
        }
    }

    /// Went into the radius: kept if it stands, else waits to be generated.
    private void Enter(Vector2Int p)
    {
      if (_patches.TryGetValue(p, out var existing) && !Reset(existing)) _running.Remove(p);
      else _missing.Add(p);
    }

    /// Left the radius: no longer waited for, and timed out from now.
    private void Leave(Vector2Int p)
    {
      var waiting = _missing.IndexOf(p);
      if (waiting >= 0) RemoveMissing(waiting);
      if (_patches.TryGetValue(p, out var existing) && !_running.ContainsKey(p))
      {
        Timer(existing) = _lastDt;
        _running.Add(p, existing);
      }
    }

    private bool GenerateOne(Vector2Int cell)
    {
      var best = -1;
      var rank = long.MaxValue;
      var distance = _size / 2f;
      for (var i = 0; i < _missing.Count; i++)
      {
        var p = _missing[i];
        var r = Rank(p, cell);
        // Cells ranking no better than the best so far are skipped before the biome lookup, which
        // is the costly test.
        if (r >= rank || _barren.Contains(p)) continue;
        if (Biomes(_cs, _cs.GetVegPatchCenter(p), distance) == Heightmap.Biome.None)
        {
          // With land that keeps no version, a barren cell is never remembered, because its change
          // could not be noticed.
          if (!_noVersions) _barren.Add(p);
          continue;
        }
        best = i;
        rank = r;
      }
      if (best < 0) return false;

      var chosen = _missing[best];
      var made = Generate(_cs, chosen, _size);
      // A failed build leaves the cell missing, to be tried again next frame.
      if (made == null) return false;

      // A reset patch still standing in the cell is destroyed and freed before the new one takes
      // its key.
      if (_patches.TryGetValue(chosen, out var old))
      {
        foreach (var o in Objects(old)) UnityEngine.Object.Destroy(o);
        Free(_cs, old);
        _patches.Remove(chosen);
        _running.Remove(chosen);
      }
      _patches.Add(chosen, made);
      RemoveMissing(best);
      return true;
    }

    /// Forgets the barren cells when the land in use or its version changed, and every time if some land keeps
    /// no version.
    private void LandChanged()
    {
      var zones = ZoneSystem.instance;
      var changed = false;
      for (var i = 0; i < 3; i++)
      {
        object land = i switch { 0 => zones == null ? null : ZonesField?.GetValue(zones),
                                 1 => zones == null ? null : LoadingField?.GetValue(zones),
                                 _ => HeightmapsField?.GetValue(null) };
        if (land != _land[i])
        {
          _land[i] = land;
          _versionOf[i] = land == null ? null : Version(land.GetType());
          if (land != null && _versionOf[i] == null) _noVersions = true;
          changed = true;
        }
        var version = _versionOf[i] != null ? _versionOf[i](land) : 0;
        if (version != _version[i])
        {
          _version[i] = version;
          changed = true;
        }
      }
      // Any land without a version clears the barren cells on every call.
      if (changed || _noVersions) _barren.Clear();
    }

    private static AccessTools.FieldRef<object, int> Version(Type collection)
    {
      foreach (var name in new[] { "version", "_version" })
        if (AccessTools.Field(collection, name)?.FieldType == typeof(int)) return AccessTools.FieldRefAccess<int>(collection, name);
      return null;
    }

    /// Two seconds outside the radius and a patch is freed, its objects destroyed.
    private void TimeOut(float dt)
    {
      _drop.Clear();
      foreach (var kv in _running)
        if ((Timer(kv.Value) += dt) >= 2f) _drop.Add(kv.Key);
      foreach (var p in _drop)
      {
        var old = _running[p];
        _running.Remove(p);
        foreach (var o in Objects(old)) UnityEngine.Object.Destroy(o);
        _patches.Remove(p);
        Free(_cs, old);
      }
    }

    private bool Inside(Vector2Int p, Vector2Int cell, Vector3 center)
    {
      // The square test rejects cells beyond the rings before the distance is measured.
      if (Math.Abs(p.x - cell.x) > _rings || Math.Abs(p.y - cell.y) > _rings) return false;
      return Utils.DistanceXZ(_cs.GetVegPatchCenter(p), center) <= _radius;
    }

    /// Within a patch (and the slack) of the radius, where membership can change without a sort.
    private bool InBand(Vector2Int p) => Math.Abs(Utils.DistanceXZ(_cs.GetVegPatchCenter(p), _sortedAt) - _radius) <=
                                         _size + Slack;

    private bool IsInside(Vector2Int p)
    {
      var i = Index(p, _origin);
      return i >= 0 && _inside[i];
    }

    private Vector2Int Cell(int i) => new(_origin.x - _half + i % _side, _origin.y - _half + i / _side);

    private int Index(Vector2Int p, Vector2Int origin)
    {
      var x = p.x - origin.x + _half;
      var y = p.y - origin.y + _half;
      // Cells outside the window give -1, which every caller reads as outside.
      return x >= 0 && y >= 0 && x < _side && y < _side ? x + y * _side : -1;
    }

    private void RemoveMissing(int i)
    {
      var last = _missing.Count - 1;
      // The last entry fills the hole, so removal is constant time and the order of the missing
      // list is not kept; GenerateOne picks by rank, not position.
      _missing[i] = _missing[last];
      _missing.RemoveAt(last);
    }

    /// Nearer rings first, then a fixed order along the sides of each ring.
    private static long Rank(Vector2Int p, Vector2Int c)
    {
      int dx = p.x - c.x, dy = p.y - c.y;
      var ring = Math.Max(Math.Abs(dx), Math.Abs(dy));
      if (ring == 0) return 0;
      long along;
      // The bottom side takes even slots and the top side odd, then the left and right columns
      // follow after both rows; a ring of 1 gives slots 0 to 5 on the rows and 6 to 7 on the
      // columns.
      if (dy == -ring) along = 2L * (dx + ring);
      else if (dy == ring) along = 2L * (dx + ring) + 1;
      else along = 2L * (2 * ring + 1) + 2L * (dy + ring - 1) + (dx == ring ? 1 : 0);
      // The ring sits in the high 32 bits, so any nearer ring outranks every slot of a farther
      // one.
      return ((long)ring << 32) | along;
    }
  }
}
