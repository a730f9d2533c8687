// Stand-in for Solbero's Shift+E chest panel (part of the Solbero stand-in): built in code from the
// UI stand-ins, with the fields and methods that the plugin binds. There is no layout engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Solbero
{
    /// <summary>A column of intake controls, the material picker (its rows in the grid) and slack.</summary>
    public class ChestSortPanel : MonoBehaviour
    {
        private Container _container;
        private RectTransform _column, _picking, _grid;
        private List<string> _choices = new List<string>();
        private Text _origin, _mineHelp;
        private Button _byHand;
        private LayoutElement _slack;
        private bool _remeasure;

        private void Awake()
        {
            _column = Child("Column", transform);
            _origin = Child("Origin", _column).gameObject.AddComponent<Text>();
            _origin.text = "Items sorted into this chest";
            _mineHelp = Child("MineHelp", _column).gameObject.AddComponent<Text>();
            _mineHelp.text = "Only items that I carry";
            _byHand = Child("ByHand", _column).gameObject.AddComponent<Button>();
            Child("Label", _byHand.transform).gameObject.AddComponent<Text>().text = "Sort by hand";
            _picking = Child("Picking", _column);
            _grid = Child("Grid", _picking);
            _slack = Child("Slack", _column).gameObject.AddComponent<LayoutElement>();
            gameObject.SetActive(false);
        }

        private static RectTransform Child(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(Container container)
        {
            _container = container;
            gameObject.SetActive(true);
            Refresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh()
        {
            Populate(BuildChoices(_container, ""));
            Remeasure();
        }

        /// <summary>The shared names of the items whose name holds the search text, those the chest sorts first.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<string> BuildChoices(Container chest, string search)
        {
            var sorted = ChestSortRules.ReadItems(chest);
            return ObjectDB.instance.m_items
                .Select(p => p.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name)
                .Where(n => !string.IsNullOrEmpty(n) && n.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(n => sorted.Contains(n) ? 0 : 1)
                .ToList();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Populate(List<string> choices)
        {
            for (int i = _grid.childCount - 1; i >= 0; i--) Destroy(_grid.GetChild(i).gameObject);
            _choices = choices;
            foreach (var choice in choices) Child(choice, _grid).gameObject.AddComponent<Text>().text = choice;
            _remeasure = true;
        }

        private void Remeasure()
        {
            if (_remeasure) Resize();
            _remeasure = false;
        }

        /// <summary>The layout is the engine's, which this stand-in does not have.</summary>
        private void Resize() { }

        public void Close()
        {
            gameObject.SetActive(false);
            _container = null;
        }
    }
}
