/*
 * Adds a prefix to a caretaker job's private TryCollectFromAnother that skips the call while the
 * job still has queued cargo in _load or a positive _remaining count, so the caretaker delivers
 * before collecting more. Install finds the job type by assembly and type name and checks the
 * method and field shapes. It returns false when anything is missing, so the caller can retry, and
 * logs each kind of failure only once.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace CybeRo
{
    /// <summary>
    /// Prevents Solbero's caretaker from visiting a second chest while it is already carrying
    /// queued sorting cargo. CollectMore merely increases the load while _remaining is unchanged,
    /// so without this guard a promptly stocked source chest can starve destination deposits.
    /// </summary>
    internal static class CaretakerDeliverFirst
    {
        /// <summary>
        /// Cached by Install before the patch is applied, then read by Prefix on every call.
        /// </summary>
        private static FieldInfo _load;
        private static FieldInfo _remaining;
        private static bool _reportedDeferred;
        private static bool _reportedMissingMember;

        internal static bool Install(Harmony harmony)
        {
            Type job = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "Solbero", StringComparison.OrdinalIgnoreCase))
                ?.GetType("Solbero.Jobs.CaretakerJob", false);
            // Returning false lets Plugin.Update retry until Solbero is loaded; the message is
            // logged once.
            if (job == null)
            {
                if (!_reportedDeferred)
                {
                    _reportedDeferred = true;
                    Plugin.Log.LogInfo("[Caretaker] Solbero is not loaded yet; will bind the deliver-first patch when it loads.");
                }
                return false;
            }

            MethodInfo collectMore = job.GetMethod("TryCollectFromAnother", BindingFlags.Instance | BindingFlags.NonPublic);
            _load = job.GetField("_load", BindingFlags.Instance | BindingFlags.NonPublic);
            _remaining = job.GetField("_remaining", BindingFlags.Instance | BindingFlags.NonPublic);
            // Requiring _remaining to be int lets Prefix unbox its value with a direct cast.
            if (collectMore == null || collectMore.ReturnType != typeof(void)
                || _load == null || _remaining == null || _remaining.FieldType != typeof(int))
            {
                if (!_reportedMissingMember)
                {
                    _reportedMissingMember = true;
                    Plugin.Log.LogError("[Caretaker] Solbero caretaker method or queued-delivery field is missing; deliver-first patch could not bind.");
                }
                return false;
            }

            harmony.Patch(collectMore, prefix: new HarmonyMethod(typeof(CaretakerDeliverFirst), nameof(Prefix)));
            Plugin.Log.LogInfo("[Caretaker] Deliver-first patch active: carry one chest's sorting cargo to its destination before collecting from another chest.");
            return true;
        }

        private static bool Prefix(object __instance)
        {
            // The setting is read on every call, so turning it off takes effect at once and the
            // original runs.
            if (!Plugin.DeliverBeforeCollectingMore.Value || __instance == null) return true;
            try
            {
                // A _load value that is not an ICollection becomes null and counts as empty.
                ICollection load = _load.GetValue(__instance) as ICollection;
                int remaining = (int)_remaining.GetValue(__instance);
                // The original runs only when both are empty: remaining 0 with 0 queued runs it,
                // while remaining 0 with 2 queued, or remaining 3 with no load, skips it.
                if (remaining <= 0 && (load == null || load.Count == 0)) return true;

                if (Plugin.DetailedLogging.Value)
                    Plugin.Log.LogInfo($"[Caretaker] Skipped CollectMore with remaining={remaining}, queued={(load != null ? load.Count : 0)}; proceeding to physical delivery.");
                // Returning false makes Harmony skip TryCollectFromAnother for this call.
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Caretaker] Could not read pending deliveries: " + Bridge.Root(ex));
                // When the fields cannot be read, the original runs as if there were no pending
                // cargo.
                return true;
            }
        }
    }
}
