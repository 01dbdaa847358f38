using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SteadyFrame.Core;
using UnityEngine;

namespace SteadyFrame.Housekeeping
{
    /// <summary>
    /// Before a world save, the game copies the extra data of every object and every connection hash into its
    /// save dictionaries. This copies only the entries of the objects the save actually writes. When the bytes
    /// check is on, the game's own copy runs instead, and each saved object's bytes are compared with what the
    /// lean copy would make them.
    /// </summary>
    internal static class LeanSaveCopy
    {
        /// <summary>
        /// Resolve fills this in a fixed order, and Postfix keeps the game's dictionaries by that
        /// same index, so index i always pairs with the same field.
        /// </summary>
        private static readonly List<Field> Fields = new List<Field>();
        /// <summary>
        /// Filled together with SavedObjects by CollectSaved, so index i of both lists is the same
        /// object.
        /// </summary>
        private static readonly List<ZDOID> Saved = new List<ZDOID>();
        private static readonly List<ZDO> SavedObjects = new List<ZDO>();
        private static System.Action Regenerate;
        private static AccessTools.FieldRef<ZDOMan, object> SaveData;
        private static AccessTools.FieldRef<Dictionary<ZDOID, ZDOConnectionHashData>> Connections;
        private static AccessTools.FieldRef<Dictionary<ZDOID, ZDOConnectionHashData>> SaveConnections;
        private static Func<object, IList> ObjectsByChunk;
        /// <summary>
        /// Set only when the lean copy throws, and never cleared. After that, every later save uses
        /// the game's full copy.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Taken in the prefix and read in the postfix, so it spans the game's copy and any other
        /// patches that run between them.
        /// </summary>
        private static long _gameStart;

        /// <summary>
        /// One of the extra data's value dictionaries together with the save dictionary it is copied into.
        /// Each object's values are cloned, so the save does not share them with the live data.
        /// </summary>
        private abstract class Field
        {
            internal abstract void Copy(List<ZDOID> ids);
            internal abstract object Take();
            internal abstract void Put(object copy);
        }

        private sealed class Field<T> : Field
        {
            private readonly AccessTools.FieldRef<Dictionary<ZDOID, BinarySearchDictionary<int, T>>> _live;
            private readonly AccessTools.FieldRef<Dictionary<ZDOID, BinarySearchDictionary<int, T>>> _save;
            private readonly string _name;

            internal Field(string live, string save)
            {
                _name = live;
                _live = AccessTools.StaticFieldRefAccess<Dictionary<ZDOID, BinarySearchDictionary<int, T>>>(
                    AccessTools.Field(typeof(ZDOExtraData), live));
                _save = AccessTools.StaticFieldRefAccess<Dictionary<ZDOID, BinarySearchDictionary<int, T>>>(
                    AccessTools.Field(typeof(ZDOExtraData), save));
            }

            internal override void Copy(List<ZDOID> ids)
            {
                // The save dictionary is replaced by a new one, not cleared and refilled.
                _save() = Lean(ids);
            }

            private Dictionary<ZDOID, BinarySearchDictionary<int, T>> Lean(List<ZDOID> ids)
            {
                var all = _live();
                // Sized for whichever side is smaller. For example, 5000 saved objects of which
                // 300 have floats gives a capacity of 300.
                var copy = new Dictionary<ZDOID, BinarySearchDictionary<int, T>>(Math.Min(ids.Count, all.Count));
                foreach (var id in ids)
                {
                    // An id with no values of this kind gets no entry in the copy.
                    if (all.TryGetValue(id, out var values))
                    {
                        copy[id] = (BinarySearchDictionary<int, T>)values.Clone();
                    }
                }

                return copy;
            }

            internal override object Take() => _save();

            internal override void Put(object copy)
            {
                // The cast fails unless this is the dictionary Take returned for this same field.
                _save() = (Dictionary<ZDOID, BinarySearchDictionary<int, T>>)copy;
            }
        }

        /// <summary>
        /// Looks up the game's members this needs; if any is missing the patch is not applied.
        /// </summary>
        private static bool Resolve()
        {
            try
            {
                // If any member is not found, an exception is thrown somewhere in this block, and
                // the catch below turns it into not applying the patch.
                Regenerate = AccessTools.MethodDelegate<System.Action>(
                    AccessTools.Method(typeof(ZDOExtraData), nameof(ZDOExtraData.RegenerateConnectionHashData)));
                SaveData = AccessTools.FieldRefAccess<ZDOMan, object>(
                    AccessTools.Field(typeof(ZDOMan), "m_saveData"));
                // SaveData is an inner class, and AccessTools.Field would only look at the ZDOMan's own fields.
                var objects = AccessTools.Field(AccessTools.Inner(typeof(ZDOMan), "SaveData"), "m_objectsByChunk");
                // ObjectsByChunk casts the value to IList, so any other field type is refused here
                // rather than failing during a save.
                if (objects == null || !typeof(IList).IsAssignableFrom(objects.FieldType))
                {
                    throw new MissingFieldException("ZDOMan.SaveData", "m_objectsByChunk");
                }

                ObjectsByChunk = data => (IList)objects.GetValue(data);
                Connections = AccessTools.StaticFieldRefAccess<Dictionary<ZDOID, ZDOConnectionHashData>>(
                    AccessTools.Field(typeof(ZDOExtraData), "s_connectionsHashData"));
                SaveConnections = AccessTools.StaticFieldRefAccess<Dictionary<ZDOID, ZDOConnectionHashData>>(
                    AccessTools.Field(typeof(ZDOExtraData), "s_saveConnections"));
                // Cleared so that resolving again does not list a field twice, which would copy it
                // twice per save.
                Fields.Clear();
                Fields.Add(new Field<float>("s_floats", "s_saveFloats"));
                Fields.Add(new Field<Vector3>("s_vec3", "s_saveVec3s"));
                Fields.Add(new Field<Quaternion>("s_quats", "s_saveQuats"));
                Fields.Add(new Field<int>("s_ints", "s_saveInts"));
                Fields.Add(new Field<long>("s_longs", "s_saveLongs"));
                Fields.Add(new Field<string>("s_strings", "s_saveStrings"));
                Fields.Add(new Field<byte[]>("s_byteArrays", "s_saveByteArrays"));
                return true;
            }
            catch (Exception e)
            {
                SteadyFramePlugin.Log.LogWarning($"[housekeeping] lean save copy not applied: " +
                                                 e.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Fills Saved and SavedObjects in the game's chunk order and skips null chunks and
        /// objects. Returns false, with both lists empty, when there is no ZDOMan or no save data.
        /// </summary>
        private static bool CollectSaved()
        {
            Saved.Clear();
            SavedObjects.Clear();

            // The objects the game is about to write, chunk by chunk, from its save data.
            var data = ZDOMan.instance != null ? SaveData(ZDOMan.instance) : null;
            var byChunk = data != null ? ObjectsByChunk(data) : null;
            if (byChunk == null)
            {
                return false;
            }

            // Each element is cast to this tuple type, so an element of any other type throws.
            foreach (Tuple<ZoneSystem.ChunkIndex, List<ZDO>> chunk in byChunk)
            {
                if (chunk?.Item2 == null)
                {
                    continue;
                }

                foreach (var zdo in chunk.Item2)
                {
                    if (zdo != null)
                    {
                        Saved.Add(zdo.m_uid);
                        SavedObjects.Add(zdo);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads Connections as it is now, so Regenerate must run before this.
        /// </summary>
        private static Dictionary<ZDOID, ZDOConnectionHashData> LeanConnections()
        {
            var all = Connections();
            var copy = new Dictionary<ZDOID, ZDOConnectionHashData>(Math.Min(Saved.Count, all.Count));
            foreach (var id in Saved)
            {
                if (all.TryGetValue(id, out var hash))
                {
                    copy[id] = hash;
                }
            }

            return copy;
        }

        [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.PrepareSave))]
        private static class Patch_PrepareSave
        {
            private static bool Prepare() => Resolve();

            /// <summary>
            /// Runs after other prefixes. Unless the bytes check is on, it copies only the saved objects' data
            /// and skips the game's copy; if that fails once, the game copies everything from then on.
            /// </summary>
            [HarmonyPriority(-100)]
            private static bool Prefix(bool __runOriginal)
            {
                // An earlier prefix has already skipped the game's copy, so this one does not copy
                // either.
                if (!__runOriginal)
                {
                    return false;
                }

                _gameStart = Stopwatch.GetTimestamp();
                // With the bytes check on, the game's copy must run so that Postfix has something
                // to compare against.
                if (_failed || !SteadyFramePlugin.On || SteadyFramePlugin.Cfg.VerifyLeanSave.On)
                {
                    return true;
                }

                try
                {
                    if (!CollectSaved())
                    {
                        // Without save data there is nothing to narrow, so the game copies
                        // everything.
                        return true;
                    }

                    // Must come before LeanConnections, which copies from the regenerated hashes.
                    Regenerate();
                    foreach (var field in Fields)
                    {
                        field.Copy(Saved);
                    }

                    SaveConnections() = LeanConnections();
                    // Skipping the game's PrepareSave leaves the lean dictionaries as the ones the
                    // save reads.
                    return false;
                }
                catch (Exception e)
                {
                    _failed = true;
                    SteadyFramePlugin.Log.LogError($"[housekeeping] lean save copy failed, the game copies " +
                                                    $"everything from now on: {e.GetBaseException().Message}");
                    return true;
                }
            }

            /// <summary>
            /// With the bytes check on: the game's own copy is what is kept. A lean copy is made in its place for
            /// the moment, every saved object is written from both and compared, and the game's copy is put back.
            /// The connections' hashes are not part of the comparison.
            /// </summary>
            private static void Postfix(bool __runOriginal)
            {
                // If the original was skipped, there is no game copy to compare against.
                if (!__runOriginal || _failed || !SteadyFramePlugin.On || !SteadyFramePlugin.Cfg.VerifyLeanSave.On)
                {
                    return;
                }

                // How long the game's copy took.
                var gameMs = Ms(_gameStart);
                if (!CollectSaved())
                {
                    return;
                }

                // Written before any swap, so these are the bytes the game's copy produces.
                var expected = new List<byte[]>(SavedObjects.Count);
                foreach (var zdo in SavedObjects)
                {
                    expected.Add(Write(zdo));
                }

                // A slot stays null until its field is taken, so the finally block restores only
                // what was actually swapped out.
                var game = new object[Fields.Count];
                var gameConnections = SaveConnections();
                string error = null;
                double leanMs = 0;
                try
                {
                    // And what it costs to copy only the saved objects'.
                    var leanStart = Stopwatch.GetTimestamp();
                    for (var i = 0; i < Fields.Count; i++)
                    {
                        // Take comes before Copy, because Copy replaces the dictionary and the
                        // game's copy would otherwise be lost.
                        game[i] = Fields[i].Take();
                        Fields[i].Copy(Saved);
                    }

                    SaveConnections() = LeanConnections();
                    leanMs = Ms(leanStart);
                    // Stops at the first object that differs, so only one divergence is reported.
                    for (var i = 0; i < SavedObjects.Count && error == null; i++)
                    {
                        var bytes = Write(SavedObjects[i]);
                        if (!bytes.SequenceEqual(expected[i]))
                        {
                            // The lengths can match while the contents differ; the message reports
                            // them all the same.
                            error = $"object {SavedObjects[i].m_uid} writes {bytes.Length} bytes from the " +
                                    $"lean copy, {expected[i].Length} from the game's";
                        }
                    }
                }
                finally
                {
                    // Runs even when the lean copy or a write throws, so the save always goes on
                    // with the game's copy.
                    for (var i = 0; i < Fields.Count; i++)
                    {
                        if (game[i] != null)
                        {
                            Fields[i].Put(game[i]);
                        }
                    }

                    SaveConnections() = gameConnections;
                }

                if (error == null)
                {
                    SteadyFramePlugin.Cfg.VerifyLeanSave.Agreed();
                    SteadyFramePlugin.Log.LogInfo($"[verify] lean save copy: {SavedObjects.Count} saved objects " +
                                                  $"write the same bytes as from the game's copy; " +
                                                  $"the game's copy {gameMs:F1} ms, the lean one {leanMs:F1} ms " +
                                                  $"(without the connections' hashes, made the same way)");
                }
                else
                {
                    SteadyFramePlugin.Cfg.VerifyLeanSave.Diverged(error);
                }
            }

            /// <summary>
            /// Converts timestamp ticks to milliseconds. For example, 250000 ticks at a frequency
            /// of 10000000 is 25 ms.
            /// </summary>
            private static double Ms(long since) => (Stopwatch.GetTimestamp() - since) * 1000.0 /
                                                     Stopwatch.Frequency;

            /// <summary>
            /// The object's bytes as ZDO.Save produces them from whichever save dictionaries are in
            /// place at the time.
            /// </summary>
            private static byte[] Write(ZDO zdo)
            {
                var package = new ZPackage();
                zdo.Save(package);
                return package.GetArray();
            }
        }
    }
}
