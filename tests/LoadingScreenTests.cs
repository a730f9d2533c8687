/*
 * Checks that LoadingScreen.Build takes each image from the BetrValheim config folder when a copy
 * is there, and from the plugin's own folder otherwise.
 */
using System.IO;
using BepInEx;
using BetrValheim.UI;
using UnityEngine;
using Xunit;

namespace Tests;

public class LoadingScreenTests
{
    public LoadingScreenTests() => Host.Start();

    [Fact]
    public void BuildTakesTheConfigImageWherePresentAndThePackageImageElse()
    {
        string package = Path.GetDirectoryName(typeof(LoadingScreen).Assembly.Location);
        string config = Path.Combine(Paths.ConfigPath, "BetrValheim");
        Directory.CreateDirectory(config);
        File.Copy(Path.Combine(package, "loading_logo.png"), Path.Combine(config, "loading_logo.png"), true);
        // Only the logo is in the config folder, so the background must come from the package.
        // Each sprite's name is the path it was read from.
        File.Delete(Path.Combine(config, "loading_background.jpg"));

        LoadingScreen.Build(new GameObject("Hud").AddComponent<Hud>());

        Assert.Equal(Path.Combine(config, "loading_logo.png"), ((Sprite)Host.Field(typeof(LoadingScreen), "_logoSprite")).name);
        Assert.Equal(Path.Combine(package, "loading_background.jpg"), ((Sprite)Host.Field(typeof(LoadingScreen), "_backgroundSprite")).name);
        Assert.False((bool)Host.Field(typeof(LoadingScreen), "_missing"));
    }
}
