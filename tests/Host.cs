using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Tests.QuitLast", "tests")]

namespace Tests;

/// <summary>
/// The world and the plugin, started once for the whole run as the example starts them: the patch
/// classes keep static install flags, so the plugin cannot be started twice in one process.
/// </summary>
public static class Host
{
    static Host()
    {
        Example.World.Build();
        Chainloader.Start();
        PlayerLoop.RunFrame(0.5f);
    }

    public static void Start() { }

    public static CybeRo.Plugin Plugin => Chainloader.ManagerObject.GetComponent<CybeRo.Plugin>();

    public static IEnumerable<string> Log => BepInEx.Logging.Logger.Lines;

    /// <summary>Runs the action with a setting that the plugin bound turned off, as a user turns it off in the config file.</summary>
    public static void WithSettingOff(string section, string key, System.Action action)
    {
        ConfigEntry<bool> setting = Plugin.Config.Bind(section, key, true, "");
        setting.Value = false;
        try { action(); }
        finally { setting.Value = true; }
    }

    /// <summary>A drawer holding the item, bridged by the plugin's next scan.</summary>
    public static BetrValheim.Drawers.Drawer BridgedDrawer(string name, Vector3 position, string item, int amount)
    {
        var drawer = Example.World.AddDrawer(name, position);
        drawer.Deposit(item, amount, true);
        Wait(0.5f);
        return drawer;
    }

    /// <summary>Runs one frame that advances the game clock by this many seconds.</summary>
    public static void Wait(float seconds) => PlayerLoop.RunFrame(seconds);

    /// <summary>Calls a member that Solbero or BetrValheim call themselves.</summary>
    public static object Call(object target, string method, params object[] args) =>
        AccessTools.Method(target as System.Type ?? target.GetType(), method).Invoke(target is System.Type ? null : target, args);

    public static object Field(object target, string field) =>
        AccessTools.Field(target as System.Type ?? target.GetType(), field).GetValue(target is System.Type ? null : target);

    public static int PatchedMethods() =>
        Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(CybeRo.Plugin.ModGuid));
}

/// <summary>Runs the collection that quits the game after all others.</summary>
public sealed class QuitLast : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName == "Quit");
}
