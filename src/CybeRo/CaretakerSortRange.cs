/*
 * Patches Solbero's CaretakerJob.Pursue, found by reflection, with a prefix, a postfix and a
 * finalizer. The prefix saves the caller's thread-static context. When stall sorting is enabled
 * and the job's chore is 1 or 2 with cargo remaining, it records Pursue's first argument as the
 * settler. The postfix keeps a per-job stall timer in a weak table and calls PutAway once the
 * settler is in range and either the route is blocked or Pursue reported success after 3 seconds
 * stalled. The postfix and finalizer both put the saved context back afterwards.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace CybeRo;

/// <summary>
/// Completes a deposit when the settler is already by the drawer but its planner waits for a new approach.
/// </summary>
internal static class CaretakerSortRange
{
    /// <summary>
    /// Covers instance and static, public and non-public members, so Solbero's private fields and
    /// methods resolve.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
    private static FieldInfo _chore, _remaining, _target;
    private static MethodInfo _putAway;
    private static PropertyInfo _ai;
    private static PropertyInfo _pathBlocked;
    /// <summary>
    /// Thread-static so one thread's Pursue never sees another thread's settler; Begin saves the
    /// previous value in __state so nested Pursue calls get the outer context back.
    /// </summary>
    [ThreadStatic] private static Context _active;
    /// <summary>
    /// Keyed by job instance, so a stall timer is dropped when its job is collected; it is also
    /// removed after a deposit or when nothing remains.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, StallState> Stalls = new();

    /// <summary>
    /// Returns false, leaving Pursue unpatched, when the Solbero assembly or any member below
    /// cannot be found.
    /// </summary>
    internal static bool Install(HarmonyLib.Harmony harmony)
    {
        // Returns null when the assembly is not loaded, and the ?. chain then leaves all three
        // types null.
        var solbero = System.AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => string.Equals(a.GetName().Name, "Solbero", System.StringComparison.OrdinalIgnoreCase));
        var job = solbero?.GetType("Solbero.Jobs.CaretakerJob", throwOnError: false);
        var controller = solbero?.GetType("Solbero.SettlerController", throwOnError: false);
        var ai = solbero?.GetType("Solbero.SettlerAI", throwOnError: false);
        if (job == null || controller == null || ai == null) return false;

        _chore = job.GetField("_chore", Any);
        _remaining = job.GetField("_remaining", Any);
        _target = job.GetField("_target", Any);
        _putAway = job.GetMethod("PutAway", Any);
        _ai = controller.GetProperty("Ai", Any);
        _pathBlocked = ai.GetProperty("PathBlocked", Any);
        var pursue = job.GetMethod("Pursue", Any);
        if (_chore == null || _remaining == null || _target == null || _putAway == null
            || _ai == null || _pathBlocked == null || pursue == null)
        {
            Plugin.Log.LogWarning("[Caretaker] Stalled-deposit patch could not bind to this Solbero version.");
            return false;
        }

        // Harmony skips the postfix when Pursue throws, so the finalizer is what restores _active
        // in that case; without an exception both run and restore the same value.
        harmony.Patch(pursue,
            prefix: new HarmonyMethod(typeof(CaretakerSortRange), nameof(Begin)),
            postfix: new HarmonyMethod(typeof(CaretakerSortRange), nameof(End)),
            finalizer: new HarmonyMethod(typeof(CaretakerSortRange), nameof(Finish)));
        Plugin.Log.LogInfo("[Caretaker] Sorting deposits after a blocked approach or 3 seconds stalled nearby.");
        return true;
    }

    private static void Begin(object __instance, object __0, out Context __state)
    {
        __state = _active;
        // Cleared before any check, so a disabled setting, null instance or read failure leaves no
        // context and End discards the stall state.
        _active = null;
        if (!Plugin.SortAfterStall.Value || __instance == null) return;
        try
        {
            // Convert.ToInt32 also accepts an enum-typed field; only chore 1 or 2 with a positive
            // remaining count qualifies.
            int chore = System.Convert.ToInt32(_chore.GetValue(__instance));
            if ((chore == 1 || chore == 2) && (int)_remaining.GetValue(__instance) > 0)
                _active = new Context { Settler = __0 as UnityEngine.Component };
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("[Caretaker] Stalled-deposit context failed: " + Bridge.Root(e));
        }
    }

    private static void End(object __instance, ref bool __result, Context __state)
    {
        try
        {
            // No context or nothing left to carry resets the stall, so the next qualifying Pursue
            // starts a fresh timer.
            if (_active?.Settler == null || (int)_remaining.GetValue(__instance) <= 0) { Stalls.Remove(__instance); return; }
            var target = _target.GetValue(__instance) as UnityEngine.GameObject;
            if (target == null || !target.activeInHierarchy) return;

            var settlerPosition = _active.Settler.transform.position;
            var state = Stalls.GetValue(__instance, _ => new StallState());
            // The anchor is updated only on reset, so slow drift builds up. A settler 0.3 from the
            // anchor keeps the timer; at 0.5 it restarts at the current time.
            if (state.Goal != target || UnityEngine.Vector3.Distance(state.Position, settlerPosition) > 0.4f)
            {
                state.Goal = target;
                state.Position = settlerPosition;
                state.Since = UnityEngine.Time.time;
            }

            const int caretaker = 2;
            bool caretakerChore = System.Convert.ToInt32(_chore.GetValue(__instance)) == caretaker;
            // Chore 2 uses 3.55 capped by the drawer reach rule; chore 1 uses a fixed 2.8.
            float range = caretakerChore ? DrawerMovementCompat.EffectiveDrawerReach(3.55f) : 2.8f;
            bool stalled = UnityEngine.Time.time - state.Since >= 3f;
            bool blocked = Blocked();
            // A blocked route deposits at once when in range; otherwise Pursue must have returned
            // true and 3 seconds must have passed. For example, true after 2 seconds not blocked
            // does nothing, and blocked at 0 seconds in range deposits.
            if ((__result || blocked) && (stalled || blocked) && InRange(_active.Settler, target, range))
            {
                _putAway.Invoke(__instance, new object[] { _active.Settler });
                __result = true;
                Stalls.Remove(__instance);
                Plugin.Log.LogInfo("[Caretaker] Deposited sorting cargo after " + (stalled ? "standing still" : "blocked route") + " near " + target.name);
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("[Caretaker] Stalled deposit failed: " + Bridge.Root(e));
        }
        finally
        {
            // Runs even if PutAway throws, so the caller's context is always restored here.
            _active = __state;
        }
    }

    private static System.Exception Finish(System.Exception __exception, Context __state)
    {
        _active = __state;
        // Returning the exception unchanged keeps Pursue's failure propagating; it is null when
        // Pursue succeeded.
        return __exception;
    }

    private static bool Blocked()
    {
        // Called only from End after _active.Settler was checked; a null Ai counts as not blocked.
        object ai = _ai.GetValue(_active.Settler, null);
        return ai != null && (bool)_pathBlocked.GetValue(ai, null);
    }

    private static bool InRange(UnityEngine.Component settler, UnityEngine.GameObject target, float range)
    {
        // Measures from 1.05 above the settler's position to the nearest point of each enabled,
        // solid collider, including those on inactive children.
        var origin = settler.transform.position + UnityEngine.Vector3.up * 1.05f;
        float distance = float.MaxValue;
        foreach (var collider in target.GetComponentsInChildren<UnityEngine.Collider>(true))
        {
            if (collider == null || !collider.enabled || collider.isTrigger) continue;
            distance = UnityEngine.Mathf.Min(distance, UnityEngine.Vector3.Distance(origin, collider.ClosestPoint(origin)));
        }
        // With no usable collider, the target's pivot position is used instead.
        if (distance == float.MaxValue) distance = UnityEngine.Vector3.Distance(origin, target.transform.position);
        return distance <= range;
    }

    private sealed class StallState
    {
        internal UnityEngine.GameObject Goal;
        internal UnityEngine.Vector3 Position;
        internal float Since;
    }

    private sealed class Context { internal UnityEngine.Component Settler; }
}
