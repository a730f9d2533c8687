// Stand-in for the Better Organisation mod (ChestCategories.dll), which no registry serves: item
// categories, each chest's storage rules kept in its ZDO, and its GUI with the storage-rules
// editor, with the members that the plugin binds by reflection.
using System;
using System.Collections.Generic;
using ChestCategories.Categories;
using UnityEngine;

namespace ChestCategories.Categories
{
    public sealed class CategoryGroup
    {
        public CategoryGroup(string id) { Id = id; }
        public string Id { get; }
    }

    public sealed class Category
    {
        public Category(string id, CategoryGroup group) { Id = id; Group = group; }
        public string Id { get; }
        public CategoryGroup Group { get; }
    }

    public static class CategoryService
    {
        private static readonly Dictionary<string, Category> ByItem = new Dictionary<string, Category>();

        /// <summary>Files the items of this shared name under the category.</summary>
        public static void Assign(string sharedName, Category category) => ByItem[sharedName] = category;

        public static Category GetCategory(ItemDrop.ItemData item) =>
            item?.m_shared?.m_name != null && ByItem.TryGetValue(item.m_shared.m_name, out var category) ? category : null;
    }
}

namespace ChestCategories.Chests
{
    /// <summary>A chest's rules: links to categories, groups or "*", and items (prefab names) included or excluded.</summary>
    public sealed class ChestConfig
    {
        public List<string> Links { get; } = new List<string>();
        public HashSet<string> IncludeItems { get; } = new HashSet<string>();
        public HashSet<string> ExcludeItems { get; } = new HashSet<string>();
        public bool AcceptsEverything { get; set; }
        public bool AcceptsStash { get; set; } = true;
        public bool HasLinks => Links.Count > 0;

        public bool IsLinked(Category category) => Links.Contains(category.Id);
        public bool IsLinked(CategoryGroup group) => Links.Contains(group.Id);

        public string Serialize() =>
            string.Join("|", string.Join(",", Links), string.Join(",", IncludeItems), string.Join(",", ExcludeItems), AcceptsEverything, AcceptsStash);

        public static ChestConfig Deserialize(string text)
        {
            var parts = text.Split('|');
            var config = new ChestConfig { AcceptsEverything = bool.Parse(parts[3]), AcceptsStash = bool.Parse(parts[4]) };
            config.Links.AddRange(Names(parts[0]));
            config.IncludeItems.UnionWith(Names(parts[1]));
            config.ExcludeItems.UnionWith(Names(parts[2]));
            return config;
        }

        private static string[] Names(string list) => list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
    }

    public static class ChestConfigStore
    {
        private const string Key = "chestcategories_config";

        /// <summary>The chest's rules; a chest never given any has an empty set.</summary>
        public static ChestConfig Get(Container chest)
        {
            string text = chest.GetComponent<ZNetView>()?.GetZDO()?.GetString(Key, "");
            return string.IsNullOrEmpty(text) ? new ChestConfig() : ChestConfig.Deserialize(text);
        }

        public static void Save(Container chest, ChestConfig config) => chest.GetComponent<ZNetView>().GetZDO().Set(Key, config.Serialize());
    }
}

namespace ChestCategories.UI
{
    public sealed class ModUi
    {
        public static ModUi Instance { get; } = new ModUi();
        public ModGui Gui { get; } = new ModGui();

        /// <summary>The chest whose storage-rules editor is open, or null.</summary>
        public Container EditorChest { get; private set; }

        public void ToggleEditor(Container chest) => EditorChest = EditorChest == chest ? null : chest;
    }

    public sealed class ModGui
    {
        public bool Visible { get; private set; }

        public void Show(Container chest, int tab) => Visible = true;
    }
}
