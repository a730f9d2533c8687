/*
 * Tests that starting the host loads the plugin with five config entries, its bindings, fifteen
 * patches and a drawer scan, and that destroying the chainloader manager object undoes all of it.
 * Each test class calls Host.Start in its constructor, so every fact runs against a started host;
 * the quit tests have their own collection so they do not run in parallel with the others.
 */
using System.Linq;
using BepInEx.Bootstrap;
using ChestCategories.Chests;
using Example;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace Tests;

public class StartTests
{
    public StartTests() => Host.Start();

    [Fact]
    public void StartBindsBetrValheimInstallsEveryPatchAndScansTheDrawers()
    {
        Assert.Equal(5, Host.Plugin.Config.Count);
        foreach (var line in new[]
        {
            "[Bind] BetrValheim drawer type: BetrValheim.Drawers.Drawer", "[API] ItemDrawers compatibility surface ready.",
            "[BO] Bound Better Organisation ChestConfigStore.Get(Container)", "[Caretaker] Deliver-first patch active",
            "[Caretaker] Sorting deposits after a blocked approach", "[BO] Solbero now reads BO category/item rules locally",
            "[Network] Solbero station claim renewals reduced", "[Drawer Movement] Drawers now use Solbero StorageReach",
            "[BO UI] Bound Solbero.ChestSortPanel", "[BO UI] Better Organisation category editor shortcut bound.",
            "[Scan] found=2 cached=2 active=2 grace=0 assigned=1 unassigned=1", "Drawer Bridge 0.5.18-betr458-loading-config-ui-typefix loaded.",
        })
            Assert.Contains(Host.Log, l => l.Contains(line));
        // Only lines logged before the first one ending in " loaded." are checked, so warnings
        // after loading finishes do not fail the test.
        Assert.DoesNotContain(Host.Log.TakeWhile(l => !l.EndsWith(" loaded.")), l => l.StartsWith("[Warning") || l.StartsWith("[Error"));
        Assert.Equal(15, Host.PatchedMethods());
    }
}

[Collection("Quit")]
public class QuitTests
{
    public QuitTests() => Host.Start();

    [Fact]
    public void QuittingRemovesEveryPatchAndMarkerAndRestoresMirrors()
    {
        var chest = World.AddChest("mirrored_chest_inactive", new Vector3(60f, 0f, 0f));
        var zdo = chest.GetComponent<ZNetView>().GetZDO();
        zdo.Set("pho_bo_inn_mirror", true);
        zdo.Set("pho_bo_inn_b_items", "$item_resin");
        // The chest is deactivated so that teardown must also reach containers that are not
        // active.
        chest.gameObject.SetActive(false);

        Object.Destroy(Chainloader.ManagerObject);

        Assert.Equal(0, Host.PatchedMethods());
        Assert.Empty(elraRio.DrawerComponent.AllDrawers);
        Assert.Null(World.Stocked.GetComponent<elraRio.DrawerComponent>());
        // The default is true, so this passes only if the marker is stored as false, not merely
        // removed.
        Assert.False(zdo.GetBool("pho_bo_inn_mirror", true));
        Assert.Equal("$item_resin", zdo.GetString("inn_sort_items"));
        var job = new CaretakerJob(2, World.Stocked.gameObject);
        job.Take("Wood", 5);
        job.Offer("Stone", 3);
        Host.Call(job, "TryCollectFromAnother");
        // The 5 wood taken plus the 3 stone offered give 8, so collecting still works once the
        // patches are gone.
        Assert.Equal(8, job.Carried);
    }
}
