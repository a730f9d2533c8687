// Stand-in for the BetrValheim mod (BetrValheim.dll), which no registry serves: its storage drawer
// and its loading screen, with the members that the plugin binds by reflection. The loading
// images beside the assembly are blank placeholders.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BetrValheim.Drawers
{
    /// <summary>A drawer of fixed capacity holding one item, kept in its piece's ZDO.</summary>
    public class Drawer : MonoBehaviour
    {
        private const int Capacity = 100;
        private const string ItemKey = "betr_drawer_item";
        private const string CountKey = "betr_drawer_count";
        private ZNetView _nview;

        private void Awake() => _nview = GetComponentInParent<ZNetView>();

        private ZDO Zdo => _nview != null ? _nview.GetZDO() : null;
        public string ItemName => Zdo?.GetString(ItemKey, "") ?? "";
        public int Count => Zdo?.GetInt(CountKey, 0) ?? 0;
        public int FreeSpace => Capacity - Count;

        /// <summary>Stores what fits of the item and returns that count; an empty drawer takes a new item only when assign is set.</summary>
        public int Deposit(string item, int amount, bool assign)
        {
            var zdo = Zdo;
            if (zdo == null || amount <= 0 || string.IsNullOrEmpty(item)) return 0;
            if (ItemName.Length == 0 && assign) zdo.Set(ItemKey, item);
            if (ItemName != item) return 0;
            int moved = Math.Min(amount, FreeSpace);
            zdo.Set(CountKey, Count + moved);
            return moved;
        }

        /// <summary>Takes out what is held up to amount and returns that count; an emptied drawer forgets its item unless keepItem is set.</summary>
        public int Withdraw(int amount, bool keepItem)
        {
            var zdo = Zdo;
            if (zdo == null || amount <= 0) return 0;
            int moved = Math.Min(amount, Count);
            zdo.Set(CountKey, Count - moved);
            if (Count == 0 && !keepItem) zdo.Set(ItemKey, "");
            return moved;
        }
    }
}

namespace BetrValheim.UI
{
    /// <summary>The loading screen's background and logo, loaded from the images beside this assembly.</summary>
    public static class LoadingScreen
    {
        private static Sprite _backgroundSprite;
        private static Sprite _logoSprite;
        private static bool _missing;

        /// <summary>The image as a sprite named by its path, or null where the file is absent.</summary>
        private static Sprite Load(string folder, string file)
        {
            string path = Path.Combine(folder, file);
            return File.Exists(path) ? new Sprite { name = path } : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Build(Hud hud)
        {
            string folder = Path.GetDirectoryName(typeof(LoadingScreen).Assembly.Location);
            if (_backgroundSprite == null) _backgroundSprite = Load(folder, "loading_background.jpg");
            if (_logoSprite == null) _logoSprite = Load(folder, "loading_logo.png");
            _missing |= _backgroundSprite == null || _logoSprite == null;
        }
    }
}
