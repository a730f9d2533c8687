/*
 * Patches Solbero's SettlerController.Approach(GameObject, float, bool) and
 * ItemDrawerBridge.CanReach, both found by reflection. When the chest-approach setting is on,
 * Approach toward an object with an elraRio.DrawerComponent on itself, a parent or a child is sent
 * to ApproachStorage instead. CanReach's float argument is then capped at
 * SettlerController.StorageReach. EffectiveDrawerReach applies the same cap for
 * CaretakerSortRange. A thread-static depth counter lets any Approach made during ApproachStorage
 * on the same thread run Solbero's original code.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CybeRo;

/// <summary>
/// Gives drawers the same storage-reach and standing-position rules as Solbero chests.
/// Falls back to Solbero's normal drawer approach if the chest approach cannot be used.
/// </summary>
internal static class DrawerMovementCompat
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
    /// <summary>
    /// Set only after both patches are applied, so later Install calls return true without patching
    /// twice.
    /// </summary>
    private static bool _installed;
    /// <summary>
    /// Keeps repeated failed Install calls to a single warning.
    /// </summary>
    private static bool _reportedMissing;
    private static MethodInfo _approachStorage;
    private static PropertyInfo _storageReach;
    [ThreadStatic] private static int _insideApproachStorage;

    internal static bool Install(Harmony harmony)
    {
        if (_installed) return true;
        var solbero = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => string.Equals(a.GetName().Name, "Solbero", StringComparison.OrdinalIgnoreCase));
        var controller = solbero?.GetType("Solbero.SettlerController", throwOnError: false);
        var bridge = solbero?.GetType("Solbero.ItemDrawerBridge", throwOnError: false);
        if (controller == null || bridge == null) return false;

        // Exact parameter types pick this one overload; other Approach overloads stay unpatched.
        var approach = controller.GetMethod("Approach", Any, null,
            new[] { typeof(GameObject), typeof(float), typeof(bool) }, null);
        _approachStorage = controller.GetMethod("ApproachStorage", Any, null,
            new[] { typeof(GameObject), typeof(bool) }, null);
        _storageReach = controller.GetProperty("StorageReach", Any);
        // The second parameter may be any type; the name, bool return, controller first and float
        // third must all match.
        var canReach = bridge.GetMethods(Any).FirstOrDefault(m =>
        {
            if (m.Name != "CanReach" || m.ReturnType != typeof(bool)) return false;
            var parameters = m.GetParameters();
            return parameters.Length == 3 && parameters[0].ParameterType == controller && parameters[2].ParameterType == typeof(float);
        });
        if (approach == null || _approachStorage == null || _storageReach == null || canReach == null)
        {
            if (!_reportedMissing)
            {
                _reportedMissing = true;
                Plugin.Log.LogWarning("[Drawer Movement] Solbero storage movement binding incomplete; "
                    + $"Approach={approach != null} ApproachStorage={_approachStorage != null} "
                    + $"StorageReach={_storageReach != null} CanReach={canReach != null}.");
            }
            // _installed stays false, so a later Install can retry the binding.
            return false;
        }

        harmony.Patch(approach, prefix: new HarmonyMethod(typeof(DrawerMovementCompat), nameof(ApproachPrefix)));
        harmony.Patch(canReach, prefix: new HarmonyMethod(typeof(DrawerMovementCompat), nameof(CanReachPrefix)));
        _installed = true;
        Plugin.Log.LogInfo("[Drawer Movement] Drawers now use Solbero StorageReach and the same standing-position search as chests.");
        return true;
    }

    internal static float EffectiveDrawerReach(float originalReach)
    {
        if (Plugin.DrawerUseChestApproach == null || !Plugin.DrawerUseChestApproach.Value) return originalReach;
        float storageReach = ReadStorageReach();
        // The reach can only shrink. With an original reach of 3.55, a StorageReach of 2.5 gives
        // 2.5, a StorageReach of 5 keeps 3.55, and an unreadable value (-1) keeps 3.55.
        return storageReach > 0f ? Mathf.Min(originalReach, storageReach) : originalReach;
    }

    private static float ReadStorageReach()
    {
        try
        {
            // -1 marks missing, null or failed reads. GetValue(null) works only for a static
            // property; anything thrown is caught and also gives -1.
            if (_storageReach == null) return -1f;
            object value = _storageReach.GetValue(null, null);
            return value == null ? -1f : Convert.ToSingle(value);
        }
        catch { return -1f; }
    }

    /// <summary>
    /// Rewrites CanReach's third argument in place before the original method reads it.
    /// </summary>
    private static void CanReachPrefix(ref float __2) => __2 = EffectiveDrawerReach(__2);

    private static bool ApproachPrefix(object __instance, GameObject __0, bool __2)
    {
        // Returning true lets Solbero's own Approach run; that happens when the setting is off,
        // the input is null, there is re-entry or the target is not a drawer.
        if (Plugin.DrawerUseChestApproach == null || !Plugin.DrawerUseChestApproach.Value
            || __instance == null || __0 == null || _approachStorage == null || _insideApproachStorage > 0
            || !IsBridgedDrawer(__0))
            return true;
        try
        {
            // Raised before Invoke and lowered in finally, so the count stays balanced even when
            // ApproachStorage throws.
            _insideApproachStorage++;
            _approachStorage.Invoke(__instance, new object[] { __0, __2 });
            // Skips Solbero's direct approach because the chest-style approach already ran; the
            // float reach argument is not passed on.
            return false;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Drawer Movement] Chest-style drawer approach failed; using Solbero's direct approach: " + Bridge.Root(e));
            // Returning true after a failure lets the original Approach handle this call.
            return true;
        }
        finally { _insideApproachStorage--; }
    }

    private static bool IsBridgedDrawer(GameObject target)
    {
        if (target == null) return false;
        // Checks the object, its parents and its children, including inactive children.
        return target.GetComponent<elraRio.DrawerComponent>() != null
            || target.GetComponentInParent<elraRio.DrawerComponent>() != null
            || target.GetComponentInChildren<elraRio.DrawerComponent>(true) != null;
    }
}
