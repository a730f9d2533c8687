/*
 * Binds by reflection to a drawer component in another loaded assembly, then mirrors each live
 * drawer with an elraRio.DrawerComponent marker on its Piece root, so code written against the
 * ItemDrawers_API shape can find and use it. Refresh scans every loaded drawer object and keys it
 * by the ZDO id of its ZNetView. It keeps several lookup tables and a grace window, so a drawer
 * seen active stays cached for a short time after going inactive. ApiAdd and ApiRemove find the
 * real drawer through TryGetReal, call its Deposit or Withdraw, undo partial moves, and call
 * SyncOne afterwards. BindBetrValheim has to succeed before the invoke paths can work, and Clear
 * resets all shared state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CybeRo;

static class Bridge {
    /// <summary>
    /// Covers instance, static, public and non-public members, so binding works whatever visibility
    /// the drawer type gives its members.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

    internal static Type DrawerType;
    internal static PropertyInfo ItemNameProp, CountProp, FreeSpaceProp;
    internal static MethodInfo DepositMethod, WithdrawMethod;
    internal static MemberInfo NviewMember;
    /// <summary>
    /// Seconds a drawer last seen active stays cached and usable while inactive; after this Refresh
    /// evicts it and MarkerUsable rejects it.
    /// </summary>
    const float MissingDrawerGraceSeconds = 2.5f;
    /// <summary>
    /// Minimum seconds between the recovery rescans started by MatchingDrawerBeforeBo, which limits
    /// full FindObjectsOfTypeAll scans.
    /// </summary>
    const float RecoveryRefreshInterval = 0.25f;
    static float _nextRecoveryRefresh;
    /// <summary>
    /// Found and marker counts from the last logged summary; starting at -1 makes the first Refresh
    /// log, because no count can be -1.
    /// </summary>
    static int _lastFound = -1, _lastActive = -1;

    /// <summary>
    /// Looks up the assembly by case-insensitive name, then the drawer type and its members,
    /// logging each one. Returns true only when all six required members were found.
    /// </summary>
    internal static bool BindBetrValheim() {
        var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, "BetrValheim", StringComparison.OrdinalIgnoreCase));
        if (asm == null) { Plugin.Log.LogError("[Bind] BetrValheim assembly not found."); return false; }
        DrawerType = asm.GetType("BetrValheim.Drawers.Drawer", throwOnError:false);
        if (DrawerType == null) { Plugin.Log.LogError("[Bind] BetrValheim.Drawers.Drawer not found."); return false; }

        ItemNameProp = DrawerType.GetProperty("ItemName", Any);
        CountProp = DrawerType.GetProperty("Count", Any);
        FreeSpaceProp = DrawerType.GetProperty("FreeSpace", Any);

        // Prefers the (string, int, bool) overload returning int and falls back to (string, int);
        // InvokeDeposit picks its arguments by parameter count, so either form works.
        DepositMethod = DrawerType.GetMethods(Any).FirstOrDefault(m =>
            m.Name == "Deposit" && m.ReturnType == typeof(int) && ParametersAre(m, typeof(string), typeof(int), typeof(bool)))
            ?? DrawerType.GetMethods(Any).FirstOrDefault(m => m.Name == "Deposit" && m.ReturnType == typeof(int) && ParametersAre(m, typeof(string), typeof(int)));
        // Same preference for Withdraw: (int, bool) first, then (int).
        WithdrawMethod = DrawerType.GetMethods(Any).FirstOrDefault(m =>
            m.Name == "Withdraw" && m.ReturnType == typeof(int) && ParametersAre(m, typeof(int), typeof(bool)))
            ?? DrawerType.GetMethods(Any).FirstOrDefault(m => m.Name == "Withdraw" && m.ReturnType == typeof(int) && ParametersAre(m, typeof(int)));

        // The network view may be a field or a property named _nview or m_nview; the first match
        // wins, and GetNview reads either kind.
        NviewMember = DrawerType.GetField("_nview", Any) as MemberInfo ?? DrawerType.GetProperty("_nview", Any);
        if (NviewMember == null) NviewMember = DrawerType.GetField("m_nview", Any) as MemberInfo ?? DrawerType.GetProperty("m_nview", Any);

        Plugin.Log.LogInfo("[Bind] BetrValheim drawer type: " + DrawerType.FullName);
        Plugin.Log.LogInfo("[Bind] ItemName: " + Describe(ItemNameProp));
        Plugin.Log.LogInfo("[Bind] Count: " + Describe(CountProp));
        Plugin.Log.LogInfo("[Bind] FreeSpace: " + Describe(FreeSpaceProp));
        Plugin.Log.LogInfo("[Bind] Deposit: " + Describe(DepositMethod));
        Plugin.Log.LogInfo("[Bind] Withdraw: " + Describe(WithdrawMethod));
        Plugin.Log.LogInfo("[Bind] ZNetView member: " + (NviewMember?.Name ?? "<missing>"));

        // All six members must be present; a partial bind still leaves the found members set but
        // reports failure.
        bool ok = ItemNameProp != null && CountProp != null && FreeSpaceProp != null
            && DepositMethod != null && WithdrawMethod != null && NviewMember != null;
        if (!ok) Plugin.Log.LogError("[Bind] One or more required BetrValheim members are missing.");
        return ok;
    }

    /// <summary>
    /// Checks the local API type's expected signatures and logs OK or MISSING/WRONG for each. It
    /// never throws; any exception becomes a warning with the innermost message.
    /// </summary>
    internal static void LogApiSurface() {
        try {
            var apiType = typeof(API.ItemDrawers_API);
            var drawerType = typeof(API.ItemDrawers_API.Drawer);
            var all = apiType.GetMethod("AllDrawersInRange", BindingFlags.Public | BindingFlags.Static);
            var add = drawerType.GetMethod("Add", BindingFlags.Public | BindingFlags.Instance);
            var remove = drawerType.GetMethod("Remove", BindingFlags.Public | BindingFlags.Instance);
            var prefab = drawerType.GetField("Prefab", BindingFlags.Public | BindingFlags.Instance);
            var amount = drawerType.GetField("Amount", BindingFlags.Public | BindingFlags.Instance);
            var quality = drawerType.GetField("Quality", BindingFlags.Public | BindingFlags.Instance);
            // The view field is found by its type, any field assignable to ZNetView whether public
            // or not, rather than by name.
            var view = drawerType.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic).FirstOrDefault(f => typeof(ZNetView).IsAssignableFrom(f.FieldType));
            Plugin.Log.LogInfo("[API] API.ItemDrawers_API, elraRio");
            Plugin.Log.LogInfo("[API] AllDrawersInRange(Vector3, Single): " + (all != null && ParametersAre(all, typeof(Vector3), typeof(float)) ? "OK" : "MISSING/WRONG"));
            Plugin.Log.LogInfo("[API] Drawer.Add(Int32, Int32): " + (add != null && ParametersAre(add, typeof(int), typeof(int)) ? "OK" : "MISSING/WRONG"));
            Plugin.Log.LogInfo("[API] Drawer.Remove(Int32): " + (remove != null && ParametersAre(remove, typeof(int)) ? "OK" : "MISSING/WRONG"));
            Plugin.Log.LogInfo("[API] Drawer fields: Prefab=" + (prefab != null) + " Amount=" + (amount != null) + " Quality=" + (quality != null) + " ZNetView=" + (view?.Name ?? "<missing>"));
            Plugin.Log.LogInfo("[API] ItemDrawers compatibility surface ready.");
        } catch (Exception e) { Plugin.Log.LogWarning("[API] self-check failed: " + Root(e)); }
    }

    /// <summary>
    /// True only when the parameter count and every type match exactly and in order. For example, a
    /// (string, int) method fails a check for (string, int, bool) on length alone.
    /// </summary>
    static bool ParametersAre(MethodInfo method, params Type[] types) {
        if (method == null) return false;
        var parameters = method.GetParameters();
        if (parameters.Length != types.Length) return false;
        for (int i = 0; i < parameters.Length; i++) if (parameters[i].ParameterType != types[i]) return false;
        return true;
    }

    /// <summary>
    /// Maps each real drawer to its marker using reference identity, independent of any equality
    /// the drawer type defines.
    /// </summary>
    static readonly Dictionary<object, elraRio.DrawerComponent> ByReal = new(ReferenceComparer.Instance);
    /// <summary>
    /// ZNetView instance ID to real drawer. TryGetReal uses it as a fallback, and Refresh prunes
    /// entries whose view no longer matches the key.
    /// </summary>
    static readonly Dictionary<int, object> ByViewId = new();
    /// <summary>
    /// ZDO id to the current real drawer; the primary lookup in TryGetReal.
    /// </summary>
    static readonly Dictionary<ZDOID, object> ByZdoId = new();
    /// <summary>
    /// ZDO id to its marker; the entry is replaced when the drawer's physical root changes.
    /// </summary>
    static readonly Dictionary<ZDOID, elraRio.DrawerComponent> ByZdoIdMarker = new();
    /// <summary>
    /// Unscaled time each ZDO was last seen active. Having an entry means the drawer is known
    /// physically; entries older than the grace window are evicted along with their cache entries.
    /// </summary>
    static readonly Dictionary<ZDOID, float> LastActiveSeen = new();

    /// <summary>
    /// Scans all loaded drawer objects and keeps those in a valid scene with a valid view and ZDO,
    /// binding and syncing one marker each. It then evicts expired drawers, prunes stale view IDs
    /// and dead markers, and logs a summary.
    /// </summary>
    internal static void Refresh(bool forceSummary) {
        if (DrawerType == null) return;
        UnityEngine.Object[] raw;
        // FindObjectsOfTypeAll also returns inactive objects and ones outside any loaded scene;
        // the scene.IsValid check below counts the latter as inactive.
        try { raw = Resources.FindObjectsOfTypeAll(DrawerType); }
        catch (Exception e) { Plugin.Log.LogWarning("[Scan] FindObjectsOfTypeAll failed: " + Root(e)); return; }

        float now = Time.unscaledTime;
        int nullReal = 0, inactive = 0, invalid = 0, assigned = 0, unassigned = 0;
        foreach (var rawObject in raw) {
            // Destroyed Unity objects compare equal to null here and are only counted.
            if (rawObject == null) { nullReal++; continue; }
            var rawComponent = rawObject as Component;
            if (rawComponent == null || rawComponent.gameObject == null || !rawComponent.gameObject.scene.IsValid()) { inactive++; continue; }

            object real = rawObject;
            ZNetView view = GetNview(real);
            if (view == null || !view.IsValid()) { invalid++; continue; }
            var zdo = view.GetZDO();
            if (zdo == null || zdo.m_uid == ZDOID.None) { invalid++; continue; }
            ZDOID zdoId = zdo.m_uid;
            var physicalRoot = PhysicalRoot(view);
            if (physicalRoot == null || !physicalRoot.scene.IsValid()) { inactive++; continue; }

            // A drawer counts as active only when both its own GameObject and the Piece root are
            // active in the hierarchy.
            bool active = rawComponent.gameObject.activeInHierarchy && physicalRoot.activeInHierarchy;
            bool knownPhysical = LastActiveSeen.ContainsKey(zdoId);
            // An inactive drawer never seen active is skipped entirely. One seen before keeps its
            // cache and marker, but its timestamp is not renewed, so it ages out after the grace
            // window.
            if (!active) {
                inactive++;
                if (!knownPhysical) continue;
            } else LastActiveSeen[zdoId] = now;

            // When the ZDO now resolves to a different real object, the old object's ByReal entry
            // is dropped so it can no longer reach the shared marker.
            if (ByZdoId.TryGetValue(zdoId, out var oldReal) && oldReal != null && oldReal != real) ByReal.Remove(oldReal);

            ByZdoId[zdoId] = real;
            ByViewId[view.GetInstanceID()] = real;

            // The marker is reused only while it sits on the same physical root. Otherwise the old
            // one is removed and destroyed, and the root's existing component is taken or a new
            // one added, keeping one marker per root.
            if (!ByZdoIdMarker.TryGetValue(zdoId, out var marker) || marker == null || marker.gameObject != physicalRoot) {
                if (marker != null) {
                    elraRio.DrawerComponent.AllDrawers.Remove(marker);
                    try { UnityEngine.Object.Destroy(marker); } catch {}
                }
                marker = physicalRoot.GetComponent<elraRio.DrawerComponent>();
                if (marker == null) marker = physicalRoot.AddComponent<elraRio.DrawerComponent>();
                ByZdoIdMarker[zdoId] = marker;
            }

            // Bind and Sync run on every scan so the marker follows the current view and contents;
            // the Contains check keeps AllDrawers free of duplicates.
            ByReal[real] = marker;
            marker.Bind(real, view);
            marker.Sync();
            if (!elraRio.DrawerComponent.AllDrawers.Contains(marker))
                elraRio.DrawerComponent.AllDrawers.Add(marker);

            string prefab = GetAssigned(real);
            if (string.IsNullOrEmpty(prefab)) unassigned++; else assigned++;
            if (Plugin.DetailedLogging.Value) {
                Plugin.Log.LogInfo("[Drawer] root='" + physicalRoot.name + "' real='" + rawComponent.gameObject.name + "' " +
                    $"pos={physicalRoot.transform.position} assigned='{prefab}' prefab='{marker.CurrentPrefab}' " +
                    $"count={GetCount(real)} free={GetFreeSpace(real)} zdo={zdoId} active={active}");
            }
        }

        // Iterates a snapshot because entries are removed inside the loop. Example: last seen at
        // 10.0 s and now 12.4 s means it is kept (2.4 ≤ 2.5); at 12.6 s it is evicted with its
        // real, marker and ZDO entries.
        foreach (var zdoId in LastActiveSeen.Keys.ToArray()) {
            if (now - LastActiveSeen[zdoId] <= MissingDrawerGraceSeconds) continue;
            if (ByZdoId.TryGetValue(zdoId, out var oldReal) && oldReal != null) ByReal.Remove(oldReal);
            if (ByZdoIdMarker.TryGetValue(zdoId, out var marker) && marker != null) {
                elraRio.DrawerComponent.AllDrawers.Remove(marker);
                try { UnityEngine.Object.Destroy(marker); } catch {}
            }
            ByZdoId.Remove(zdoId);
            ByZdoIdMarker.Remove(zdoId);
            LastActiveSeen.Remove(zdoId);
        }

        // Drops view-ID entries whose cached drawer no longer reports a valid view, or reports one
        // with a different instance ID than the key.
        foreach (var pair in ByViewId.ToArray()) {
            var view = GetNview(pair.Value);
            if (view == null || !view.IsValid() || view.GetInstanceID() != pair.Key) ByViewId.Remove(pair.Key);
        }
        // Removes markers that are destroyed or whose view, ZDO or scene is gone, including
        // markers this scan did not touch.
        elraRio.DrawerComponent.AllDrawers.RemoveAll(d =>
            d == null || d.View == null || !d.View.IsValid() || d.View.GetZDO() == null || d.gameObject == null || !d.gameObject.scene.IsValid());
        // Cached markers that are currently inactive are the ones counted as grace.
        int markerActive = 0, markerGrace = 0;
        foreach (var marker in elraRio.DrawerComponent.AllDrawers) {
            if (marker == null || marker.gameObject == null) continue;
            if (marker.gameObject.activeInHierarchy) markerActive++; else markerGrace++;
        }
        int markerCount = elraRio.DrawerComponent.AllDrawers.Count;

        // Logs only when forced or when the found count or marker count changed since the last
        // summary, so frequent calls do not repeat the same line.
        if (forceSummary || raw.Length != _lastFound || markerCount != _lastActive) {
            _lastFound = raw.Length; _lastActive = markerCount;
            Plugin.Log.LogInfo($"[Scan] found={raw.Length} cached={markerCount} active={markerActive} grace={markerGrace} " +
                               $"assigned={assigned} unassigned={unassigned} invalidNview={invalid} inactive={inactive} null={nullReal}");
        }
    }

    /// <summary>
    /// Destroys every marker and empties all tables, recent ranges and the rescan throttle; the
    /// counters go back to -1 so the next Refresh logs.
    /// </summary>
    internal static void Clear() {
        foreach (var marker in elraRio.DrawerComponent.AllDrawers.ToArray()) {
            if (marker == null) continue;
            try { UnityEngine.Object.Destroy(marker); } catch {}
        }
        elraRio.DrawerComponent.AllDrawers.Clear();
        ByReal.Clear();
        ByViewId.Clear();
        ByZdoId.Clear();
        ByZdoIdMarker.Clear();
        LastActiveSeen.Clear();
        RecentRanges.Clear();
        _nextRecoveryRefresh = 0f;
        _lastFound = _lastActive = -1;
    }

    /// <summary>
    /// Returns the Piece on the view's object or its nearest parent, or the view's own GameObject
    /// when there is none.
    /// </summary>
    internal static GameObject PhysicalRoot(ZNetView view) {
        if (view == null) return null;
        var piece = view.GetComponent<Piece>() ?? view.GetComponentInParent<Piece>();
        return piece != null ? piece.gameObject : view.gameObject;
    }

    /// <summary>
    /// Reads the member bound in BindBetrValheim. Returns null when nothing is bound, when the
    /// value is not a ZNetView, or when reading throws (which is logged).
    /// </summary>
    internal static ZNetView GetNview(object real) {
        try {
            if (real == null || NviewMember == null) return null;
            if (NviewMember is FieldInfo f) return f.GetValue(real) as ZNetView;
            if (NviewMember is PropertyInfo p) return p.GetValue(real, null) as ZNetView;
        } catch (Exception e) { Plugin.Log.LogWarning("[ZNetView] " + Root(e)); }
        return null;
    }

    /// <summary>
    /// Succeeds only for a valid view with a ZDO whose id is not None; otherwise zdoId stays None.
    /// </summary>
    static bool TryGetZdoId(ZNetView view, out ZDOID zdoId) {
        zdoId = ZDOID.None;
        if (view == null || !view.IsValid()) return false;
        var zdo = view.GetZDO();
        if (zdo == null || zdo.m_uid == ZDOID.None) return false;
        zdoId = zdo.m_uid;
        return true;
    }

    /// <summary>
    /// Tries the ZDO id first, confirmed by the cached drawer's own view. It then tries the view
    /// instance ID, accepted only if the cached drawer's view is this exact, valid view. On failure
    /// real is null.
    /// </summary>
    internal static bool TryGetReal(ZNetView view, out object real) {
        real = null;
        if (view == null) return false;

        if (TryGetZdoId(view, out var zdoId) && ByZdoId.TryGetValue(zdoId, out real) && real != null) {
            // Never trust a reused C# instance ID unless the cached real object
            // still points at the same live transient ZDO.
            if (TryGetZdoId(GetNview(real), out var realZdoId) && realZdoId == zdoId) return true;
        }
        // Fallback for views whose ZDO id is not cached or whose cached drawer now points at
        // another ZDO.
        if (ByViewId.TryGetValue(view.GetInstanceID(), out real) && real != null) {
            var cached = GetNview(real);
            if (cached != null && cached == view && cached.IsValid()) return true;
        }

        real = null;
        return false;
    }

    /// <summary>
    /// A marker needs a valid view, a ZDO and a valid scene. An active one is usable; an inactive
    /// one only within the grace window. Example: last seen at 5.0 s is usable at 7.0 s but not at
    /// 8.0 s.
    /// </summary>
    static bool MarkerUsable(elraRio.DrawerComponent marker, float now) {
        if (marker == null || marker.View == null || !marker.View.IsValid()
            || marker.View.GetZDO() == null || marker.gameObject == null || !marker.gameObject.scene.IsValid())
            return false;
        if (marker.gameObject.activeInHierarchy) return true;
        return TryGetZdoId(marker.View, out var zdoId)
            && LastActiveSeen.TryGetValue(zdoId, out var seen)
            && now - seen <= MissingDrawerGraceSeconds;
    }

    /// <summary>
    /// Returns the views of usable markers, syncing each before adding it; it works on a snapshot
    /// of AllDrawers.
    /// </summary>
    internal static List<ZNetView> AllViews() {
        float now = Time.unscaledTime;
        var result = new List<ZNetView>();
        foreach (var marker in elraRio.DrawerComponent.AllDrawers.ToArray()) {
            if (!MarkerUsable(marker, now)) continue;
            marker.Sync();
            result.Add(marker.View);
        }
        return result;
    }
    /// <summary>
    /// A recently queried centre and radius, with the time it was last seen.
    /// </summary>
    sealed class RecentRange {
        internal Vector3 Centre;
        internal float Range;
        internal float Seen;
    }

    static readonly List<RecentRange> RecentRanges = new();

    /// <summary>
    /// Ignores non-positive ranges and prunes entries older than 3 s. It merges with an entry whose
    /// centre is within 1 unit and range within 1, otherwise adds one, keeping at most 8 by
    /// dropping the oldest. Example: (0,0,0) r20 followed by (0.5,0,0) r20.5 updates the same
    /// entry.
    /// </summary>
    internal static void RememberRange(Vector3 centre, float range) {
        if (range <= 0f) return;
        float now = Time.unscaledTime;
        RecentRanges.RemoveAll(q => q == null || now - q.Seen > 3.0f);
        var existing = RecentRanges.FirstOrDefault(q => Vector3.Distance(q.Centre, centre) < 1f && Mathf.Abs(q.Range - range) < 1f);
        if (existing != null) { existing.Centre = centre; existing.Range = range; existing.Seen = now; return; }
        RecentRanges.Add(new RecentRange { Centre = centre, Range = range, Seen = now });
        while (RecentRanges.Count > 8) {
            var oldest = RecentRanges.OrderBy(q => q.Seen).FirstOrDefault();
            if (oldest == null) break;
            RecentRanges.Remove(oldest);
        }
    }

    /// <summary>
    /// Uses only entries seen within 2 s, stricter than the 3-s retention, whose radius plus 10
    /// reaches the chest; the nearest centre wins. Example: range 20 with the chest 28 away
    /// qualifies (≤ 30), but 31 away does not.
    /// </summary>
    static bool TryRelevantRange(Vector3 chestPosition, out Vector3 centre, out float range) {
        centre = Vector3.zero; range = 0f;
        float now = Time.unscaledTime;
        RecentRange best = null;
        float bestDistance = float.MaxValue;
        foreach (var q in RecentRanges) {
            if (q == null || now - q.Seen > 2.0f) continue;
            float d = Vector3.Distance(chestPosition, q.Centre);
            if (d > q.Range + 10f || d >= bestDistance) continue;
            best = q; bestDistance = d;
        }
        if (best == null) return false;
        centre = best.Centre; range = best.Range; return true;
    }

    /// <summary>
    /// True when a usable marker lies within range and has free space above zero, and either its
    /// current prefab matches the resolved target or its assigned name matches the shared name. An
    /// unresolvable name gives false.
    /// </summary>
    static bool MatchingDrawerInRange(string sharedName, Vector3 centre, float range) {
        string target = ResolvePrefabName(sharedName);
        if (string.IsNullOrEmpty(target)) return false;
        float now = Time.unscaledTime;
        float rangeSqr = range * range;
        foreach (var marker in elraRio.DrawerComponent.AllDrawers.ToArray()) {
            if (!MarkerUsable(marker, now) || marker.RealDrawer == null) continue;
            // Compares squared distances, so no square root is taken per marker.
            if ((marker.View.transform.position - centre).sqrMagnitude > rangeSqr) continue;
            if (GetFreeSpace(marker.RealDrawer) <= 0) continue;
            if (Matches(marker.CurrentPrefab, target) || Matches(GetAssigned(marker.RealDrawer), sharedName)) return true;
        }
        return false;
    }

    /// <summary>
    /// True when a drawer with room for this item lies within a recent query range covering the
    /// chest. On a miss it rescans at most once per interval and checks again.
    /// </summary>
    internal static bool MatchingDrawerBeforeBo(Container chest, string sharedName) {
        if (chest == null || string.IsNullOrEmpty(sharedName)) return false;
        if (!TryRelevantRange(chest.transform.position, out var centre, out var range)) return false;
        if (MatchingDrawerInRange(sharedName, centre, range)) return true;
        // This is never a periodic scan.  It is only a quick retry while a
        // store operation for this exact chest/range is completing.
        float now = Time.unscaledTime;
        if (now < _nextRecoveryRefresh) return false;
        // The next allowed time is set before scanning, so calls within 0.25 s return false
        // without another scan.
        _nextRecoveryRefresh = now + RecoveryRefreshInterval;
        Refresh(false);
        bool found = MatchingDrawerInRange(sharedName, centre, range);
        if (found) Plugin.Log.LogInfo("[Drawer] Recovered matching drawer for '" + sharedName + "' before Better Organisation fallback.");
        return found;
    }

    /// <summary>
    /// For a known drawer, renews its active timestamp (keeping it within grace even if inactive)
    /// and syncs its marker.
    /// </summary>
    internal static void SyncOne(object real) {
        if (real == null) return;
        if (ByReal.TryGetValue(real, out var marker) && marker != null) {
            if (TryGetZdoId(marker.View, out var cachedZdoId)) LastActiveSeen[cachedZdoId] = Time.unscaledTime;
            marker.Sync();
            return;
        }

        // If a Deposit notification arrives before our DrawerComponent was
        // observed, adopt the real live ZNetView and put the component on its
        // Piece root.
        var view = GetNview(real);
        // Unknown drawers without a ZDO id or a root in a valid scene are ignored.
        if (!TryGetZdoId(view, out var zdoId)) return;
        var physicalRoot = PhysicalRoot(view);
        if (physicalRoot == null || !physicalRoot.scene.IsValid()) return;

        // As in Refresh, a marker on a different root is removed and destroyed before the current
        // root's component is taken or added.
        if (ByZdoIdMarker.TryGetValue(zdoId, out marker) && marker != null
            && marker.gameObject != physicalRoot) {
            elraRio.DrawerComponent.AllDrawers.Remove(marker);
            try { UnityEngine.Object.Destroy(marker); } catch {}
        }
        marker = physicalRoot.GetComponent<elraRio.DrawerComponent>();
        if (marker == null) marker = physicalRoot.AddComponent<elraRio.DrawerComponent>();
        marker.Bind(real, view);
        marker.Sync();

        // Registers the drawer in every table as Refresh would, with the current time counted as
        // seen active, so TryGetReal and MarkerUsable find it at once.
        if (ByZdoId.TryGetValue(zdoId, out var oldReal) && oldReal != null && oldReal != real)
            ByReal.Remove(oldReal);
        ByReal[real] = marker;
        ByZdoId[zdoId] = real;
        ByZdoIdMarker[zdoId] = marker;
        ByViewId[view.GetInstanceID()] = real;
        LastActiveSeen[zdoId] = Time.unscaledTime;
        if (!elraRio.DrawerComponent.AllDrawers.Contains(marker))
            elraRio.DrawerComponent.AllDrawers.Add(marker);
    }

    /// <summary>
    /// These accessors return "" or 0 when the property is unbound, returns null, or throws;
    /// Convert.ToInt32 accepts whatever numeric type the property yields.
    /// </summary>
    internal static string GetAssigned(object real) { try { return ItemNameProp?.GetValue(real, null) as string ?? ""; } catch { return ""; } }
    internal static int GetCount(object real) { try { var v = CountProp?.GetValue(real, null); return v == null ? 0 : Convert.ToInt32(v); } catch { return 0; } }
    internal static int GetFreeSpace(object real) { try { var v = FreeSpaceProp?.GetValue(real, null); return v == null ? 0 : Convert.ToInt32(v); } catch { return 0; } }

    /// <summary>
    /// Tries a direct prefab lookup first, then scans item prefabs for a shared name that matches
    /// exactly, or that matches case-insensitively once a leading '$' is stripped. Otherwise it
    /// returns the input unchanged, including when ObjectDB is absent or lookup throws; empty input
    /// gives "".
    /// </summary>
    internal static string ResolvePrefabName(string assigned) {
        if (string.IsNullOrEmpty(assigned)) return "";
        try {
            if (ObjectDB.instance != null) {
                var exact = ObjectDB.instance.GetItemPrefab(assigned);
                if (exact != null) return exact.name;
                foreach (var prefab in ObjectDB.instance.m_items) {
                    if (prefab == null) continue;
                    var drop = prefab.GetComponent<ItemDrop>();
                    if (drop == null || drop.m_itemData?.m_shared == null) continue;
                    string sharedName = drop.m_itemData.m_shared.m_name;
                    if (string.Equals(sharedName, assigned, StringComparison.Ordinal)
                        || string.Equals(sharedName?.TrimStart('$'), assigned?.TrimStart('$'), StringComparison.OrdinalIgnoreCase))
                        return prefab.name;
                }
            }
        } catch (Exception e) { Plugin.Log.LogWarning("[Prefab] could not resolve '" + assigned + "': " + Root(e)); }
        return assigned;
    }

    /// <summary>
    /// Passes true as the third argument only when the three-parameter overload was bound.
    /// </summary>
    static object InvokeDeposit(object real, string prefab, int amount) {
        var parameters = DepositMethod.GetParameters();
        if (parameters.Length == 3) return DepositMethod.Invoke(real, new object[] { prefab, amount, true });
        return DepositMethod.Invoke(real, new object[] { prefab, amount });
    }
    static object InvokeWithdraw(object real, int amount) {
        var parameters = WithdrawMethod.GetParameters();
        if (parameters.Length == 2) return WithdrawMethod.Invoke(real, new object[] { amount, true });
        return WithdrawMethod.Invoke(real, new object[] { amount });
    }

    /// <summary>
    /// Checks the view, the amount, the assigned prefab against the snapshot, quality (≤0 counts as
    /// 1, only 1 is accepted) and free space, then deposits. Example: asked for 10 with 7 moved, it
    /// withdraws 7, syncs, then throws "moved 7, expected 10".
    /// </summary>
    internal static void ApiAdd(ZNetView view, string snapshotPrefab, int amount, int quality) {
        if (view == null || !view.IsValid()) throw new InvalidOperationException("ItemDrawers API Add: drawer ZNetView is invalid.");
        if (amount <= 0) throw new ArgumentOutOfRangeException(nameof(amount));
        if (quality <= 0) quality = 1;
        if (!TryGetReal(view, out var real)) throw new InvalidOperationException("ItemDrawers API Add: backing BetrValheim drawer was not found.");

        string prefab = ResolvePrefabName(GetAssigned(real));
        if (string.IsNullOrEmpty(prefab)) throw new InvalidOperationException("ItemDrawers API Add: backing drawer is unassigned.");
        // An empty snapshot prefab skips the changed-drawer check.
        if (!string.IsNullOrEmpty(snapshotPrefab) && !Matches(prefab, snapshotPrefab))
            throw new InvalidOperationException("ItemDrawers API Add: drawer changed from '" + snapshotPrefab + "' to '" + prefab + "'.");
        if (quality != 1) throw new InvalidOperationException($"ItemDrawers API Add: BetrValheim drawer cannot represent quality {quality}.");

        int free = Math.Max(0, GetFreeSpace(real));
        if (free < amount) throw new InvalidOperationException($"ItemDrawers API Add: requested {amount}, free space is {free}.");

        if (Plugin.DetailedLogging.Value) Plugin.Log.LogInfo($"[ADD->] prefab='{prefab}' amount={amount} quality={quality} count={GetCount(real)} free={free}");
        object res = InvokeDeposit(real, prefab, amount);
        int moved = res == null ? 0 : Convert.ToInt32(res);
        if (moved != amount) {
            if (moved > 0) {
                // Withdraw back the exactly moved amount and fail.
                try { InvokeWithdraw(real, moved); } catch (Exception e) { Plugin.Log.LogError("[ADD] partial-deposit rollback failed: " + Root(e)); }
            }
            SyncOne(real);
            throw new InvalidOperationException($"ItemDrawers API Add: BetrValheim moved {moved}, expected {amount}.");
        }
        SyncOne(real);
        if (Plugin.DetailedLogging.Value) Plugin.Log.LogInfo($"[ADD<-] prefab='{prefab}' moved={moved} count={GetCount(real)} free={GetFreeSpace(real)}");
    }

    /// <summary>
    /// Requires at least amount in the drawer, then withdraws. A partial withdraw is redeposited
    /// and reported with an exception; no prefab or quality check applies here.
    /// </summary>
    internal static void ApiRemove(ZNetView view, int amount) {
        if (view == null || !view.IsValid()) throw new InvalidOperationException("ItemDrawers API Remove: drawer ZNetView is invalid.");
        if (amount <= 0) throw new ArgumentOutOfRangeException(nameof(amount));
        if (!TryGetReal(view, out var real)) throw new InvalidOperationException("ItemDrawers API Remove: backing BetrValheim drawer was not found.");

        int count = Math.Max(0, GetCount(real));
        if (count < amount) throw new InvalidOperationException($"ItemDrawers API Remove: requested {amount}, only {count} available.");
        string prefab = ResolvePrefabName(GetAssigned(real));
        if (Plugin.DetailedLogging.Value) Plugin.Log.LogInfo($"[REMOVE->] prefab='{prefab}' amount={amount} count={count}");
        object res = InvokeWithdraw(real, amount);
        int moved = res == null ? 0 : Convert.ToInt32(res);
        if (moved != amount) {
            // Rollback is skipped when the drawer has no assigned name, because Deposit needs a
            // prefab.
            if (moved > 0 && !string.IsNullOrEmpty(prefab)) {
                try { InvokeDeposit(real, prefab, moved); } catch (Exception e) { Plugin.Log.LogError("[REMOVE] partial-withdraw rollback failed: " + Root(e)); }
            }
            SyncOne(real);
            throw new InvalidOperationException($"ItemDrawers API Remove: BetrValheim moved {moved}, expected {amount}.");
        }
        SyncOne(real);
        if (Plugin.DetailedLogging.Value) Plugin.Log.LogInfo($"[REMOVE<-] prefab='{prefab}' moved={moved} count={GetCount(real)}");
    }

    /// <summary>
    /// False when either side is empty. Otherwise equal ignoring case, or equal after stripping a
    /// leading '$' and every underscore. Example: "$item_Wood" matches "itemwood".
    /// </summary>
    internal static bool Matches(string left, string right) {
        if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right)) return false;
        if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase)) return true;
        string l = left.TrimStart('$').Replace("_", "");
        string r = right.TrimStart('$').Replace("_", "");
        return string.Equals(l, r, StringComparison.OrdinalIgnoreCase);
    }

    internal static string Describe(PropertyInfo p) => p == null ? "<missing>" : p.DeclaringType?.FullName + "." + p.Name + " : " + p.PropertyType.FullName;
    internal static string Describe(MethodInfo m) => m == null ? "<missing>" : m.DeclaringType?.FullName + "." + m.Name + "(" + string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name)) + ") -> " + m.ReturnType.Name;
    /// <summary>
    /// Unwraps nested TargetInvocationException from reflection calls so logs and messages show the
    /// underlying error.
    /// </summary>
    internal static string Root(Exception e) { while (e is TargetInvocationException tie && tie.InnerException != null) e = tie.InnerException; return e?.Message ?? "<unknown>"; }
    /// <summary>
    /// Compares by reference and hashes by object identity, for ByReal.
    /// </summary>
    sealed class ReferenceComparer : IEqualityComparer<object> { internal static readonly ReferenceComparer Instance = new(); public new bool Equals(object x, object y) => x == y; public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
}
