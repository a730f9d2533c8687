/*
 * Checks patched Solbero settler behaviour. A caretaker delivers what it carries before collecting
 * more and puts cargo into nearby storage when stalled or blocked. Station claims are renewed only
 * once enough time has run out, and drawers are approached with their own reach. Each patch is
 * also run with its setting off through Host.WithSettingOff, to show that the unpatched result
 * returns.
 */
using System;
using Example;
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace Tests;

public class SolberoPatchTests
{
    public SolberoPatchTests() => Host.Start();

    private static SettlerController Settler(Vector3 position, bool blocked = false)
    {
        var settler = new GameObject("settler").AddComponent<SettlerController>();
        settler.transform.position = position;
        settler.Ai.PathBlocked = blocked;
        return settler;
    }

    private static float Distance(Component a, Component b) => Vector3.Distance(a.transform.position, b.transform.position);

    [Fact]
    public void CaretakerDeliversBeforeCollectingFromAnotherChest()
    {
        var carrying = new CaretakerJob(2, World.Stocked.gameObject);
        carrying.Take("Wood", 5);
        carrying.Offer("Stone", 3);
        // A job carrying 5 Wood ignores the offered 3 Stone, while an empty job takes them. With
        // the setting off, the loaded job takes them too, giving 5 + 3 = 8.
        Host.Call(carrying, "TryCollectFromAnother");
        Assert.Equal(5, carrying.Carried);

        var empty = new CaretakerJob(2, World.Stocked.gameObject);
        empty.Offer("Stone", 3);
        Host.Call(empty, "TryCollectFromAnother");
        Assert.Equal(3, empty.Carried);

        Host.WithSettingOff("Caretaker", "Deliver before collecting more", () => Host.Call(carrying, "TryCollectFromAnother"));
        Assert.Equal(8, carrying.Carried);
    }

    [Fact]
    public void CaretakerPutsCargoAwayAfterStallingOrBeingBlockedWithinReach()
    {
        // The settlers below stand 10 units from this drawer at z 60, except the blocked one at 1
        // unit.
        var drawer = Host.BridgedDrawer("piece_drawer_caretaker", new Vector3(0f, 0f, 60f), "Wood", 1);
        var stalled = Settler(new Vector3(0f, 0f, 70f));
        var job = new CaretakerJob(2, drawer.gameObject);
        job.Take("Wood", 5);

        // The first Pursue keeps the cargo. After 3 seconds without moving, the next Pursue puts
        // all 5 in, giving 1 + 5 = 6.
        Assert.True((bool)Host.Call(job, "Pursue", stalled));
        Assert.Equal(1, drawer.Count);
        Host.Wait(3f);
        Assert.True((bool)Host.Call(job, "Pursue", stalled));
        Assert.Equal((6, 0), (drawer.Count, job.Carried));

        var blockedNear = new CaretakerJob(2, drawer.gameObject);
        blockedNear.Take("Wood", 2);
        // Blocked 1 unit from the drawer, the settler puts its cargo in at once, giving 6 + 2 = 8.
        Assert.True((bool)Host.Call(blockedNear, "Pursue", Settler(new Vector3(0f, 0f, 61f), blocked: true)));
        Assert.Equal((8, 0), (drawer.Count, blockedNear.Carried));

        var blockedFar = new CaretakerJob(2, drawer.gameObject);
        blockedFar.Take("Wood", 2);
        // A settler blocked 10 units away keeps its cargo. So does a settler that moved 0.5 units
        // during the 3 seconds.
        Assert.False((bool)Host.Call(blockedFar, "Pursue", Settler(new Vector3(0f, 0f, 70f), blocked: true)));
        var moving = new CaretakerJob(2, drawer.gameObject);
        moving.Take("Wood", 2);
        var walker = Settler(new Vector3(0f, 0f, 70f));
        Host.Call(moving, "Pursue", walker);
        Host.Wait(3f);
        walker.transform.position += new Vector3(0.5f, 0f, 0f);
        Host.Call(moving, "Pursue", walker);
        Assert.Equal((8, 2, 2), (drawer.Count, blockedFar.Carried, moving.Carried));

        Host.WithSettingOff("Caretaker", "Deposit when stuck near storage", () => Host.Call(blockedFar, "Pursue", Settler(new Vector3(0f, 0f, 61f), blocked: true)));
        Assert.Equal(2, blockedFar.Carried);
    }

    [Fact]
    public void HealthyClaimsAreNotRenewed()
    {
        var station = World.AddChest("station_claim", new Vector3(80f, 0f, 0f)).GetComponent<ZNetView>();
        var zdo = station.GetZDO();
        var me = new ZDOID(1, 9001);
        StationClaim.Renew(station, me, 30f);
        long until = zdo.GetLong("inn_station_claim_until");
        Assert.Equal(me, zdo.GetZDOID("inn_station_claim"));

        // Renewing a claim that still has about 30 seconds left leaves its expiry unchanged.
        StationClaim.Renew(station, me, 30f);
        Assert.Equal(until, zdo.GetLong("inn_station_claim_until"));

        // With only 15 seconds left, renewal pushes the expiry out again, past 25 seconds from
        // now.
        zdo.Set("inn_station_claim_until", DateTime.UtcNow.Ticks + 15 * TimeSpan.TicksPerSecond);
        StationClaim.Renew(station, me, 30f);
        Assert.True(zdo.GetLong("inn_station_claim_until") > DateTime.UtcNow.Ticks + 25 * TimeSpan.TicksPerSecond);

        var other = new ZDOID(1, 9002);
        // A different settler takes the claim over.
        StationClaim.Renew(station, other, 30f);
        Assert.Equal(other, zdo.GetZDOID("inn_station_claim"));

        until = zdo.GetLong("inn_station_claim_until");
        // With the setting off, every renewal writes a new expiry.
        Host.WithSettingOff("Networking", "Reduce station claim renewals", () => StationClaim.Renew(station, other, 30f));
        Assert.NotEqual(until, zdo.GetLong("inn_station_claim_until"));
    }

    [Fact]
    public void DrawersAreApproachedAndReachedLikeChests()
    {
        var drawer = World.AddDrawer("piece_drawer_approach", new Vector3(100f, 0f, 0f));
        var chest = World.AddChest("piece_chest_approach", new Vector3(100f, 0f, 20f));
        Host.Wait(0.5f);
        var settler = Settler(new Vector3(110f, 0f, 0f));

        settler.Approach(drawer.gameObject, 4f, false);
        // Approaching a drawer stops at half of StorageReach instead of the requested 4, while a
        // chest is approached to 4.
        Assert.Equal(SettlerController.StorageReach / 2f, Distance(settler, drawer), 3);
        settler.transform.position = new Vector3(100f, 0f, 30f);
        settler.Approach(chest.gameObject, 4f, false);
        Assert.Equal(4f, Distance(settler, chest), 3);
        settler.transform.position = new Vector3(103f, 0f, 0f);
        // At 3 units, inside the requested 4, the drawer is still out of reach.
        Assert.False(ItemDrawerBridge.CanReach(settler, drawer.gameObject, 4f));

        // With the setting off, the requested distance is used for both reach and standing
        // position.
        Host.WithSettingOff("Drawer Movement", "Use chest reach and standing positions", () =>
        {
            Assert.True(ItemDrawerBridge.CanReach(settler, drawer.gameObject, 4f));
            settler.transform.position = new Vector3(110f, 0f, 0f);
            settler.Approach(drawer.gameObject, 4f, false);
            Assert.Equal(4f, Distance(settler, drawer), 3);
        });
    }
}
