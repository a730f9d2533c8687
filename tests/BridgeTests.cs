/*
 * Checks that the bridge gives each live drawer one marker on its piece root and publishes
 * contents only for drawers it owns. It also checks that objects outside the active scene are
 * skipped, and that an inactive drawer is dropped after a grace period.
 */
using System.Linq;
using API;
using Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests;

public class BridgeTests
{
    public BridgeTests() => Host.Start();

    [Fact]
    public void EveryLiveDrawerGetsOneMarkerOnItsPieceRootThatItsOwnerPublishes()
    {
        var piece = new GameObject("piece_drawer_child");
        piece.transform.position = new Vector3(0f, 0f, -20f);
        var view = piece.AddComponent<ZNetView>();
        piece.AddComponent<Piece>();
        var front = new GameObject("front");
        front.transform.SetParent(piece.transform);
        // The Drawer sits on a child object, so the marker must go on the piece root rather than
        // on front.
        front.AddComponent<BetrValheim.Drawers.Drawer>().Deposit("Stone", 7, true);
        var foreign = World.AddDrawer("piece_drawer_foreign", new Vector3(0f, 0f, -24f));
        foreign.GetComponent<ZNetView>().GetZDO().SetOwner(2);
        foreign.Deposit("Resin", 3, true);
        var prefab = World.AddDrawer("piece_drawer_prefab", new Vector3(0f, 0f, -28f));
        SceneManager.MoveGameObjectToScene(prefab.gameObject, default);

        Host.Wait(0.5f);

        var marker = Assert.Single(piece.GetComponentsInChildren<elraRio.DrawerComponent>(true));
        Assert.Same(piece, marker.gameObject);
        Assert.Contains(marker, elraRio.DrawerComponent.AllDrawers);
        var zdo = view.GetZDO();
        Assert.Equal(("Stone", 7), (zdo.GetString("Prefab"), zdo.GetInt("Amount")));
        // The drawer owned by 2 is listed, but its ZDO gets no Prefab; it is read here with a
        // fallback of none.
        Assert.Equal("none", foreign.GetComponent<ZNetView>().GetZDO().GetString("Prefab", "none"));
        Assert.Contains(foreign.GetComponent<elraRio.DrawerComponent>(), elraRio.DrawerComponent.AllDrawers);
        Assert.Null(prefab.GetComponent<elraRio.DrawerComponent>());
    }

    [Fact]
    public void AnInactiveDrawerStaysUsableForTheGraceThenIsDropped()
    {
        var drawer = World.AddDrawer("piece_drawer_hidden", new Vector3(0f, 0f, -32f));
        Host.Wait(0.5f);
        var view = drawer.GetComponent<ZNetView>();
        drawer.gameObject.SetActive(false);

        // One second after deactivation the drawer is still listed; three seconds after, both it
        // and its marker are gone.
        Host.Wait(1f);
        Assert.Contains(view, ClientSide.AllDrawers());
        Host.Wait(2f);
        Assert.DoesNotContain(view, ClientSide.AllDrawers());
        Assert.Null(drawer.GetComponent<elraRio.DrawerComponent>());
    }
}
