/*
 * Exposes drawer data through static facades that read the "Prefab", "Amount" and "Quality" keys
 * from each network view's ZDO, and forwards adds and removals to Bridge. DrawerComponent writes
 * those same keys from its bound drawer object, but only on the owning client, so other clients
 * see whatever the owner last published. The plugin binds its settings in Awake and installs its
 * Harmony patches. Update then retries any patch that failed and refreshes Bridge every half
 * second. OnDestroy unpatches, restores BetterOrganisationRules when it was used, and clears
 * Bridge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace API
{
    /// <summary>
    /// ItemDrawers-compatible public facade. BetrValheim remains the sole authority;
    /// Solbero consumes these replies exactly as it expects from elraRio.
    /// </summary>
    public static class ClientSideV2
    {
        /// <summary>
        /// Returns Bridge.AllViews unchanged, exactly as ClientSide.AllDrawers does, so callers may
        /// use either type.
        /// </summary>
        public static List<ZNetView> AllDrawers() => CybeRo.Bridge.AllViews();
    }

    public static class ClientSide
    {
        public static List<ZNetView> AllDrawers() => CybeRo.Bridge.AllViews();
    }

    public static class ItemDrawers_API
    {
        /// <summary>
        /// A read-only snapshot taken when constructed: later ZDO changes are not reflected, while
        /// _znv keeps the view so Add and Remove act on the same object.
        /// </summary>
        public sealed class Drawer
        {
            private readonly ZNetView _znv;
            public readonly string Prefab;
            public readonly Vector3 Position;
            public readonly int Amount;
            public readonly int Quality;

            public Drawer(ZNetView znv)
            {
                _znv = znv;
                // A null, invalid or ZDO-less view gives an empty snapshot (empty prefab, zero
                // position and amount, quality 1), yet _znv still holds it and Add/Remove still
                // pass it to Bridge.
                if (znv == null || !znv.IsValid() || znv.GetZDO() == null)
                {
                    Prefab = string.Empty;
                    Position = Vector3.zero;
                    Amount = 0;
                    Quality = 1;
                    return;
                }

                ZDO zdo = znv.GetZDO();
                Prefab = zdo.GetString("Prefab", string.Empty);
                Position = znv.transform.position;
                Amount = zdo.GetInt("Amount", 0);
                // Clamped to at least 1, so a stored 0 or -3 reads as 1, the same as the default.
                Quality = Math.Max(1, zdo.GetInt("Quality", 1));
            }

            public void Add(int amount, int quality)
            {
                // Sends the Prefab captured at construction, not a fresh ZDO read, so a snapshot
                // taken before the drawer changed passes its old prefab.
                CybeRo.Bridge.ApiAdd(_znv, Prefab, amount, quality);
            }

            public void Remove(int amount)
            {
                CybeRo.Bridge.ApiRemove(_znv, amount);
            }
        }

        /// <summary>
        /// Builds a new list and new snapshots on every access; keep the result when reading it
        /// more than once.
        /// </summary>
        public static List<Drawer> AllDrawers => CybeRo.Bridge.AllViews().Select(v => new Drawer(v)).ToList();

        public static List<Drawer> AllDrawersInRange(Vector3 position, float range)
        {
            // Called before filtering, so the range is handed to Bridge even when nothing is
            // returned.
            CybeRo.Bridge.RememberRange(position, range);
            // Comparing squared distances avoids a square root: range 5 gives 25, and a view
            // offset by (4, 3, 0) has sqrMagnitude 25, so it is kept because only strictly greater
            // values are skipped.
            float rangeSqr = range * range;
            var all = CybeRo.Bridge.AllViews();
            var result = new List<Drawer>(all.Count);
            foreach (ZNetView view in all)
            {
                if (view == null || !view.IsValid() || (view.transform.position - position).sqrMagnitude > rangeSqr) continue;
                result.Add(new Drawer(view));
            }

            // Needs Plugin.Awake to have bound DetailedLogging before any range query runs.
            if (CybeRo.Plugin.DetailedLogging.Value)
                CybeRo.Plugin.Log.LogInfo($"[RANGE] pos={position} range={range:0.0} returned={result.Count}/{all.Count}");
            return result;
        }
    }
}

namespace elraRio
{
    /// <summary>Real BetrValheim drawer wrapped for ItemDrawers-shaped consumers.</summary>
    public sealed class DrawerComponent : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance; OnDestroy removes each component, and nothing in this class
        /// adds to it.
        /// </summary>
        public static readonly List<DrawerComponent> AllDrawers = new List<DrawerComponent>();

        /// <summary>
        /// Held as object and read only through Bridge.GetAssigned and Bridge.GetCount.
        /// </summary>
        internal object RealDrawer;
        internal ZNetView View;

        public string CurrentPrefab => CybeRo.Bridge.ResolvePrefabName(
            CybeRo.Bridge.GetAssigned(RealDrawer));

        public int CurrentAmount => CybeRo.Bridge.GetCount(RealDrawer);

        /// <summary>
        /// Must run before Sync publishes anything; until both references are set, Sync returns
        /// without writing.
        /// </summary>
        internal void Bind(object real, ZNetView view)
        {
            RealDrawer = real;
            View = view;
        }

        internal void Sync()
        {
            if (RealDrawer == null || View == null || !View.IsValid()) return;
            ZDO zdo = View.GetZDO();
            if (zdo == null) return;

            // Only the owner publishes quick-read properties.
            if (!View.IsOwner()) return;
            // A null prefab is published as an empty string.
            string prefab = CurrentPrefab ?? string.Empty;
            // With no prefab the count is forced to 0, and a negative count is clamped: prefab ""
            // with 7 items publishes 0, and a set prefab with -2 publishes 0.
            int count = string.IsNullOrEmpty(prefab) ? 0 : Math.Max(0, CurrentAmount);
            // Each key is written only when it differs from the stored value, so an unchanged
            // drawer causes no ZDO writes.
            if (zdo.GetString("Prefab", string.Empty) != prefab) zdo.Set("Prefab", prefab);
            if (zdo.GetInt("Amount", 0) != count) zdo.Set("Amount", count);
            // Quality is always published as 1.
            if (zdo.GetInt("Quality", 1) != 1) zdo.Set("Quality", 1);
        }

        private void OnDestroy()
        {
            // Drops both references so a destroyed component no longer points at the drawer or
            // view.
            AllDrawers.Remove(this);
            RealDrawer = null;
            View = null;
        }
    }
}

namespace CybeRo
{
    /// <summary>
    /// Compatibility bridge that makes BetrValheim drawers answer exactly like elraRio.
    /// Solbero and Better Organisation continue to see the API they were built for.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("dezzycode.valheim.betrvalheim", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.yololo.solbero", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.chestcategories.valheim", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.jalvatec.solbero.betrvalheimdrawerbridge";
        public const string ModName = "Solbero BetrValheim Drawer Bridge";
        public const string ModVersion = "0.5.18-betr458-loading-config-ui-typefix";

        /// <summary>
        /// These statics stay null until Awake runs; the patch classes read them directly.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> DetailedLogging;
        internal static ConfigEntry<bool> DeliverBeforeCollectingMore;
        internal static ConfigEntry<bool> SortAfterStall;
        internal static ConfigEntry<bool> ReduceClaimRenewals;
        internal static ConfigEntry<bool> DrawerUseChestApproach;
        /// <summary>
        /// Unscaled time at which Update may next run its retry and refresh pass.
        /// </summary>
        private float _nextRefresh;
        private Harmony _harmony;
        /// <summary>
        /// Each flag stays false while its patch is not in place, which makes Update retry that
        /// Install.
        /// </summary>
        private bool _caretakerPatchInstalled;
        private bool _sortRangePatchInstalled;
        private bool _boRulesPatchInstalled;
        private bool _claimRenewalPatchInstalled;
        private bool _boUiPatchInstalled;
        /// <summary>
        /// Set once in Awake. It gates the two Better Organisation patches and the
        /// BetterOrganisationRules refresh and restore.
        /// </summary>
        private bool _betterOrganisationInstalled;
        private bool _drawerMovementPatchInstalled;
        private bool _loadingScreenConfigPatchInstalled;

        private void Awake()
        {
            Log = Logger;
            // Settings are bound before the try, so they exist even when drawer binding fails and
            // patches read them.
            DetailedLogging = Config.Bind("Diagnostics", "Detailed logging", false,
                "Log individual bridged drawers and API range queries. Add/remove failures are always logged.");
            DeliverBeforeCollectingMore = Config.Bind("Caretaker", "Deliver before collecting more", true,
                "When a caretaker has already collected sorting cargo, deliver it physically before visiting another chest. Prevents CollectMore from trapping an undelivered load.");
            SortAfterStall = Config.Bind("Caretaker", "Deposit when stuck near storage", true,
                "After a caretaker gets stuck near its sorting destination, allow a deposit within Solbero's usual interaction distance.");
            ReduceClaimRenewals = Config.Bind("Networking", "Reduce station claim renewals", true,
                "Renew Solbero work claims only after one third of their lease has elapsed, reducing redundant ZDO updates.");
            DrawerUseChestApproach = Config.Bind("Drawer Movement", "Use chest reach and standing positions", true,
                "Make Solbero drawers use the same StorageReach and chest-style standing-position search as normal storage instead of the hardcoded drawer reach/direct approach.");

            try
            {
                Logger.LogInfo(ModName + " " + ModVersion + " starting.");
                Logger.LogInfo("Assembly identity is elraRio. Drawer storage uses the ItemDrawers API; caretaker sorting delivers first and deposits nearby only after getting stuck.");
                // On failure this returns before _harmony is created; every retry in Update needs
                // _harmony, so no patch installs later, though Bridge.Refresh still runs each
                // pass.
                if (!Bridge.BindBetrValheim())
                {
                    Logger.LogError("BetrValheim drawer binding failed; bridge is inactive.");
                    return;
                }

                Bridge.LogApiSurface();
                // Checked only here, with a case-insensitive name match, so an assembly loaded
                // after Awake leaves the Better Organisation integration off.
                _betterOrganisationInstalled = AppDomain.CurrentDomain.GetAssemblies()
                    .Any(a => string.Equals(a.GetName().Name, "ChestCategories", StringComparison.OrdinalIgnoreCase));

                if (_betterOrganisationInstalled)
                    BetterOrganisationRules.Bind();
                else
                    Logger.LogInfo("[BO] Better Organisation not installed; all BO-specific integration is disabled. Drawer/caretaker/network patches remain active.");

                try
                {
                    // Patches are registered under the mod GUID, so UnpatchAll(ModGuid) in OnDestroy
                    // removes only this plugin's patches.
                    _harmony = new Harmony(ModGuid);
                    // An Install that returns false leaves its flag false for Update to retry; if
                    // one throws, the later ones are skipped here but also retried there.
                    _caretakerPatchInstalled = CaretakerDeliverFirst.Install(_harmony);
                    _sortRangePatchInstalled = CaretakerSortRange.Install(_harmony);
                    if (_betterOrganisationInstalled)
                        _boRulesPatchInstalled = BetterOrganisationRules.Install(_harmony);
                    _claimRenewalPatchInstalled = StationClaimRenewal.Install(_harmony);
                    _drawerMovementPatchInstalled = DrawerMovementCompat.Install(_harmony);
                    _loadingScreenConfigPatchInstalled = BetrValheimLoadingScreenConfigRedirect.Install(_harmony);
                    if (_betterOrganisationInstalled)
                        _boUiPatchInstalled = BetterOrganisationChestPanelCompat.Install(_harmony);
                }
                catch (Exception ex)
                {
                    Logger.LogError("[Patch] Solbero patch failed: " + Bridge.Root(ex));
                }

                // Startup passes forceSummary true; the periodic refresh in Update passes false.
                Bridge.Refresh(forceSummary: true);
                if (_betterOrganisationInstalled) BetterOrganisationRules.Refresh(forceSummary: true);
                Logger.LogInfo(ModName + " " + ModVersion + " loaded.");
                Logger.LogInfo("Expected Solbero log: compatible ItemDrawers API detected; sorting and supply access enabled.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Bridge initialisation failed: " + ex);
            }
        }

        private void Update()
        {
            // Runs at most once per 0.5 s of unscaled time, so pausing or changing timeScale does
            // not stop it: a pass at 10.2 s sets the next to 10.7 s.
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 0.5f;
            try
            {
                if (!_caretakerPatchInstalled && _harmony != null)
                    _caretakerPatchInstalled = CaretakerDeliverFirst.Install(_harmony);
                if (!_sortRangePatchInstalled && _harmony != null)
                    _sortRangePatchInstalled = CaretakerSortRange.Install(_harmony);
                if (_betterOrganisationInstalled && !_boRulesPatchInstalled && _harmony != null)
                    _boRulesPatchInstalled = BetterOrganisationRules.Install(_harmony);
                if (!_claimRenewalPatchInstalled && _harmony != null)
                    _claimRenewalPatchInstalled = StationClaimRenewal.Install(_harmony);
                if (!_drawerMovementPatchInstalled && _harmony != null)
                    _drawerMovementPatchInstalled = DrawerMovementCompat.Install(_harmony);
                if (!_loadingScreenConfigPatchInstalled && _harmony != null)
                    _loadingScreenConfigPatchInstalled = BetrValheimLoadingScreenConfigRedirect.Install(_harmony);
                if (_betterOrganisationInstalled && !_boUiPatchInstalled && _harmony != null)
                    _boUiPatchInstalled = BetterOrganisationChestPanelCompat.Install(_harmony);
                Bridge.Refresh(forceSummary: false);
                if (_betterOrganisationInstalled) BetterOrganisationRules.Refresh(forceSummary: false);
            }
            catch (Exception ex)
            {
                // _nextRefresh was already advanced, so a failing pass is retried half a second
                // later rather than every frame.
                Logger.LogError("[Refresh] " + Bridge.Root(ex));
            }
        }

        private void OnDestroy()
        {
            // Null-conditional because _harmony is never created when drawer binding failed.
            _harmony?.UnpatchAll(ModGuid);
            if (_betterOrganisationInstalled)
                BetterOrganisationRules.RestoreAll();
            Bridge.Clear();
        }
    }
}
