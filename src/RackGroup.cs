/*
 * Reorders another mod's suit rack so that this pack's suits sit together, on one page when they
 * fit. Patch finds the pagination type and its members by name through reflection; if any are
 * missing it logs and leaves the type unpatched. Otherwise a Harmony prefix runs before every page
 * display. It sorts the suits by synced ID, takes this pack's suits out, and reinserts them as a
 * block at the allowed position nearest to where the first of them sat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace PritaRio;

internal static class RackGroup
{
    private static HashSet<string> names;
    private static FieldInfo allSuits;
    private static PropertyInfo perPage;

    public static void Patch(IEnumerable<string> suits)
    {
        // Suits are matched by unlockable name against this set.
        names = new HashSet<string>(suits);

        Type pagination = AccessTools.TypeByName("TooManySuits.PaginationController");
        if (pagination == null) return;

        allSuits = AccessTools.Field(pagination, "_allSuits");
        perPage = AccessTools.Property(pagination, "SuitsPerPage");
        MethodInfo display = AccessTools.Method(pagination, "DisplayCurrentPage");
        if (allSuits == null || perPage == null || display == null)
        {
            Plugin.Log.LogWarning("TooManySuits changed; suits are not grouped on one page.");
            return;
        }

        new Harmony("valnoren.JoJoSuits.rack").Patch(display, new HarmonyMethod(typeof(RackGroup), nameof(Prefix)));
        Plugin.Log.LogInfo("Keeping this pack's suits together on one TooManySuits page.");
    }

    private static void Prefix(object __instance)
    {
        try
        {
            // The array is written back only at the end, so a failure before that leaves it as it
            // was.
            UnlockableSuit[] all = allSuits.GetValue(__instance) as UnlockableSuit[];
            if (all == null || StartOfRound.Instance == null) return;

            int pageSize = (int)perPage.GetValue(__instance);
            List<UnlockableItem> unlockables = StartOfRound.Instance.unlockablesList.unlockables;

            // A suit ID outside the unlockables list counts as not ours.
            bool IsOurs(UnlockableSuit s)
            {
                int id = s.syncedSuitID.Value;
                return id >= 0 && id < unlockables.Count && names.Contains(unlockables[id].unlockableName);
            }

            // Sorting first means every call rebuilds from ID order, so repeated displays give the
            // same layout.
            List<UnlockableSuit> sorted = all.OrderBy(s => s.syncedSuitID.Value).ToList();
            List<UnlockableSuit> ours = sorted.Where(s => IsOurs(s)).ToList();
            if (ours.Count == 0) return;

            // Everything before this index is someone else's, so it equals the slot in others
            // where the block first sat.
            int firstOurs = sorted.FindIndex(s => IsOurs(s));
            List<UnlockableSuit> others = sorted.Where(s => !IsOurs(s)).ToList();

            int insertAt = 0;
            // A block no larger than a page may start anywhere it stays within one page; a larger
            // block must start a page. Example: page 10, three suits, first at 8: 8 would spill
            // over, 7 fits at distance 1 and 10 at distance 2, so 7 wins. Ties keep the earlier
            // slot.
            for (int i = 0; i <= others.Count; i++)
            {
                bool fits = ours.Count <= pageSize
                    ? i % pageSize + ours.Count <= pageSize
                    : i % pageSize == 0;
                if (fits && Math.Abs(i - firstOurs) < Math.Abs(insertAt - firstOurs))
                    insertAt = i;
            }

            others.InsertRange(insertAt, ours);
            allSuits.SetValue(__instance, others.ToArray());
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Rack grouping skipped: " + e.Message);
        }
    }
}
