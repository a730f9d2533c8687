// Stand-in for the Solbero settlers mod (Solbero.dll), which no registry serves: the caretaker job,
// settler movement, station claims and chest sorting rules, with the members that the plugin
// patches or reads. Settlers step straight to where they are sent; there is no path finding.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public class SettlerAI
    {
        public bool PathBlocked { get; set; }
    }

    public class SettlerController : MonoBehaviour
    {
        public SettlerAI Ai { get; } = new SettlerAI();
        public static float StorageReach { get; set; } = 2.5f;

        /// <summary>Walks straight toward the target until within reach.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Approach(GameObject target, float reach, bool run) => StepToward(target, reach);

        /// <summary>Stands the settler well inside storage reach of the target, as at a chest.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApproachStorage(GameObject target, bool run) => StepToward(target, StorageReach / 2f);

        private void StepToward(GameObject target, float distance)
        {
            if (Ai.PathBlocked) return;
            var offset = transform.position - target.transform.position;
            float length = Vector3.Distance(transform.position, target.transform.position);
            if (length > distance) transform.position = target.transform.position + offset * (distance / length);
        }
    }

    public static class ItemDrawerBridge
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanReach(SettlerController settler, GameObject drawer, float reach) =>
            Vector3.Distance(settler.transform.position, drawer.transform.position) <= reach;
    }

    public static class StationClaim
    {
        /// <summary>Claims the station for the claimant for lease seconds from now.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Renew(ZNetView station, ZDOID claimant, float lease)
        {
            var zdo = station.GetZDO();
            zdo.Set("inn_station_claim", claimant);
            zdo.Set("inn_station_claim_until", DateTime.UtcNow.Ticks + (long)(lease * TimeSpan.TicksPerSecond));
        }
    }

    /// <summary>Solbero's own chest rules: the item shared names and kinds a chest sorts, kept in its ZDO.</summary>
    public static class ChestSortRules
    {
        private static ZDO Zdo(Container chest) => chest != null ? chest.GetComponent<ZNetView>()?.GetZDO() : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsConfigured(Container chest) => Zdo(chest)?.GetBool("inn_sort_configured") ?? false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int KindsOf(Container chest) => (Zdo(chest)?.GetInt("inn_sort_kinds") ?? 0) | (Zdo(chest)?.GetInt("inn_chest_sort_kind") ?? 0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static HashSet<string> ReadItems(Container chest) =>
            new HashSet<string>((Zdo(chest)?.GetString("inn_sort_items") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Accepts(Container chest, string item) => IsConfigured(chest) && ReadItems(chest).Contains(item);

        /// <summary>0 for an item the chest lists, int.MaxValue for one it does not take.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Precision(Container chest, string item) => Accepts(chest, item) ? 0 : int.MaxValue;
    }
}

namespace Solbero.Jobs
{
    /// <summary>Carries a sorting load to its destination (_target): a drawer, filled through the ItemDrawers API.</summary>
    public class CaretakerJob
    {
        private const float DrawerReach = 3.55f;
        private readonly int _chore;
        private readonly GameObject _target;
        private readonly List<KeyValuePair<string, int>> _load = new List<KeyValuePair<string, int>>();
        private readonly Queue<KeyValuePair<string, int>> _otherChests = new Queue<KeyValuePair<string, int>>();
        private int _remaining;

        public CaretakerJob(int chore, GameObject target)
        {
            _chore = chore;
            _target = target;
        }

        public int Carried => _load.Sum(c => c.Value);

        /// <summary>Cargo picked up from the chest being sorted: carried, and still to deliver.</summary>
        public void Take(string prefab, int amount)
        {
            _load.Add(new KeyValuePair<string, int>(prefab, amount));
            _remaining += amount;
        }

        /// <summary>Cargo waiting in another chest, for TryCollectFromAnother.</summary>
        public void Offer(string prefab, int amount) => _otherChests.Enqueue(new KeyValuePair<string, int>(prefab, amount));

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TryCollectFromAnother()
        {
            if (_otherChests.Count > 0) _load.Add(_otherChests.Dequeue());
        }

        /// <summary>Walks toward the target; true once within reach of it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool Pursue(SettlerController settler)
        {
            settler.Approach(_target, DrawerReach, false);
            return ItemDrawerBridge.CanReach(settler, _target, DrawerReach);
        }

        /// <summary>Adds the load to the target drawer through the ItemDrawers API, found by its assembly name.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PutAway(SettlerController settler)
        {
            var drawerType = Type.GetType("API.ItemDrawers_API+Drawer, elraRio", true);
            var drawer = Activator.CreateInstance(drawerType, _target.GetComponent<ZNetView>());
            foreach (var cargo in _load) drawerType.GetMethod("Add").Invoke(drawer, new object[] { cargo.Value, 1 });
            _load.Clear();
            _remaining = 0;
        }
    }
}
