/*
 * Checks ItemDrawers_API against the drawers the bridge publishes: listing, the range filter, and
 * Add and Remove with each reason they refuse. Each test starts the host in its constructor and
 * places its own drawer at a distinct x, so that Snapshot can tell the drawers apart.
 */
using System;
using System.Linq;
using API;
using Example;
using UnityEngine;
using Xunit;

namespace Tests;

public class ApiTests
{
    public ApiTests() => Host.Start();

    /// <summary>
    /// Finds the API record by matching x and z only, so two drawers sharing both coordinates would
    /// make Single throw.
    /// </summary>
    private static ItemDrawers_API.Drawer Snapshot(Component drawer) =>
        ItemDrawers_API.AllDrawers.Single(d => d.Position.x == drawer.transform.position.x && d.Position.z == drawer.transform.position.z);

    [Fact]
    public void AllDrawersListsTheBridgedDrawersWithTheirContents()
    {
        var view = World.Stocked.GetComponent<ZNetView>();
        Assert.Contains(view, ClientSide.AllDrawers());
        Assert.Equal(ClientSide.AllDrawers(), ClientSideV2.AllDrawers());
        var drawer = Snapshot(World.Stocked);
        Assert.Equal(("Wood", World.Stocked.Count, 1), (drawer.Prefab, drawer.Amount, drawer.Quality));
    }

    [Fact]
    public void AllDrawersInRangeKeepsOnlyThoseWithinItEdgeIncluded()
    {
        var centre = new Vector3(0f, 0f, 0f);
        // Stocked at x 4 and Empty at x -4 are both exactly 4 units from the origin. A range of 4
        // therefore includes both, and a range of 3.9 includes none.
        Assert.Equal(new[] { -4f, 4f }, ItemDrawers_API.AllDrawersInRange(centre, 4f).Select(d => d.Position.x).OrderBy(x => x));
        Assert.Empty(ItemDrawers_API.AllDrawersInRange(centre, 3.9f));
    }

    [Fact]
    public void AddRaisesTheDrawerCountAndItsPublishedAmount()
    {
        var stone = Host.BridgedDrawer("piece_drawer_stone_add", new Vector3(40f, 0f, 0f), "Stone", 10);

        Snapshot(stone).Add(5, 1);

        Assert.Equal(15, stone.Count);
        Assert.Equal(15, Snapshot(stone).Amount);
    }

    [Fact]
    public void AddRefusesEachInvalidDeposit()
    {
        var drawer = Host.BridgedDrawer("piece_drawer_refusals_add", new Vector3(44f, 0f, 0f), "Stone", 10);
        var stone = Snapshot(drawer);

        // A record built on a null view refuses before any other check is made.
        Assert.Contains("ZNetView is invalid", Assert.Throws<InvalidOperationException>(() => new ItemDrawers_API.Drawer(null).Add(1, 1)).Message);
        Assert.Throws<ArgumentOutOfRangeException>(() => stone.Add(0, 1));
        Assert.Contains("unassigned", Assert.Throws<InvalidOperationException>(() => Snapshot(World.Empty).Add(1, 1)).Message);
        Assert.Contains("cannot represent quality 2", Assert.Throws<InvalidOperationException>(() => stone.Add(1, 2)).Message);
        // With 10 Stone stored, the message reports 90 free, so a request for 91 is refused.
        Assert.Contains("requested 91, free space is 90", Assert.Throws<InvalidOperationException>(() => stone.Add(91, 1)).Message);
        // Swapping the contents to Resin leaves the earlier snapshot stale. Its Add then refuses,
        // and the single Resin stays untouched.
        drawer.Withdraw(10, false);
        drawer.Deposit("Resin", 1, true);
        Assert.Contains("changed from 'Stone' to 'Resin'", Assert.Throws<InvalidOperationException>(() => stone.Add(1, 1)).Message);
        Assert.Equal(1, drawer.Count);
    }

    [Fact]
    public void RemoveLowersTheDrawerCountAndItsPublishedAmount()
    {
        var resin = Host.BridgedDrawer("piece_drawer_resin_remove", new Vector3(48f, 0f, 0f), "Resin", 10);

        Snapshot(resin).Remove(4);

        Assert.Equal(6, resin.Count);
        Assert.Equal(6, Snapshot(resin).Amount);
    }

    [Fact]
    public void RemoveRefusesEachInvalidWithdrawal()
    {
        var drawer = Host.BridgedDrawer("piece_drawer_refusals_remove", new Vector3(52f, 0f, 0f), "Resin", 3);
        var resin = Snapshot(drawer);

        Assert.Contains("ZNetView is invalid", Assert.Throws<InvalidOperationException>(() => new ItemDrawers_API.Drawer(null).Remove(1)).Message);
        Assert.Throws<ArgumentOutOfRangeException>(() => resin.Remove(-1));
        // Only 3 Resin are held, so asking for 4 fails and the count stays at 3.
        Assert.Contains("requested 4, only 3 available", Assert.Throws<InvalidOperationException>(() => resin.Remove(4)).Message);
        Assert.Equal(3, drawer.Count);
    }
}
