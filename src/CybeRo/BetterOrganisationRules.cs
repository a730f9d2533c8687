/*
 * Answers Solbero's chest-rule queries (configured, kinds, item list, accepts, precision) from
 * Better Organisation's per-container config, which is reached entirely through reflection. Bind
 * must run first to locate BO's types and members. Install then patches the Solbero methods with
 * prefixes, and only does so after a successful Bind. Each prefix calls TryGetAccepted, which
 * reads or builds a RuleCache per ZNetView holding the shared item names the chest's BO rules
 * accept. Refresh rescans containers, rebuilds stale caches, prunes vanished views, and as owner
 * rewrites Solbero keys on flagged ZDOs from their backups. Chests with no BO rule fall through to
 * Solbero's own logic.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CybeRo;

// Solbero's chest-rule queries are answered from Better Organisation's
// category and per-item include/exclude rules, read live through BO's API.
// No extra rule list is written to chests.  A one-time owner migration
// removes any old Solbero mirror left by the previous bridge.
internal static class BetterOrganisationRules
{
    /// <summary>
    /// Covers public or private, static or instance members, so BO members match whatever their
    /// visibility.
    /// </summary>
    private const BindingFlags Any =
        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    /// <summary>
    /// ZDO flag marking a chest that carries backups of its Solbero keys; Restore clears it after
    /// rewriting those keys.
    /// </summary>
    private const string MirrorKey = "pho_bo_inn_mirror";
    /// <summary>
    /// Each backup key supplies the value Restore writes back to one Solbero key.
    /// </summary>
    private const string BackupConfiguredKey = "pho_bo_inn_b_cfg";
    private const string BackupKindsKey = "pho_bo_inn_b_kinds";
    private const string BackupItemsKey = "pho_bo_inn_b_items";
    private const string BackupLegacyKindKey = "pho_bo_inn_b_legacy";

    /// <summary>
    /// Reflection handles filled by Bind. Any of them may stay null when BO lacks that member; only
    /// the five checked at the end of Bind are required.
    /// </summary>
    private static Assembly _assembly;
    private static Type _storeType;
    private static Type _configType;
    private static Type _categoryServiceType;
    private static Type _categoryType;
    private static Type _groupType;

    /// <summary>
    /// _getConfig and _getCategory are invoked as static methods with a null target; the handles
    /// below act on a BO config, category or group instance.
    /// </summary>
    private static MethodInfo _getConfig;
    private static MethodInfo _getCategory;
    private static PropertyInfo _hasLinks, _links;
    private static PropertyInfo _includeItems, _excludeItems;
    private static PropertyInfo _acceptsEverything, _acceptsStash;
    private static MethodInfo _isLinkedCategory, _isLinkedGroup;
    private static PropertyInfo _categoryGroup, _categoryId, _groupId;
    private static MethodInfo _serializeConfig;

    /// <summary>
    /// Bind sets _bound and Install sets _installed; TryGetAccepted and Refresh need both. The two
    /// _reported flags make each failure log at most once.
    /// </summary>
    private static bool _bound;
    private static bool _reportedUnavailable;
    private static bool _installed;
    private static bool _reportedMissing;

    /// <summary>
    /// Cached answer for one chest. Signature detects config changes, HasAnyRule decides whether BO
    /// takes over, and Accepted holds shared item names.
    /// </summary>
    private sealed class RuleCache
    {
        internal string Signature;
        internal bool HasAnyRule;
        internal HashSet<string> Accepted;
    }

    /// <summary>
    /// Rules read from one BO config. AcceptsStash defaults to true, so a config without that
    /// property does not refuse everything.
    /// </summary>
    private sealed class RuleSnapshot
    {
        internal readonly HashSet<string> Include =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> Exclude =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal bool HasLinks;
        internal bool AcceptsEverything;
        internal bool AcceptsStash = true;

        /// <summary>
        /// The default snapshot (no links, not everything, stash accepted, both lists empty) has no
        /// rule, so Solbero stays in charge of such a chest.
        /// </summary>
        internal bool HasAnyRule => HasLinks || AcceptsEverything || !AcceptsStash ||
                                    Include.Count > 0 || Exclude.Count > 0;
    }

    /// <summary>
    /// Keyed by ZNetView instance ID. Entries are reused by TryGetAccepted until Refresh rebuilds
    /// or drops them.
    /// </summary>
    private static readonly Dictionary<int, RuleCache> RuleCaches =
        new Dictionary<int, RuleCache>();

    /// <summary>
    /// Last rule-chest count logged by Refresh. The count is never negative, so the initial -1
    /// makes the first Refresh log a summary.
    /// </summary>
    private static int _lastActive = -1;

    internal static bool IsAvailable => _bound;

    /// <summary>
    /// Returns false when Bind failed or Solbero's expected methods are absent. After a successful
    /// install, later calls return true without patching again.
    /// </summary>
    internal static bool Install(Harmony harmony)
    {
        if (!_bound) return false;
        if (_installed) return true;

        var solbero = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => string.Equals(a.GetName().Name,
                "Solbero", StringComparison.OrdinalIgnoreCase));
        // Passing false makes GetType return null rather than throw when the type is absent.
        Type chestRules = solbero?.GetType("Solbero.ChestSortRules", false);
        if (chestRules == null) return false;

        const BindingFlags staticAny =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        // These parameter arrays select exact overloads: one Container, or a Container plus an
        // item name.
        Type[] one = { typeof(Container) };
        Type[] two = { typeof(Container), typeof(string) };
        MethodInfo configured = chestRules.GetMethod("IsConfigured", staticAny, null, one, null);
        MethodInfo kinds = chestRules.GetMethod("KindsOf", staticAny, null, one, null);
        MethodInfo items = chestRules.GetMethod("ReadItems", staticAny, null, one, null);
        MethodInfo accepts = chestRules.GetMethod("Accepts", staticAny, null, two, null);
        MethodInfo precision = chestRules.GetMethod("Precision", staticAny, null, two, null);

        // Return types are checked too, because each prefix declares a ref __result of exactly
        // that type.
        if (configured == null || configured.ReturnType != typeof(bool) ||
            kinds == null || kinds.ReturnType != typeof(int) ||
            items == null || items.ReturnType != typeof(HashSet<string>) ||
            accepts == null || accepts.ReturnType != typeof(bool) ||
            precision == null || precision.ReturnType != typeof(int))
        {
            if (!_reportedMissing)
            {
                _reportedMissing = true;
                Plugin.Log.LogError(
                    "[BO] Solbero chest rule methods changed; local BO matching is unavailable.");
            }
            return false;
        }

        harmony.Patch(configured, prefix: new HarmonyMethod(
            typeof(BetterOrganisationRules), nameof(ConfiguredPrefix)));
        harmony.Patch(kinds, prefix: new HarmonyMethod(
            typeof(BetterOrganisationRules), nameof(KindsPrefix)));
        harmony.Patch(items, prefix: new HarmonyMethod(
            typeof(BetterOrganisationRules), nameof(ItemsPrefix)));
        harmony.Patch(accepts, prefix: new HarmonyMethod(
            typeof(BetterOrganisationRules), nameof(AcceptsPrefix)));
        harmony.Patch(precision, prefix: new HarmonyMethod(
            typeof(BetterOrganisationRules), nameof(PrecisionPrefix)));

        _installed = true;
        Plugin.Log.LogInfo(
            "[BO] Solbero now reads BO category/item rules locally; no extra rule list is written to chests.");
        return true;
    }

    /// <summary>
    /// Harmony prefixes return false to skip the Solbero method and use __result. They return
    /// true to leave it untouched. __0 and __1 are Harmony's positional argument names.
    /// </summary>
    private static bool ConfiguredPrefix(Container __0, ref bool __result)
    {
        // A chest with BO rules reports as configured even when Solbero holds no entries for it.
        if (!TryGetAccepted(__0, out _)) return true;
        __result = true;
        return false;
    }

    private static bool KindsPrefix(Container __0, ref int __result)
    {
        if (!TryGetAccepted(__0, out _)) return true;
        // BO supplies the shared-item destination directly, so no Solbero
        // mode bits are reported for this container.
        __result = 0;
        return false;
    }

    private static bool ItemsPrefix(Container __0, ref HashSet<string> __result)
    {
        if (!TryGetAccepted(__0, out var accepted)) return true;
        // While BetterOrganisationChestPanelCompat.InPanelRead is set, BO's accepted names are
        // withheld and only the placeholder is returned.
        if (BetterOrganisationChestPanelCompat.InPanelRead)
        {
            // A sentinel only marks the chest as configured; it is not a
            // content list.
            __result = new HashSet<string>(StringComparer.Ordinal)
            {
                "__pho_bo_managed__"
            };
            return false;
        }

        // Always supply a fresh collection so the surrounding native method cannot
        // accidentally retain or expose the cached BO result.
        __result = new HashSet<string>(accepted, StringComparer.Ordinal);
        return false;
    }

    private static bool AcceptsPrefix(Container __0, string __1, ref bool __result)
    {
        if (!TryGetAccepted(__0, out var accepted)) return true;
        // Null or empty names are never accepted. Matching is case-sensitive, because the Accepted
        // set uses an ordinal comparer.
        __result = !string.IsNullOrEmpty(__1) && accepted.Contains(__1);
        return false;
    }

    private static bool PrecisionPrefix(Container __0, string __1, ref int __result)
    {
        // Results are 0 for an accepted item, and int.MaxValue for an unaccepted one or when
        // Bridge.MatchingDrawerBeforeBo is true for this chest and item.
        if (!TryGetAccepted(__0, out var accepted)) return true;
        if (string.IsNullOrEmpty(__1) || !accepted.Contains(__1))
            __result = int.MaxValue;
        else if (Bridge.MatchingDrawerBeforeBo(__0, __1))
            __result = int.MaxValue; // a local marked drawer beats BO chests
        else
            __result = 0;
        return false;
    }

    /// <summary>
    /// May build the chest's cache as a side effect of the check.
    /// </summary>
    internal static bool IsManaged(Container container) => TryGetAccepted(container, out _);

    private static bool TryGetAccepted(Container container, out HashSet<string> accepted)
    {
        accepted = null;
        // ObjectDB must be loaded, because building the accepted set scans its item prefabs.
        if (!_installed || !_bound || ObjectDB.instance == null || container == null)
            return false;

        ZNetView view = GetContainerView(container);
        if (view == null || !view.IsValid() || view.GetZDO() == null)
            return false;

        // On a cache hit the signature is not rechecked, so a config edit is picked up only when
        // Refresh next calls RefreshCache.
        int viewId = view.GetInstanceID();
        if (!RuleCaches.TryGetValue(viewId, out var cached))
            cached = RefreshCache(container, view);
        // Chests without BO rules, or whose config cannot be read, return false. The prefixes then
        // let Solbero's own rules run.
        if (cached == null || !cached.HasAnyRule)
            return false;

        // This hands out the cached set itself, which callers must not modify; ItemsPrefix copies
        // it for that reason.
        accepted = cached.Accepted;
        return true;
    }

    internal static void Bind()
    {
        // BO is located by its assembly name ChestCategories. Each type is looked up by full name
        // first, with a fallback to a simple-name search over the types that can load.
        _assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a =>
            string.Equals(a.GetName().Name, "ChestCategories", StringComparison.OrdinalIgnoreCase));
        if (_assembly == null)
        {
            Plugin.Log.LogInfo("[BO] Better Organisation not loaded; Solbero chest rules are untouched.");
            return;
        }

        _storeType = _assembly.GetType("ChestCategories.Chests.ChestConfigStore", false) ??
                     SafeTypes(_assembly).FirstOrDefault(t => t.Name == "ChestConfigStore");
        _configType = _assembly.GetType("ChestCategories.Chests.ChestConfig", false) ??
                      SafeTypes(_assembly).FirstOrDefault(t => t.Name == "ChestConfig");
        _categoryServiceType = _assembly.GetType("ChestCategories.Categories.CategoryService", false) ??
                               SafeTypes(_assembly).FirstOrDefault(t => t.Name == "CategoryService");
        _categoryType = _assembly.GetType("ChestCategories.Categories.Category", false) ??
                        SafeTypes(_assembly).FirstOrDefault(t => t.Name == "Category");
        _groupType = _assembly.GetType("ChestCategories.Categories.CategoryGroup", false) ??
                     SafeTypes(_assembly).FirstOrDefault(t => t.Name == "CategoryGroup");

        // Chooses a static Get with one parameter whose type is Container or derives from it;
        // GetCategory is chosen the same way for ItemData.
        _getConfig = _storeType?.GetMethods(Any).FirstOrDefault(m =>
            m.Name == "Get" && m.IsStatic && m.GetParameters().Length == 1 &&
            typeof(Container).IsAssignableFrom(m.GetParameters()[0].ParameterType));
        _getCategory = _categoryServiceType?.GetMethods(Any).FirstOrDefault(m =>
            m.Name == "GetCategory" && m.IsStatic && m.GetParameters().Length == 1 &&
            typeof(ItemDrop.ItemData).IsAssignableFrom(m.GetParameters()[0].ParameterType));

        if (_configType != null)
        {
            _hasLinks = _configType.GetProperty("HasLinks", Any);
            _links = _configType.GetProperty("Links", Any);
            _includeItems = _configType.GetProperty("IncludeItems", Any);
            _excludeItems = _configType.GetProperty("ExcludeItems", Any);
            _acceptsEverything = _configType.GetProperty("AcceptsEverything", Any);
            _acceptsStash = _configType.GetProperty("AcceptsStash", Any);
            _serializeConfig = _configType.GetMethod("Serialize", Any, null, Type.EmptyTypes, null);
            // The IsLinked overloads are told apart by parameter type, so each one needs its BO
            // type resolved first.
            if (_categoryType != null)
                _isLinkedCategory = _configType.GetMethod("IsLinked", Any, null, new[] { _categoryType }, null);
            if (_groupType != null)
                _isLinkedGroup = _configType.GetMethod("IsLinked", Any, null, new[] { _groupType }, null);
        }
        _categoryGroup = _categoryType?.GetProperty("Group", Any);
        _categoryId = _categoryType?.GetProperty("Id", Any);
        _groupId = _groupType?.GetProperty("Id", Any);

        // Only these are required. Links, the accept flags, the IsLinked overloads and the ids are
        // optional; when any is missing, ReadRules and MatchesLinkedCategory fall back to defaults
        // or false.
        _bound =
            _getConfig != null &&
            _getCategory != null &&
            _configType != null &&
            _includeItems != null &&
            _excludeItems != null;
        if (!_bound)
        {
            Plugin.Log.LogWarning(
                "[BO] Better Organisation 1.0.0 was found but its chest-rule API could not be bound; Solbero chest rules are untouched.");
            return;
        }

        Plugin.Log.LogInfo("[BO] Bound Better Organisation ChestConfigStore.Get(Container) and CategoryService.GetCategory(ItemData).");
        Plugin.Log.LogInfo("[BO] BO categories and per-item include/exclude rules override Solbero chest destinations whenever that BO chest has rules.");
    }

    internal static void Refresh(bool forceSummary)
    {
        // Logs a summary when forced, when the rule-chest count changed, or when any mirror was
        // restored.
        if (!_installed || !_bound || ObjectDB.instance == null) return;
        Container[] containers;
        // FindObjectsOfTypeAll also returns inactive objects and assets, which is why the scene
        // and active checks below exist.
        try { containers = Resources.FindObjectsOfTypeAll<Container>(); }
        catch (Exception e)
        {
            if (!_reportedUnavailable)
            {
                _reportedUnavailable = true;
                Plugin.Log.LogWarning("[BO] container scan failed: " + Bridge.Root(e));
            }
            return;
        }

        int restored = 0, active = 0;
        foreach (var c in containers)
        {
            if (c == null || c.gameObject == null) continue;
            // Inactive chests skipped here keep their cache entries as long as the scan still
            // finds them.
            if (!c.gameObject.scene.IsValid() || !c.gameObject.activeInHierarchy) continue;
            ZNetView view = GetContainerView(c);
            if (view == null || !view.IsValid() || view.GetZDO() == null) continue;

            RuleCache cached = RefreshCache(c, view);
            if (cached != null && cached.HasAnyRule) active++;

            // Only an owner may erase the old copied Solbero rules.
            if (view.IsOwner() && Restore(view.GetZDO())) restored++;
        }

        // IDs come from every container found, including those skipped above, so only caches of
        // vanished views are removed. ToArray copies the keys first, because the dictionary can't
        // be changed while it is being enumerated.
        var liveIds = new HashSet<int>(containers
            .Select(GetContainerView)
            .Where(view => view != null)
            .Select(view => view.GetInstanceID()));
        foreach (int id in RuleCaches.Keys.Where(id => !liveIds.Contains(id)).ToArray())
            RuleCaches.Remove(id);

        if (forceSummary || active != _lastActive || restored > 0)
        {
            _lastActive = active;
            Plugin.Log.LogInfo("[BO] localRuleChests=" + active + " oldMirrorsRestored=" + restored);
        }
    }

    private static RuleCache RefreshCache(Container container, ZNetView view)
    {
        object config;
        // When BO's Get throws or returns null, the result is null, and TryGetAccepted treats that
        // like a chest with no rules.
        try { config = _getConfig.Invoke(null, new object[] { container }); }
        catch { return null; }
        if (config == null) return null;

        RuleSnapshot rules = ReadRules(config);
        string signature = ConfigSignature(config, rules);
        int viewId = view.GetInstanceID();
        // For example, adding a prefab to IncludeItems changes the serialized config, so the
        // signature differs and the set is rebuilt. An unchanged config returns the same cache
        // object.
        if (RuleCaches.TryGetValue(viewId, out var cached) &&
            cached.Signature == signature && cached.HasAnyRule == rules.HasAnyRule)
            return cached;

        cached = new RuleCache
        {
            Signature = signature,
            HasAnyRule = rules.HasAnyRule,
            Accepted = rules.HasAnyRule
                ? BuildAcceptedSharedNames(config, rules)
                : new HashSet<string>(StringComparer.Ordinal)
        };
        RuleCaches[viewId] = cached;
        return cached;
    }

    internal static void RestoreAll()
    {
        // Unlike Refresh, this needs only Bind, not Install, and it ignores scene and active
        // state. Any exception ends the loop silently.
        if (!_bound) return;
        RuleCaches.Clear();
        try
        {
            foreach (var c in Resources.FindObjectsOfTypeAll<Container>())
            {
                ZNetView view = GetContainerView(c);
                if (view == null || !view.IsValid()) continue;
                ZDO zdo = view.GetZDO();
                if (zdo != null && view.IsOwner()) Restore(zdo);
            }
        }
        catch { /* best effort */ }
    }

    private static ZNetView GetContainerView(Container container)
    {
        return container != null ? container.GetComponent<ZNetView>() : null;
    }

    private static RuleSnapshot ReadRules(object config)
    {
        var rules = new RuleSnapshot();
        try
        {
            // Links count as a rule if either the HasLinks flag is set or the Links collection has
            // at least one element.
            rules.HasLinks = ReadBool(_hasLinks, config, false) ||
                             CollectionHasAny(_links?.GetValue(config, null));
            rules.AcceptsEverything = ReadBool(_acceptsEverything, config, false);
            rules.AcceptsStash = ReadBool(_acceptsStash, config, true);
            CopyStrings(_includeItems?.GetValue(config, null), rules.Include);
            CopyStrings(_excludeItems?.GetValue(config, null), rules.Exclude);
        }
        catch (Exception e) { Plugin.Log.LogWarning("[BO] rule read failed: " + Bridge.Root(e)); }
        return rules;
    }

    private static string ConfigSignature(object config, RuleSnapshot rules)
    {
        try
        {
            // BO's own Serialize output is preferred. Either form appends the ObjectDB item count,
            // so the accepted set is rebuilt when the item database changes size.
            if (_serializeConfig != null)
            {
                object serialized = _serializeConfig.Invoke(config, null);
                if (serialized != null) return serialized + "#odb=" + (ObjectDB.instance?.m_items?.Count ?? 0);
            }
        }
        catch { /* fall back to the explicit field signature below */ }

        // The fallback sorts both lists so equal rules give equal text whatever the set order. For
        // example, no links, everything off, stash on, include {Wood} and 500 items give
        // "L0;A0;S1;I=Wood;E=;ODB=500".
        return (rules.HasLinks ? "L1" : "L0") + ";" +
               (rules.AcceptsEverything ? "A1" : "A0") + ";" +
               (rules.AcceptsStash ? "S1" : "S0") + ";I=" +
               string.Join(",", rules.Include.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) + ";E=" +
               string.Join(",", rules.Exclude.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) +
               ";ODB=" + (ObjectDB.instance?.m_items?.Count ?? 0);
    }

    /// <summary>
    /// Rules are keyed by prefab name, but the result holds shared names because Solbero queries
    /// by shared name. Order: refusing stash accepts nothing, exclude beats include, and include
    /// beats categories. Prefabs that share a shared name merge: if any one of them is accepted,
    /// the name is accepted.
    /// </summary>
    private static HashSet<string> BuildAcceptedSharedNames(object config, RuleSnapshot rules)
    {
        // Shared names are compared ordinally here, while the prefab lookups in Include and
        // Exclude are case-insensitive through the snapshot's sets.
        var accepted = new HashSet<string>(StringComparer.Ordinal);
        if (!rules.AcceptsStash) return accepted;

        foreach (var prefab in ObjectDB.instance.m_items)
        {
            if (prefab == null) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>()?.m_itemData;
            if (item?.m_shared == null) continue;

            string prefabName = prefab.name;
            string sharedName = item.m_shared.m_name;
            if (string.IsNullOrEmpty(sharedName)) continue;
            // Exclusion is tested before inclusion, so a prefab listed in both lists is not added
            // by this prefab. Another prefab with the same shared name can still add that name.
            if (rules.Exclude.Contains(prefabName)) continue;

            if (rules.Include.Contains(prefabName))
            {
                accepted.Add(sharedName);
                continue;
            }

            // The reflective category lookup runs only when neither list names the prefab and
            // AcceptsEverything is false.
            if (rules.AcceptsEverything || MatchesLinkedCategory(config, item))
                accepted.Add(sharedName);
        }
        return accepted;
    }

    private static bool MatchesLinkedCategory(object config, ItemDrop.ItemData item)
    {
        // Checks three ways in order: IsLinked(category), IsLinked(group), then Links holding "*",
        // the category id or the group id, compared case-insensitively. A missing category or
        // helper yields false.
        if (config == null || item == null || _getCategory == null) return false;
        object category;
        try { category = _getCategory.Invoke(null, new object[] { item }); }
        catch { return false; }
        if (category == null) return false;

        try
        {
            if (_isLinkedCategory != null && Convert.ToBoolean(_isLinkedCategory.Invoke(config, new[] { category })))
                return true;

            object group = _categoryGroup?.GetValue(category, null);
            if (group != null && _isLinkedGroup != null && Convert.ToBoolean(_isLinkedGroup.Invoke(config, new[] { group })))
                return true;

            object links = _links?.GetValue(config, null);
            if (links != null)
            {
                string categoryId = _categoryId?.GetValue(category, null) as string;
                string groupId = group != null ? _groupId?.GetValue(group, null) as string : null;
                if (ContainsString(links, "*") || ContainsString(links, categoryId) || ContainsString(links, groupId))
                    return true;
            }
        }
        catch { /* if BO changes this helper shape, fail closed for this item */ }

        return false;
    }

    private static bool Restore(ZDO zdo)
    {
        // Only chests flagged with MirrorKey carry backups. Their Solbero keys are rewritten
        // from the backup keys.
        if (zdo == null || !zdo.GetBool(MirrorKey, false)) return false;
        // Missing backups read as false, 0 and the default string, and those values are written
        // into the Solbero keys.
        SetBoolIfDifferent(zdo, "inn_sort_configured", zdo.GetBool(BackupConfiguredKey, false));
        SetIntIfDifferent(zdo, "inn_sort_kinds", zdo.GetInt(BackupKindsKey, 0));
        SetStringIfDifferent(zdo, "inn_sort_items", zdo.GetString(BackupItemsKey, string.Empty));
        SetIntIfDifferent(zdo, "inn_chest_sort_kind", zdo.GetInt(BackupLegacyKindKey, 0));
        SetBoolIfDifferent(zdo, MirrorKey, false);
        return true;
    }

    private static void SetBoolIfDifferent(ZDO zdo, string key, bool value)
    {
        // The default is the opposite of value, so an absent key always reads as different and
        // gets written. For example, with value true, a missing key reads false and true is
        // written.
        if (zdo.GetBool(key, !value) != value) zdo.Set(key, value);
    }

    private static void SetIntIfDifferent(ZDO zdo, string key, int value)
    {
        // The int.MinValue default makes a missing key count as different, unless the wanted value
        // is itself int.MinValue.
        if (zdo.GetInt(key, int.MinValue) != value) zdo.Set(key, value);
    }

    private static void SetStringIfDifferent(ZDO zdo, string key, string value)
    {
        // A missing key reads as null, which differs from any non-null value, so the key gets
        // written.
        if (zdo.GetString(key, null) != value) zdo.Set(key, value);
    }

    private static bool ReadBool(PropertyInfo p, object instance, bool fallback)
    {
        // A null property, a null value or a failed conversion all give the fallback.
        try
        {
            object value = p?.GetValue(instance, null);
            return value == null ? fallback : Convert.ToBoolean(value);
        }
        catch { return fallback; }
    }

    private static void CopyStrings(object collection, HashSet<string> into)
    {
        // Non-enumerable values are ignored, and only non-empty string entries are copied;
        // duplicates collapse in the target set.
        if (collection == null) return;
        if (!(collection is IEnumerable enumerable)) return;
        foreach (object o in enumerable)
            if (o is string s && s.Length > 0) into.Add(s);
    }

    private static bool CollectionHasAny(object collection)
    {
        if (collection == null) return false;
        if (!(collection is IEnumerable enumerable)) return false;
        // Only the first element is requested, so large collections are not walked, and the
        // enumerator is disposed when it supports that.
        IEnumerator e = enumerable.GetEnumerator();
        try { return e.MoveNext(); }
        finally { (e as IDisposable)?.Dispose(); }
    }

    private static bool ContainsString(object collection, string wanted)
    {
        // A null or empty wanted value never matches, so a missing category or group id cannot
        // match a link.
        if (collection == null || string.IsNullOrEmpty(wanted)) return false;
        if (!(collection is IEnumerable enumerable)) return false;
        foreach (object o in enumerable)
            if (string.Equals(o as string, wanted, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static Type[] SafeTypes(Assembly a)
    {
        // GetTypes throws ReflectionTypeLoadException when some types fail to load; the types that
        // did load are kept, and any other failure gives an empty array.
        try { return a.GetTypes(); }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.Where(t => t != null).ToArray();
        }
        catch { return Array.Empty<Type>(); }
    }
}
