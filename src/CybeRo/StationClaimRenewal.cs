using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace CybeRo
{
    /// <summary>
    /// Reduces Solbero's periodic drawer-claim renewals. A claim is renewed only once
    /// one third of its lease has elapsed, or when the lease has already run out.
    /// </summary>
    internal static class StationClaimRenewal
    {
        private static bool _installed;
        private static bool _reportedMissing;

        internal static bool Install(HarmonyLib.Harmony harmony)
        {
            if (_installed) return true;

            Assembly solbero = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "Solbero", StringComparison.OrdinalIgnoreCase));
            Type claim = solbero?.GetType("Solbero.StationClaim", false);
            if (claim == null) return false;

            MethodInfo renew = claim.GetMethod("Renew", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(ZNetView), typeof(ZDOID), typeof(float) }, null);
            if (renew == null || renew.ReturnType != typeof(void))
            {
                if (!_reportedMissing)
                {
                    _reportedMissing = true;
                    Plugin.Log.LogWarning("[Network] StationClaim.Renew signature changed; claim throttling unavailable.");
                }
                return false;
            }

            harmony.Patch(renew, prefix: new HarmonyMethod(typeof(StationClaimRenewal), nameof(RenewPrefix)));
            _installed = true;
            Plugin.Log.LogInfo("[Network] Solbero station claim renewals reduced while the lease is healthy.");
            return true;
        }

        /// <summary>
        /// Returning true runs the original Renew and false skips this renewal. Arguments bind by
        /// position, so Solbero's parameter names do not matter.
        /// </summary>
        private static bool RenewPrefix(ZNetView __0, ZDOID __1, float __2)
        {
            // Any unmet precondition or a non-positive lease lets the original run unchanged.
            if (Plugin.ReduceClaimRenewals == null || !Plugin.ReduceClaimRenewals.Value
                || __0 == null || !__0.IsValid() || !__0.IsOwner() || __1 == ZDOID.None || __2 <= 0f) return true;
            ZDO zdo = __0.GetZDO();
            // Only a claim already held under the same id is throttled.
            if (zdo == null || zdo.GetZDOID("inn_station_claim") != __1) return true;

            long until = zdo.GetLong("inn_station_claim_until", 0L);
            long now = DateTime.UtcNow.Ticks;
            // Lease seconds become ticks, then two thirds are taken. A 30 s lease gives
            // 200,000,000 ticks, i.e. 20 s.
            long threshold = (long)(__2 * TimeSpan.TicksPerSecond * 0.6666666666666666d);
            // Renews once the lease has expired or at most two thirds remain. With a 30 s lease,
            // nothing is sent during the first 10 s.
            return until <= now || until - now <= threshold;
        }
    }
}
