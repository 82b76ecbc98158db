/*
 * Harmony postfix on ZDOMan.GetPortals that adds portal objects with the listed custom prefab
 * names to the returned map from sector to ZDO list. It first records every UID already in the
 * result. It then collects all ZDOs for each custom prefab, skips those already present, and
 * appends the rest to the bucket for their sector, creating buckets as needed. The dictionary is
 * changed in place, so callers of GetPortals see the extra entries.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace YourModNamespace
{
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.GetPortals))]
    public static class PortalCustomAdd_GetPortals_Postfix
    {
        // Debug toggle
        private const bool EnableDebug = true;

        // Add every portal prefab ID you want included:
        private static readonly string[] CustomPortalNames =
        {
            "PortalFehu_Evtavel",
        };

        private static void Postfix(
            ZDOMan __instance,
            Dictionary<ZoneSystem.SectorIndex, List<ZDO>> __result)
        {
            if (__instance == null || __result == null)
                return;

            // Track UIDs already present to avoid duplicates
            var existing = new HashSet<ZDOID>();
            int before = 0;

            foreach (var list in __result.Values)
            {
                foreach (var z in list)
                {
                    existing.Add(z.m_uid);
                    before++;
                }
            }

            foreach (var prefabName in CustomPortalNames)
            {
                var list = new List<ZDO>();
                int itemIndex = 0;
                // The call returns true once the scan is finished; itemIndex carries the position
                // between calls, and list accumulates the results.
                while (!__instance.GetAllZDOsWithPrefabIterative(prefabName, list, ref itemIndex)) {}

                foreach (var z in list)
                {
                    // HashSet.Add returns false for a UID it has already seen, which also blocks
                    // duplicates across different prefab names.
                    if (!existing.Add(z.m_uid)) continue;
                    var idx = z.GetSectorIndex();
                    if (!__result.TryGetValue(idx, out var bucket))
                    {
                        bucket = new List<ZDO>();
                        __result.Add(idx, bucket);
                    }
                    bucket.Add(z);
                }
            }

            // Example: with 3 distinct UIDs before and 2 custom ZDOs found, one of them already
            // listed, existing ends at 4 and added is 1.
            int added = existing.Count - before;
            if (EnableDebug && added > 0)
            {
                Debug.Log($"[PortalCustomAdd] GetPortals(): added {added} custom portal ZDO(s). " +
                          $"Total now: {existing.Count}");
            }
        }
    }
}
