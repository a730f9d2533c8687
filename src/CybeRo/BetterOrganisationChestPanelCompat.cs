/*
 * Hides a chest-sorting panel's material picker when BetterOrganisationRules reports the panel's
 * container as managed, and puts a heading plus a button that opens a category editor in its
 * place. Install finds ChestSortPanel and ModUi by reflection and caches their private members in
 * static fields. It then patches Open and Refresh to raise a thread-static flag during the call
 * and run Apply afterwards, and patches BuildChoices and Populate to skip their work for managed
 * containers. Apply hides or shows the picker and the cloned note and button, orders them, and
 * asks the panel to remeasure. A click on the cloned button goes through
 * BetterOrganisationEditorButtonAction, which closes the panel and then opens the editor.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CybeRo {
    /// <summary>
    /// Presentation-only bridge between Solbero's Shift+E picker and
    /// Better Organisation.
    /// </summary>
    internal static class BetterOrganisationChestPanelCompat {
        /// <summary>
        /// Both flag sets include NonPublic because the panel's fields and methods are bound by
        /// name, whatever their access.
        /// </summary>
        private const BindingFlags InstanceAny =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags StaticAny =
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// These names are how FindCompatObject finds earlier clones, so repeated Apply passes
        /// reuse one note and one button instead of adding copies.
        /// </summary>
        private const string CompatObjectName = "pho_bo_compat_note";
        private const string CompatButtonObjectName = "pho_bo_compat_button";
        private const string CompatText = "Override: Storage Rules managed by Better Organisation";
        private const string CompatButtonText = "Open Better Organisation";

        /// <summary>
        /// This is per thread. It is true only between the prefix and the postfix or finalizer of a
        /// patched Open or Refresh, and other code reads it through InPanelRead.
        /// </summary>
        [ThreadStatic]
        private static bool _inPanelRead;
        /// <summary>
        /// This is set only after every patch is applied. An Install that fails earlier can
        /// therefore be called again, and it re-runs all lookups.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// This limits the missing-type warning and the incomplete-binding warning to one log line
        /// in total per session.
        /// </summary>
        private static bool _reportedMissing;
        private static bool _reportedSuppression;

        /// <summary>
        /// Reflection handles on the panel are shared by all panels. The ones checked before
        /// patching are required, and the rest are used through null-conditional calls, so a
        /// missing one only skips its step.
        /// </summary>
        private static FieldInfo _container;
        private static FieldInfo _picking;
        private static FieldInfo _column;
        private static FieldInfo _grid;
        private static FieldInfo _choices;
        private static FieldInfo _mineHelp;
        private static FieldInfo _origin;
        private static FieldInfo _byHand;
        private static FieldInfo _slack;
        private static FieldInfo _remeasureFlag;
        private static MethodInfo _remeasure;
        private static MethodInfo _resize;
        private static PropertyInfo _boUiInstance;
        private static PropertyInfo _boGui;
        private static MethodInfo _boToggleEditor;

        internal static bool InPanelRead => _inPanelRead;

        /// <summary>
        /// Returns true when patching has succeeded now or on an earlier call. It returns false
        /// when the rules source is unavailable, the panel type is missing, or a required member is
        /// not found.
        /// </summary>
        internal static bool Install(HarmonyLib.Harmony harmony) {
            if (_installed) return true;
            if (!BetterOrganisationRules.IsAvailable) return false;

            // Takes the first loaded assembly whose simple name matches, ignoring case.
            var solbero = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "Solbero",
                    StringComparison.OrdinalIgnoreCase));
            var panelType = solbero?.GetType("Solbero.ChestSortPanel", false);
            if (panelType == null) {
                // The warning is logged only when the Solbero assembly is loaded. Its absence
                // returns false silently.
                if (!_reportedMissing && solbero != null) {
                    _reportedMissing = true;
                    Plugin.Log.LogWarning("[BO UI] Solbero.ChestSortPanel was not found; Shift+E picker suppression is unavailable.");
                }
                return false;
            }

            // Open must take exactly one Container parameter, and Refresh must take none, or the
            // lookup yields null and Install fails.
            var open = panelType.GetMethod("Open", InstanceAny, null,
                new[] { typeof(Container) }, null);
            var refresh = panelType.GetMethod("Refresh", InstanceAny, null,
                Type.EmptyTypes, null);
            // BuildChoices is matched by name, two parameters, and a first parameter of Container
            // type or a subtype. BuildChoicesPrefix reads that argument by position.
            var buildChoices = panelType.GetMethods(StaticAny)
                .FirstOrDefault(m => m.Name == "BuildChoices" &&
                    m.GetParameters().Length == 2 &&
                    typeof(Container).IsAssignableFrom(m.GetParameters()[0].ParameterType));
            // The first instance method named Populate with one parameter and a void return is
            // taken.
            var populate = panelType.GetMethods(InstanceAny)
                .FirstOrDefault(m => m.Name == "Populate" &&
                    m.GetParameters().Length == 1 && m.ReturnType == typeof(void));
            _container = panelType.GetField("_container", InstanceAny);
            _picking = panelType.GetField("_picking", InstanceAny);
            _column = panelType.GetField("_column", InstanceAny);
            _grid = panelType.GetField("_grid", InstanceAny);
            _choices = panelType.GetField("_choices", InstanceAny);
            _mineHelp = panelType.GetField("_mineHelp", InstanceAny);
            _origin = panelType.GetField("_origin", InstanceAny);
            _byHand = panelType.GetField("_byHand", InstanceAny);
            _slack = panelType.GetField("_slack", InstanceAny);
            _remeasureFlag = panelType.GetField("_remeasure", InstanceAny);
            _remeasure = panelType.GetMethod("Remeasure", InstanceAny, null,
                Type.EmptyTypes, null);
            _resize = panelType.GetMethod("Resize", InstanceAny, null,
                Type.EmptyTypes, null);
            // The editor bindings are optional. Without them the heading is still placed, but no
            // button is created.
            var chestCategories = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "ChestCategories",
                    StringComparison.OrdinalIgnoreCase));
            var boUiType = chestCategories?.GetType("ChestCategories.UI.ModUi", false);
            _boUiInstance = boUiType?.GetProperty("Instance",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            _boGui = boUiType?.GetProperty("Gui", InstanceAny);
            _boToggleEditor = boUiType?.GetMethod("ToggleEditor", InstanceAny, null,
                new[] { typeof(Container) }, null);

            // Only these members are required. A missing grid, choices list, origin, button
            // template, slack or remeasure member disables just its own step.
            if (open == null || refresh == null || buildChoices == null || populate == null ||
                _container == null || _picking == null || _column == null || _mineHelp == null) {
                if (!_reportedMissing) {
                    _reportedMissing = true;
                    Plugin.Log.LogWarning("[BO UI] Solbero 0.1.9 Shift+E panel binding incomplete: " +
                        $"Open={open != null} Refresh={refresh != null} BuildChoices={buildChoices != null} " +
                        $"Populate={populate != null} container={_container != null} picking={_picking != null} " +
                        $"column={_column != null} mineHelp={_mineHelp != null}.");
                }
                return false;
            }

            // Open and Refresh share one prefix, postfix and finalizer. The finalizer clears the
            // flag when the original throws and the postfix is skipped, and it returns the
            // exception unchanged so it still propagates.
            var scope = typeof(BetterOrganisationChestPanelCompat);
            var prefix = new HarmonyLib.HarmonyMethod(scope, nameof(PanelScopePrefix));
            var postfix = new HarmonyLib.HarmonyMethod(scope, nameof(PanelScopePostfix));
            var finalizer = new HarmonyLib.HarmonyMethod(scope, nameof(PanelScopeFinalizer));
            harmony.Patch(open, prefix, postfix, null, finalizer);
            harmony.Patch(refresh, prefix, postfix, null, finalizer);
            // BuildChoices and Populate get prefixes only. Returning false from those prefixes
            // skips the original method.
            harmony.Patch(buildChoices,
                prefix: new HarmonyLib.HarmonyMethod(scope, nameof(BuildChoicesPrefix)));
            harmony.Patch(populate,
                prefix: new HarmonyLib.HarmonyMethod(scope, nameof(PopulatePrefix)));
            _installed = true;
            Plugin.Log.LogInfo("[BO UI] Bound Solbero.ChestSortPanel Open/Refresh/BuildChoices/Populate.");
            Plugin.Log.LogInfo("[BO UI] BO-managed Shift+E panels keep intake/private controls and replace only the material picker with a Better Organisation storage-rules shortcut.");
            if (_boUiInstance != null && _boToggleEditor != null)
                Plugin.Log.LogInfo("[BO UI] Better Organisation category editor shortcut bound.");
            else
                Plugin.Log.LogWarning("[BO UI] Better Organisation category editor shortcut was not found; the compatibility heading will still be shown.");
            return true;
        }

        private static void PanelScopePrefix() { _inPanelRead = true; }

        private static void PanelScopePostfix(object __instance) {
            _inPanelRead = false;
            Apply(__instance);
        }

        private static Exception PanelScopeFinalizer(Exception __exception) {
            _inPanelRead = false;
            return __exception;
        }

        /// <summary>
        /// __0 is the first argument, taken by position. For a managed container BuildChoices is
        /// skipped entirely.
        /// </summary>
        private static bool BuildChoicesPrefix(Container __0) {
            return !BetterOrganisationRules.IsManaged(__0);
        }

        /// <summary>
        /// When the panel's container is managed, the existing rows are cleared and Populate itself
        /// is skipped.
        /// </summary>
        private static bool PopulatePrefix(object __instance) {
            // Open(container) can build/populate before Apply() hides the search
            // box. Avoid that startup pulse as well; Refresh/postfix remain covered.
            if (!BetterOrganisationRules.IsManaged(GetContainer(__instance))) return true;
            ClearPickerRows(__instance);
            return false;
        }

        /// <summary>
        /// Returns null for a null panel, a value that is not a Container, or any reflection
        /// failure.
        /// </summary>
        private static Container GetContainer(object panel) {
            try { return panel == null ? null : _container.GetValue(panel) as Container; }
            catch { return null; }
        }

        /// <summary>
        /// Destroys the grid's children from last to first and empties the choices list, so the
        /// list and the grid both end up empty. Failures are logged, not thrown.
        /// </summary>
        private static void ClearPickerRows(object panel) {
            try {
                var grid = _grid?.GetValue(panel) as RectTransform;
                if (grid != null) {
                    for (int i = grid.childCount - 1; i >= 0; i--)
                        UnityEngine.Object.Destroy(grid.GetChild(i).gameObject);
                }
                var choices = _choices?.GetValue(panel) as IList;
                choices?.Clear();
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[BO UI] Could not clear Solbero's old material rows: " +
                    Bridge.Root(ex));
            }
        }

        /// <summary>
        /// Runs after every patched Open or Refresh. It switches the column between the picker and
        /// the compat objects, and it tracks in changed whether anything moved or toggled so that
        /// remeasuring happens only when needed.
        /// </summary>
        private static void Apply(object panel) {
            if (panel == null) return;
            try {
                var container = GetContainer(panel);
                bool managed = BetterOrganisationRules.IsManaged(container);
                var picking = _picking.GetValue(panel) as RectTransform;
                var column = _column.GetValue(panel) as RectTransform;
                // Without the picker or the column there is no slot to replace, so the pass does
                // nothing.
                if (picking == null || column == null) return;

                var note = FindCompatObject(column, CompatObjectName);
                var button = FindCompatObject(column, CompatButtonObjectName);
                bool changed = false;
                if (managed) {
                    if (picking.gameObject.activeSelf) {
                        picking.gameObject.SetActive(false);
                        changed = true;
                    }
                    // Worked order on first creation, with the picker at index 4: the note is
                    // inserted at 4 and the picker shifts to 5, then the button is inserted at 5
                    // and the picker shifts to 6. The checks below then compute 4 for the note and
                    // 5 for the button, so neither moves.
                    if (note == null) {
                        note = CreateCompatNote(panel, column, picking);
                        changed = note != null || changed;
                    }
                    // The button is created only when the editor instance and ToggleEditor are
                    // bound.
                    if (button == null && _boUiInstance != null && _boToggleEditor != null) {
                        button = CreateCompatButton(panel, column, picking, container);
                        changed = button != null || changed;
                    }
                    if (note != null) {
                        if (!note.activeSelf) {
                            note.SetActive(true);
                            changed = true;
                        }
                        // The note takes the picker's place, ahead of the button. Moving an object
                        // closes the gap it leaves, so each compat object above the picker lowers
                        // the index by one.
                        int index = picking.GetSiblingIndex();
                        if (note.transform.GetSiblingIndex() < picking.GetSiblingIndex()) index--;
                        if (button != null && button.transform.GetSiblingIndex() < picking.GetSiblingIndex()) index--;
                        if (note.transform.GetSiblingIndex() != index) {
                            note.transform.SetSiblingIndex(index);
                            changed = true;
                        }
                    }
                    // Target and panel are written on every pass because one button clone stays in
                    // the column across refreshes and can outlive the container it was created
                    // for.
                    if (button != null) {
                        var click = button.GetComponent<BetterOrganisationEditorButtonAction>();
                        if (click != null) {
                            click.Target = container;
                            click.SolberoPanel = panel;
                        }
                        if (!button.activeSelf) {
                            button.SetActive(true);
                            changed = true;
                        }
                        // The button goes directly under the note. A button above the note moves
                        // the note up when it leaves, so the note's own index is then the slot
                        // under it. Without a note, the button takes the picker's slot, one lower
                        // when it already stands above the picker.
                        int index = note != null
                            ? note.transform.GetSiblingIndex() + (button.transform.GetSiblingIndex() < note.transform.GetSiblingIndex() ? 0 : 1)
                            : picking.GetSiblingIndex() - (button.transform.GetSiblingIndex() < picking.GetSiblingIndex() ? 1 : 0);
                        if (button.transform.GetSiblingIndex() != index) {
                            button.transform.SetSiblingIndex(index);
                            changed = true;
                        }
                    }
                    // Rows are cleared on each managed pass, and the slack element gets flexible
                    // height 1 so it can take the space the hidden picker left.
                    ClearPickerRows(panel);
                    SetSlackFlexible(panel, 1f);
                    // Logged once per session, not once per chest.
                    if (!_reportedSuppression) {
                        _reportedSuppression = true;
                        Plugin.Log.LogInfo("[BO UI] Suppressed the Shift+E Search/material list for a Better Organisation-managed chest.");
                    }
                } else {
                    // For an unmanaged container the clones are only hidden, so a later managed
                    // pass can show them again.
                    if (note != null && note.activeSelf) {
                        note.SetActive(false);
                        changed = true;
                    }
                    if (button != null && button.activeSelf) {
                        button.SetActive(false);
                        changed = true;
                    }
                    // A managed pass hid the picker and made the slack flexible. Both are undone,
                    // with -1 as the layout's unset flexible height.
                    if (!picking.gameObject.activeSelf) {
                        picking.gameObject.SetActive(true);
                        SetSlackFlexible(panel, -1f);
                        changed = true;
                    }
                }

                // Sets the panel's remeasure flag and calls Remeasure and Resize, each only when
                // it was bound.
                if (changed) {
                    if (_remeasureFlag != null) _remeasureFlag.SetValue(panel, true);
                    _remeasure?.Invoke(panel, null);
                    _resize?.Invoke(panel, null);
                }
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[BO UI] Could not apply Shift+E material-picker compatibility layout: " +
                    Bridge.Root(ex));
            }
        }

        /// <summary>
        /// Searches direct children only and returns the first one whose name matches.
        /// </summary>
        private static GameObject FindCompatObject(RectTransform column, string name) {
            for (int i = 0; i < column.childCount; i++) {
                var child = column.GetChild(i);
                if (child != null && child.gameObject != null && child.gameObject.name == name)
                    return child.gameObject;
            }
            return null;
        }

        /// <summary>
        /// Clones the origin element, or the mineHelp element when origin is missing, so the
        /// heading keeps the panel's own text styling. It returns null when neither exists, and
        /// Apply then tries again on its next pass.
        /// </summary>
        private static GameObject CreateCompatNote(object panel, RectTransform column, RectTransform picking) {
            var origin = _origin?.GetValue(panel) as Component;
            if (origin == null || origin.gameObject == null)
                origin = _mineHelp?.GetValue(panel) as Component;
            if (origin == null || origin.gameObject == null) return null;

            var clone = UnityEngine.Object.Instantiate(origin.gameObject);
            clone.name = CompatObjectName;
            clone.transform.SetParent(column, false);
            clone.transform.SetSiblingIndex(picking.GetSiblingIndex());
            // Takes the clone's first component of the same type as the source component, then
            // sets its text and its fontSize to 20.
            var cloneTextComponent = clone.GetComponent(origin.GetType());
            SetText(cloneTextComponent, CompatText);
            SetNumericProperty(cloneTextComponent, "fontSize", 20);
            clone.SetActive(true);
            return clone;
        }

        /// <summary>
        /// Clones the by-hand button and rewires its onClick to Click on a new
        /// BetterOrganisationEditorButtonAction. Because onClick is reached by reflection, any
        /// component type that exposes such a property works.
        /// </summary>
        private static GameObject CreateCompatButton(object panel, RectTransform column,
                RectTransform picking, Container container) {
            var byHand = _byHand?.GetValue(panel) as Component;
            if (byHand == null || byHand.gameObject == null) return null;

            var clone = UnityEngine.Object.Instantiate(byHand.gameObject);
            clone.name = CompatButtonObjectName;
            clone.transform.SetParent(column, false);
            clone.transform.SetSiblingIndex(picking.GetSiblingIndex());
            SetFirstChildText(clone, CompatButtonText);

            var cloneButton = clone.GetComponent(byHand.GetType());
            object onClick = cloneButton?.GetType()
                .GetProperty("onClick", InstanceAny)
                ?.GetValue(cloneButton, null);
            // If onClick, the Click method or a one-parameter AddListener cannot be found, the
            // clone is destroyed and null is returned, so no dead button stays in the column.
            if (onClick == null) {
                UnityEngine.Object.Destroy(clone);
                return null;
            }
            onClick.GetType().GetMethod("RemoveAllListeners", InstanceAny, null,
                Type.EmptyTypes, null)?.Invoke(onClick, null);
            var action = clone.AddComponent<BetterOrganisationEditorButtonAction>();
            action.Target = container;
            action.SolberoPanel = panel;
            var clickMethod = typeof(BetterOrganisationEditorButtonAction).GetMethod(
                nameof(BetterOrganisationEditorButtonAction.Click), InstanceAny);
            var addListener = onClick.GetType().GetMethods(InstanceAny)
                .FirstOrDefault(m => m.Name == "AddListener" && m.GetParameters().Length == 1);
            if (clickMethod == null || addListener == null) {
                UnityEngine.Object.Destroy(clone);
                return null;
            }
            // The delegate is built for whatever type AddListener's parameter declares, bound to
            // this action instance.
            var handler = Delegate.CreateDelegate(
                addListener.GetParameters()[0].ParameterType, action, clickMethod);
            addListener.Invoke(onClick, new object[] { handler });
            clone.SetActive(true);
            return clone;
        }

        /// <summary>
        /// Walks the root and its children, inactive ones included, and stops at the first
        /// component that accepts a text value.
        /// </summary>
        private static void SetFirstChildText(GameObject root, string value) {
            if (root == null) return;
            foreach (var component in root.GetComponentsInChildren<Component>(true)) {
                if (SetText(component, value)) return;
            }
        }

        /// <summary>
        /// Returns true only when the component has a writable string property named text and
        /// setting it did not throw.
        /// </summary>
        private static bool SetText(Component component, string value) {
            if (component == null) return false;
            try {
                var prop = component.GetType().GetProperty("text", InstanceAny);
                if (prop == null || !prop.CanWrite || prop.PropertyType != typeof(string))
                    return false;
                prop.SetValue(component, value, null);
                return true;
            } catch { return false; }
        }

        /// <summary>
        /// Writes the value only to an int or float property. Other property types and any failure
        /// are silently ignored.
        /// </summary>
        private static void SetNumericProperty(Component component, string name, int value) {
            if (component == null) return;
            try {
                var prop = component.GetType().GetProperty(name, InstanceAny);
                if (prop == null || !prop.CanWrite) return;
                if (prop.PropertyType == typeof(int))
                    prop.SetValue(component, value, null);
                else if (prop.PropertyType == typeof(float))
                    prop.SetValue(component, (float)value, null);
            } catch { }
        }

        /// <summary>
        /// Tries a parameterless void Close, Hide or Dismiss method first. Next it tries the listed
        /// root fields, holding either a GameObject or a Component, then the panel itself if it is
        /// a Component. If none of these works it logs a warning.
        /// </summary>
        internal static void CloseSolberoPanel(object panel) {
            if (panel == null) return;
            try {
                var type = panel.GetType();
                var closeMethod = type.GetMethods(InstanceAny)
                    .FirstOrDefault(m =>
                        (m.Name == "Close" || m.Name == "Hide" || m.Name == "Dismiss") &&
                        m.GetParameters().Length == 0 &&
                        m.ReturnType == typeof(void));
                if (closeMethod != null) {
                    closeMethod.Invoke(panel, null);
                    Plugin.Log.LogInfo("[BO UI] Closed Solbero Shift+E panel before opening Better Organisation.");
                } else {
                    foreach (var fieldName in new[] { "m_panel", "_panel", "_root", "m_root" }) {
                        var panelValue = type.GetField(fieldName, InstanceAny)?.GetValue(panel);
                        var panelObject = panelValue as GameObject;
                        // The object casts compare plain references instead of going through
                        // Unity's overloaded null check.
                        if ((object)panelObject != null) {
                            panelObject.SetActive(false);
                            Plugin.Log.LogInfo("[BO UI] Closed Solbero Shift+E panel before opening Better Organisation.");
                            return;
                        }
                        var panelComponent = panelValue as Component;
                        if ((object)panelComponent != null && panelComponent.gameObject != null) {
                            panelComponent.gameObject.SetActive(false);
                            Plugin.Log.LogInfo("[BO UI] Closed Solbero Shift+E panel before opening Better Organisation.");
                            return;
                        }
                    }
                    var fallback = panel as Component;
                    if ((object)fallback != null && fallback.gameObject != null) {
                        fallback.gameObject.SetActive(false);
                        Plugin.Log.LogInfo("[BO UI] Closed Solbero Shift+E panel before opening Better Organisation.");
                    } else {
                        Plugin.Log.LogWarning("[BO UI] Could not find Solbero's panel root to close it.");
                    }
                }
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[BO UI] Could not close Solbero Shift+E panel: " + Bridge.Root(ex));
            }
        }

        /// <summary>
        /// Does nothing without a container or the editor bindings. When the inventory view is not
        /// visible, it first calls the Gui's Show method with a null container and 1, then calls
        /// ToggleEditor for the chest.
        /// </summary>
        internal static void OpenBetterOrganisationEditor(Container container) {
            if (container == null || _boUiInstance == null || _boToggleEditor == null) return;
            try {
                var ui = _boUiInstance.GetValue(null, null);
                if (ui == null) {
                    Plugin.Log.LogWarning("[BO UI] Better Organisation UI is not ready yet.");
                    return;
                }
                bool inventoryOpen = false;
                var isVisible = typeof(InventoryGui).GetMethod("IsVisible",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null, Type.EmptyTypes, null);
                // If IsVisible cannot be found, inventoryOpen stays false and the Show call is
                // still attempted.
                if (isVisible != null) inventoryOpen = (bool)isVisible.Invoke(null, null);
                if (!inventoryOpen) {
                    var gui = _boGui?.GetValue(ui, null);
                    var show = gui?.GetType().GetMethod("Show", InstanceAny, null,
                        new[] { typeof(Container), typeof(int) }, null);
                    if (show != null) show.Invoke(gui, new object[] { null, 1 });
                }
                _boToggleEditor.Invoke(ui, new object[] { container });
                Plugin.Log.LogInfo("[BO UI] Opened Better Organisation storage rules for the current chest.");
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[BO UI] Could not open Better Organisation storage rules: " +
                    Bridge.Root(ex));
            }
        }

        /// <summary>
        /// Sets flexibleHeight by reflection on whatever object the slack field holds. A missing
        /// field or property, or any failure, leaves the layout unchanged.
        /// </summary>
        private static void SetSlackFlexible(object panel, float value) {
            try {
                var layout = _slack?.GetValue(panel);
                var prop = layout?.GetType().GetProperty("flexibleHeight", InstanceAny);
                prop?.SetValue(layout, value, null);
            } catch { }
        }
    }

    /// <summary>
    /// Added only to the cloned editor button. Apply refreshes both fields on every managed pass.
    /// </summary>
    internal sealed class BetterOrganisationEditorButtonAction : MonoBehaviour {
        internal Container Target;
        internal object SolberoPanel;

        public void Click() {
            // The Solbero panel is closed before the editor opens.
            BetterOrganisationChestPanelCompat.CloseSolberoPanel(SolberoPanel);
            // With a null Target the editor call returns at once, even though the panel has
            // already been closed.
            BetterOrganisationChestPanelCompat.OpenBetterOrganisationEditor(Target);
        }
    }
}
