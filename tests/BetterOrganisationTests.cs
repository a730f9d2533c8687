/*
 * Checks how saved Better Organisation chest settings decide the answers that ChestSortRules
 * gives, and how a nearby drawer and a refresh delay change them over time. It also covers how old
 * mirrored data is restored, and how ChestSortPanel swaps its picker for a button to Better
 * Organisation. The constructor assigns wood and stone to a materials group and resin to misc.
 * BoChest saves a fresh config on a new chest placed 20 units past the last one.
 */
using System;
using System.Linq;
using API;
using ChestCategories.Categories;
using ChestCategories.Chests;
using ChestCategories.UI;
using Example;
using Solbero;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class BetterOrganisationTests
{
    /// <summary>
    /// The items are listed in sorted order, and Accepted keeps that order, so every expected array
    /// lists items in this same order.
    /// </summary>
    private static readonly string[] Items = { "$item_resin", "$item_stone", "$item_wood" };
    /// <summary>
    /// The counter is static, so chests from every test in this class keep moving along x and never
    /// share a position.
    /// </summary>
    private static float _nextChest = 200f;

    public BetterOrganisationTests()
    {
        Host.Start();
        var materials = new CategoryGroup("materials");
        CategoryService.Assign("$item_wood", new Category("wood", materials));
        CategoryService.Assign("$item_stone", new Category("stone", materials));
        CategoryService.Assign("$item_resin", new Category("resin", new CategoryGroup("misc")));
    }

    private static Container BoChest(Action<ChestConfig> rules)
    {
        var chest = World.AddChest("piece_chest_bo", new Vector3(_nextChest += 20f, 0f, 0f));
        var config = new ChestConfig();
        rules(config);
        ChestConfigStore.Save(chest, config);
        return chest;
    }

    private static string[] Accepted(Container chest) => Items.Where(i => ChestSortRules.Accepts(chest, i)).ToArray();

    [Fact]
    public void BoRulesAnswerSolberosQuestionsInTheirOrderAndOtherChestsKeepSolberosRules()
    {
        // Linking the wood category and including Resin by name accepts resin and wood, but not
        // stone.
        Assert.Equal(new[] { "$item_resin", "$item_wood" }, Accepted(BoChest(c => { c.Links.Add("wood"); c.IncludeItems.Add("Resin"); })));
        // The group link covers both wood and stone, and excluding Wood leaves only stone.
        Assert.Equal(new[] { "$item_stone" }, Accepted(BoChest(c => { c.Links.Add("materials"); c.ExcludeItems.Add("Wood"); })));
        // Excluding an item wins over including the same item.
        Assert.Empty(Accepted(BoChest(c => { c.IncludeItems.Add("Stone"); c.ExcludeItems.Add("Stone"); })));
        Assert.Equal(Items, Accepted(BoChest(c => c.Links.Add("*"))));
        Assert.Equal(Items, Accepted(BoChest(c => c.AcceptsEverything = true)));
        // AcceptsStash set to false overrides AcceptsEverything, yet the chest still counts as
        // configured.
        var refusing = BoChest(c => { c.AcceptsEverything = true; c.AcceptsStash = false; });
        Assert.Empty(Accepted(refusing));
        Assert.True(ChestSortRules.IsConfigured(refusing));
        var wood = BoChest(c => c.Links.Add("wood"));
        // A link-only chest reports 0 kinds and lists wood as its item. Precision is 0 for an item
        // it accepts and int.MaxValue for one it refuses.
        Assert.Equal(0, ChestSortRules.KindsOf(wood));
        Assert.Equal(new[] { "$item_wood" }, ChestSortRules.ReadItems(wood));
        Assert.Equal((0, int.MaxValue), (ChestSortRules.Precision(wood, "$item_wood"), ChestSortRules.Precision(wood, "$item_stone")));

        // A chest with no saved config falls back to the inn_sort_* values on its ZDO.
        var plain = World.AddChest("piece_chest_solbero", new Vector3(_nextChest += 20f, 0f, 0f));
        var zdo = plain.GetComponent<ZNetView>().GetZDO();
        zdo.Set("inn_sort_configured", true);
        zdo.Set("inn_sort_kinds", 4);
        zdo.Set("inn_sort_items", "$item_stone");
        Assert.Equal((true, 4), (ChestSortRules.IsConfigured(plain), ChestSortRules.KindsOf(plain)));
        Assert.Equal(new[] { "$item_stone" }, Accepted(plain));
    }

    [Fact]
    public void ADrawerForTheItemInARecentRangeBeatsTheBoChestAndChangedRulesCountAfterARefresh()
    {
        var chest = BoChest(c => c.Links.Add("wood"));
        Host.BridgedDrawer("piece_drawer_near_bo", chest.transform.position + new Vector3(0f, 0f, 2f), "Wood", 1);

        // The range query is made within 5 units of the chest, with the Wood drawer 2 units away.
        // It makes the chest give up wood to the drawer, and after 3 seconds Precision is back to
        // 0.
        ItemDrawers_API.AllDrawersInRange(chest.transform.position, 5f);
        Assert.Equal(int.MaxValue, ChestSortRules.Precision(chest, "$item_wood"));
        Host.Wait(3f);
        Assert.Equal(0, ChestSortRules.Precision(chest, "$item_wood"));

        var config = ChestConfigStore.Get(chest);
        config.IncludeItems.Add("Stone");
        ChestConfigStore.Save(chest, config);
        // The saved change is not seen at once; it counts only after half a second of frames.
        Assert.False(ChestSortRules.Accepts(chest, "$item_stone"));
        Host.Wait(0.5f);
        Assert.True(ChestSortRules.Accepts(chest, "$item_stone"));
    }

    [Fact]
    public void TheOwnerRestoresAnOldMirrorFromItsBackups()
    {
        var mine = World.AddChest("piece_chest_mirror", new Vector3(_nextChest += 20f, 0f, 0f)).GetComponent<ZNetView>().GetZDO();
        var theirs = World.AddChest("piece_chest_mirror_foreign", new Vector3(_nextChest += 20f, 0f, 0f)).GetComponent<ZNetView>().GetZDO();
        // Only theirs is given owner 2, and only mine is expected to be restored.
        theirs.SetOwner(2);
        foreach (var zdo in new[] { mine, theirs })
        {
            zdo.Set("pho_bo_inn_mirror", true);
            zdo.Set("pho_bo_inn_b_cfg", true);
            zdo.Set("pho_bo_inn_b_kinds", 3);
            zdo.Set("pho_bo_inn_b_items", "$item_wood");
            zdo.Set("pho_bo_inn_b_legacy", 1);
            zdo.Set("inn_sort_items", "$item_stone");
        }

        Host.Wait(0.5f);

        // Mine takes its sort values from the pho_bo_inn_b_* backups, its legacy value becomes
        // inn_chest_sort_kind, and its mirror flag is cleared. Theirs keeps its own items and its
        // flag.
        Assert.Equal((true, 3, "$item_wood", 1, false), (mine.GetBool("inn_sort_configured"), mine.GetInt("inn_sort_kinds"),
            mine.GetString("inn_sort_items"), mine.GetInt("inn_chest_sort_kind"), mine.GetBool("pho_bo_inn_mirror")));
        Assert.Equal(("$item_stone", true), (theirs.GetString("inn_sort_items"), theirs.GetBool("pho_bo_inn_mirror")));
        Assert.Contains(Host.Log, l => l.Contains("oldMirrorsRestored=1"));
    }

    private static GameObject ColumnChild(ChestSortPanel panel, string name)
    {
        var column = (RectTransform)Host.Field(panel, "_column");
        return Enumerable.Range(0, column.childCount).Select(i => column.GetChild(i).gameObject).FirstOrDefault(g => g.name == name);
    }

    [Fact]
    public void ThePanelOfABoChestShowsTheNoteAndButtonInPlaceOfThePicker()
    {
        var panel = new GameObject("ChestSortPanel", typeof(RectTransform)).AddComponent<ChestSortPanel>();
        var picking = (RectTransform)Host.Field(panel, "_picking");
        var grid = (RectTransform)Host.Field(panel, "_grid");

        panel.Open(BoChest(c => c.Links.Add("wood")));

        var note = ColumnChild(panel, "pho_bo_compat_note");
        var button = ColumnChild(panel, "pho_bo_compat_button");
        // For a Better Organisation chest the picker is hidden, the grid is empty, and the note
        // and button are shown. The button stays directly after the note both before and after
        // Refresh.
        Assert.Equal((false, 0, true, true), (picking.gameObject.activeSelf, grid.childCount, note.activeSelf, button.activeSelf));
        Assert.Equal("Override: Storage Rules managed by Better Organisation", note.GetComponent<Text>().text);
        Assert.Equal("Open Better Organisation", button.GetComponentInChildren<Text>().text);
        Assert.Equal(note.transform.GetSiblingIndex() + 1, button.transform.GetSiblingIndex());
        panel.Refresh();
        Assert.Equal(note.transform.GetSiblingIndex() + 1, button.transform.GetSiblingIndex());
        Assert.Equal(1f, ((LayoutElement)Host.Field(panel, "_slack")).flexibleHeight);

        panel.Open(World.Chest);

        // Reopening on a plain chest brings the picker back with 3 grid entries, hides the note
        // and button, and resets the slack to -1.
        Assert.Equal((true, 3, false, false), (picking.gameObject.activeSelf, grid.childCount, note.activeSelf, button.activeSelf));
        Assert.Equal(-1f, ((LayoutElement)Host.Field(panel, "_slack")).flexibleHeight);
    }

    [Fact]
    public void ThePanelButtonClosesThePanelAndOpensBosEditorForThatChest()
    {
        var panel = new GameObject("ChestSortPanel", typeof(RectTransform)).AddComponent<ChestSortPanel>();
        panel.Open(BoChest(c => c.Links.Add("wood")));
        var chest = BoChest(c => c.Links.Add("materials"));
        // The panel is reopened on a second chest, so the button must target the chest that is
        // open now rather than the first one.
        panel.Open(chest);

        ColumnChild(panel, "pho_bo_compat_button").GetComponent<Button>().onClick.Invoke();

        Assert.False(panel.gameObject.activeSelf);
        Assert.Same(chest, ModUi.Instance.EditorChest);
        Assert.True(ModUi.Instance.Gui.Visible);
    }
}
