/*
 * Swaps the background and logo sprites of a loading-screen type in another loaded assembly for
 * images in a folder under the BepInEx config path. Install finds that type by full name, or
 * failing that by its methods and fields, caches reflection handles, and records the assembly's
 * own directory as a fallback folder. It then adds a prefix to Build(Hud). Before each build the
 * prefix loads both sprites through the type's own static Load(folder, name), preferring the
 * config copy. When there is no config copy and the field is empty, it uses the assembly's folder
 * instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CybeRo
{
    /// <summary>Maps BetrValheim's package image names to its configuration directory.</summary>
    internal static class BetrValheimLoadingScreenConfigRedirect
    {
        /// <summary>
        /// Makes repeat Install calls return true without patching Build a second time.
        /// </summary>
        private static bool _installed;
        private static MethodInfo _load;
        private static FieldInfo _backgroundSprite;
        private static FieldInfo _logoSprite;
        private static FieldInfo _missing;
        private static string _originalFolder;
        /// <summary>
        /// Once a custom image is applied it is not reloaded on later builds, even if the file
        /// changes.
        /// </summary>
        private static bool _customBackgroundApplied;
        private static bool _customLogoApplied;
        /// <summary>
        /// One flag for all failure messages, so only the first failure is ever logged.
        /// </summary>
        private static bool _failureLogged;

        internal static bool Install(Harmony harmony)
        {
            if (_installed) return true;
            if (harmony == null) return false;
            try
            {
                Assembly asm = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "BetrValheim", StringComparison.OrdinalIgnoreCase));
                Type loading = asm?.GetType("BetrValheim.UI.LoadingScreen", false);
                if (loading == null && asm != null)
                {
                    try
                    {
                        // Matches the type by shape; GetTypes can throw when some types fail to
                        // load, and that case counts as not found.
                        loading = asm.GetTypes().FirstOrDefault(t =>
                            string.Equals(t.Name, "LoadingScreen", StringComparison.Ordinal)
                            && AccessTools.Method(t, "Build", new[] { typeof(Hud) }) != null
                            && AccessTools.Method(t, "Load", new[] { typeof(string), typeof(string) }) != null
                            && AccessTools.Field(t, "_logoSprite") != null
                            && AccessTools.Field(t, "_backgroundSprite") != null);
                    }
                    catch { loading = null; }
                }
                if (asm == null || loading == null)
                {
                    LogFailureOnce("BetrValheim 4.58 LoadingScreen type was not found.");
                    return false;
                }
                MethodInfo build = AccessTools.Method(loading, "Build", new[] { typeof(Hud) });
                _load = AccessTools.Method(loading, "Load", new[] { typeof(string), typeof(string) });
                _backgroundSprite = AccessTools.Field(loading, "_backgroundSprite");
                _logoSprite = AccessTools.Field(loading, "_logoSprite");
                // Optional: BuildPrefix skips clearing the missing flag when this field is absent.
                _missing = AccessTools.Field(loading, "_missing");
                _originalFolder = Path.GetDirectoryName(asm.Location);
                if (build == null || _load == null || _backgroundSprite == null || _logoSprite == null)
                {
                    LogFailureOnce("BetrValheim 4.58 loading-screen members were not found.");
                    return false;
                }
                // The prefix returns void, so Build always runs after it with the sprites
                // prepared.
                harmony.Patch(build,
                    prefix: new HarmonyMethod(typeof(BetrValheimLoadingScreenConfigRedirect), nameof(BuildPrefix)));
                _installed = true;
                return true;
            }
            catch (Exception ex)
            {
                LogFailureOnce("BetrValheim 4.58 loading-image patch failed: " + Bridge.Root(ex));
                return false;
            }
        }

        private static void BuildPrefix()
        {
            try
            {
                PrepareSprite("loading_background.jpg", _backgroundSprite, ref _customBackgroundApplied);
                PrepareSprite("loading_logo.png", _logoSprite, ref _customLogoApplied);
                // Both images are present, so BetrValheim no longer treats them as missing.
                if (_backgroundSprite.GetValue(null) is Sprite && _logoSprite.GetValue(null) is Sprite)
                    _missing?.SetValue(null, false);
            }
            catch { }
        }

        private static void PrepareSprite(string name, FieldInfo field, ref bool customApplied)
        {
            // Both sprite fields are static, so they are read and written with a null target.
            if (field == null || _load == null) return;
            string folder = Path.Combine(Paths.ConfigPath, "BetrValheim");
            if (File.Exists(Path.Combine(folder, name)))
            {
                // A custom sprite already applied is kept without calling Load again.
                if (customApplied) return;
                // A null result leaves the field and flag unchanged, so the next Build tries
                // again.
                Sprite sprite = _load.Invoke(null, new object[] { folder, name }) as Sprite;
                if (sprite != null)
                {
                    field.SetValue(null, sprite);
                    customApplied = true;
                }
                return;
            }
            // Return to the package image when its matching config file is absent.
            if (field.GetValue(null) == null && !string.IsNullOrEmpty(_originalFolder))
            {
                // Only an empty field is filled, so a custom sprite applied earlier stays after
                // its file is deleted.
                Sprite fallback = _load.Invoke(null, new object[] { _originalFolder, name }) as Sprite;
                if (fallback != null)
                    field.SetValue(null, fallback);
            }
        }

        private static void LogFailureOnce(string message)
        {
            if (_failureLogged) return;
            _failureLogged = true;
            // Null-conditional because Install may run before Plugin.Log is set.
            Plugin.Log?.LogWarning("[Loading Screen] " + message);
        }
    }
}
