/*
 * Keeps the appearance controls on the character creation screen responsive by patching the game's
 * panel and selector classes with Harmony. Before the panel's StartInit and Show, it checks the
 * shared visual presets asset for null entries and clears the cached field so the asset is read
 * again. After those calls it widens stuck selector ranges, switches disabled controls and arrows
 * back on, and adds the panel's handlers as listeners. Finalizers on the panel's Update and on the
 * selectors' OnValueChanged swallow exceptions and do the part of the work the throw skipped. A
 * ChangeValue prefix records the frame into LastRealChange, and a per-click coroutine reads it one
 * frame later to decide whether to call ChangeValue itself.
 */
using System;
using System.Collections;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Keeps the appearance controls on the character creation screen working.
    ///
    /// Each selector sits on a CharacterCreationDisplay whose UseMinLimit / UseMaxLimit /
    /// MinLimit / MaxLimit decide how far it will go. If the visual preset asset has dead
    /// references, or a selector's range cannot move, or its arrows were switched off, the
    /// arrows do nothing while Random still works.
    ///
    /// This repairs the preset asset before the panel builds its selectors, widens ranges
    /// that cannot move, switches disabled controls back on, wires the selectors straight to
    /// the panel's handlers and finishes the work of panel/selector methods that throw.
    /// </summary>
    public static class CharacterCreationGuard
    {
        /// <summary>
        /// Set only by ShowPatch's Postfix and never cleared here, so once any panel has been
        /// shown, Open tracks that panel's IsDisplayed.
        /// </summary>
        private static CharacterCreationPanel _panel;
        /// <summary>
        /// One-shot flag, so the "presets are intact" message appears at most once. The reload path
        /// also sets it, which silences that message for the rest of the run.
        /// </summary>
        private static bool _reported;
        /// <summary>
        /// Counts controls that Limit switched back on during the current RepairSelectorLimits
        /// pass. That method reports the count and resets it to zero afterwards.
        /// </summary>
        private static int _switchedBackOn;

        /// <summary>
        /// Make sure the asset every slider reads from is fully populated BEFORE the panel
        /// tries to fill itself from it, because by then the limits are already captured.
        /// </summary>
        public static void RepairVisualPresets()
        {
            // Any exception while checking or reloading is only logged as a warning, and the
            // caller goes on into StartInit or Show.
            try
            {
                CharacterVisualsPresets presets = CharacterManager.CharacterVisualsPresets;
                // CountDead returns 0 for a null asset, so the test below must also check presets
                // for null separately to tell "missing" from "intact".
                int dead = CountDead(presets);

                if (presets != null && dead == 0)
                {
                    if (!_reported)
                    {
                        _reported = true;
                        Plugin.Log?.LogMessage(
                            "[Ambush] Character creation presets are intact - " + Describe(presets) +
                            ". If the sliders still do nothing, the assets are not the problem and the "
                            + "camera/image-effect side is where to look.");
                    }
                    return;
                }

                Plugin.Log?.LogWarning(
                    "[Ambush] Character creation presets are BROKEN before the screen opened - " +
                    (presets == null
                        ? "the asset itself is gone"
                        : dead + " dead prefab/material reference(s), " + Describe(presets)) +
                    ". Reloading them. This is what makes the sliders do nothing.");

                // Clears CharacterManager's cached preset field through reflection, then reads the
                // property again. CountDead on that fresh result decides whether the success or
                // the error line is logged.
                SideLoader.At.SetField<CharacterManager>("m_characterVisualsPresets", null);
                CharacterVisualsPresets fresh = CharacterManager.CharacterVisualsPresets;
                int stillDead = CountDead(fresh);

                _reported = true;
                if (fresh != null && stillDead == 0)
                {
                    Plugin.Log?.LogMessage(
                        "[Ambush] Presets reloaded cleanly - " + Describe(fresh) + ".");
                }
                else
                {
                    Plugin.Log?.LogError(
                        "[Ambush] Presets are STILL broken after a reload (" + stillDead +
                        " dead). The sliders will not work on this menu; loading a save and "
                        + "coming back is the only way round it until this is fixed.");
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Ambush] Could not check the character creation presets: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds up null slots across twelve preset arrays. A null asset or a null array counts as
        /// zero dead, so only present arrays with empty slots add to the total.
        /// </summary>
        private static int CountDead(CharacterVisualsPresets p)
        {
            if (p == null) return 0;

            int dead = 0;
            dead += DeadIn(p.Hairs);
            dead += DeadIn(p.MHeadsWhite);
            dead += DeadIn(p.FHeadsWhite);
            dead += DeadIn(p.MHeadsBlack);
            dead += DeadIn(p.FHeadsBlack);
            dead += DeadIn(p.MHeadsAsian);
            dead += DeadIn(p.FHeadsAsian);
            dead += DeadIn(p.Bodies);
            dead += DeadIn(p.Feet);
            dead += DeadIn(p.HairMaterials);
            dead += DeadIn(p.MSkins);
            dead += DeadIn(p.FSkins);
            return dead;
        }

        /// <summary>
        /// Uses UnityEngine.Object's overloaded ==, so destroyed assets count as null as well as
        /// never-assigned slots. For example, [hairA, null, hairB] gives 1.
        /// </summary>
        private static int DeadIn(UnityEngine.Object[] items)
        {
            if (items == null) return 0;
            int dead = 0;
            for (int i = 0; i < items.Length; i++)
                if (items[i] == null) dead++;
            return dead;
        }

        /// <summary>
        /// Summarises only four of the arrays for the log. The "male head(s)" count comes from
        /// MHeadsWhite alone.
        /// </summary>
        private static string Describe(CharacterVisualsPresets p)
        {
            if (p == null) return "no preset asset";
            return (p.Hairs != null ? p.Hairs.Length : 0) + " hair(s), "
                 + (p.Bodies != null ? p.Bodies.Length : 0) + " body/bodies, "
                 + (p.Feet != null ? p.Feet.Length : 0) + " feet, "
                 + (p.MHeadsWhite != null ? p.MHeadsWhite.Length : 0) + " male head(s)";
        }

        /// <summary>
        /// True only while the panel recorded by ShowPatch reports IsDisplayed. If reading that
        /// property throws, for example on a torn-down panel, it returns false. ChangeValueTrace
        /// uses it to limit its logging to the creation screen.
        /// </summary>
        public static bool Open
        {
            get
            {
                try
                {
                    return _panel != null && _panel.IsDisplayed;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Check the face, hair style and hair colour selectors against what the presets
        /// offer, switch them back on if they were disabled and widen ranges that cannot move.
        /// </summary>
        public static void RepairSelectorLimits(CharacterCreationPanel panel)
        {
            if (panel == null) return;

            try
            {
                // Reads the property after RepairVisualPresets has already run in the prefix, so a
                // null here means the reload did not produce an asset either.
                CharacterVisualsPresets presets = CharacterManager.CharacterVisualsPresets;
                if (presets == null)
                {
                    Plugin.Log?.LogError(
                        "[Ambush] The creation panel started with NO visual presets and they could not be loaded - the appearance sliders will not work on this menu.");
                    return;
                }

                // Each selector's upper bound is the length of one preset array. The face uses
                // MHeadsWhite regardless of gender or race. A missing array gives 0, so Limit
                // still re-enables that control but leaves its range alone.
                int repaired = 0;
                repaired += Limit(panel, "m_faceSelector", presets.MHeadsWhite != null ? presets.MHeadsWhite.Length : 0);
                repaired += Limit(panel, "m_hairStyleSelector", presets.Hairs != null ? presets.Hairs.Length : 0);
                repaired += Limit(panel, "m_hairColorSelector", presets.HairMaterials != null ? presets.HairMaterials.Length : 0);

                // _switchedBackOn was incremented by the Limit calls just above. Resetting it
                // right after keeps counts from one Show from carrying into the next.
                if (_switchedBackOn > 0)
                {
                    Plugin.Log?.LogMessage(
                        "[Ambush] " + _switchedBackOn + " appearance control(s) were re-enabled. If the sliders "
                        + "now work, THIS was the bug.");
                }
                _switchedBackOn = 0;

                // repaired counts only range changes, because Limit returns 1 just when it rewrote
                // the limits.
                if (repaired > 0)
                {
                    Plugin.Log?.LogWarning(
                        "[Ambush] " + repaired + " appearance selector(s) had a range that could not move and have "
                        + "been repaired. Without this the arrows clamp and only Random works.");
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[Ambush] Could not repair the appearance selectors: " + ex.Message);
            }
        }

        /// <summary>
        /// Wires each appearance selector straight to the panel's handler, once per panel
        /// instance, so a value change always reaches the panel.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> _rewired
            = new System.Collections.Generic.HashSet<int>();

        /// <summary>
        /// Adds the panel's three change handlers directly as listeners on each selector's
        /// IntSelector. It then re-enables the arrow buttons and gives each arrow a click fallback.
        /// </summary>
        public static void RewireSelectors(CharacterCreationPanel panel)
        {
            if (panel == null) return;

            try
            {
                // Once per panel, not per Show.
                if (!_rewired.Add(panel.GetInstanceID())) return;

                // Sum of Wire results, where each selector that was found and wired adds 1. Zero
                // means no log line.
                int wired = 0;
                // Each method group becomes a UnityAction<int>. Because AddListener stacks a new
                // listener on every call, the _rewired check above is what stops repeated Show
                // calls from adding these more than once per panel.
                wired += Wire(panel, "m_faceSelector", panel.OnHeadVariationChanged);
                wired += Wire(panel, "m_hairStyleSelector", panel.OnHairStyleChanged);
                wired += Wire(panel, "m_hairColorSelector", panel.OnHairColorChanged);

                if (wired > 0)
                {
                    Plugin.Log?.LogMessage(
                        "[Ambush] " + wired + " appearance control(s) wired straight to their handlers. The arrows "
                        + "were changing their value and telling nobody - the panel's own listeners point at an "
                        + "object that no longer exists.");
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError("[Ambush] The appearance controls could not be wired up: " + ex);
            }
        }

        /// <summary>
        /// Returns 1 when the display and its m_intSelector were both found and processed, and 0
        /// otherwise. Any exception also returns 0, even if the listener was already added before
        /// the throw.
        /// </summary>
        private static int Wire(CharacterCreationPanel panel, string field,
            UnityEngine.Events.UnityAction<int> handler)
        {
            try
            {
                // Both lookups read private fields by name through SideLoader's reflection helper.
                // A missing or wrongly typed field comes back null through the as cast, and the
                // method returns 0.
                CharacterCreationDisplay display =
                    SideLoader.At.GetField<CharacterCreationPanel>(panel, field) as CharacterCreationDisplay;
                if (display == null) return 0;

                IntSelector sel =
                    SideLoader.At.GetField<CharacterCreationDisplay>(display, "m_intSelector") as IntSelector;
                if (sel == null)
                {
                    Plugin.Log?.LogWarning("[Ambush] " + field + " has no m_intSelector to wire - its arrows cannot be reconnected.");
                    return 0;
                }

                // Adds the handler after any listeners the selector already has, without removing
                // them.
                sel.onValueChanged.AddListener(handler);

                // Switch the selector back on if it was left disabled.
                bool wasInteractable = sel.interactable;
                if (!wasInteractable) sel.interactable = true;

                // These strings only feed the log line below. An absent button is shown as "none"
                // rather than treated as an error.
                string up = sel.IncreaseButton != null ? sel.IncreaseButton.interactable.ToString() : "none";
                string down = sel.DecreaseButton != null ? sel.DecreaseButton.interactable.ToString() : "none";

                Plugin.Log?.LogMessage(
                    "[Ambush] " + field + " wired to selector #" + sel.GetInstanceID() +
                    ". selector.interactable was " + wasInteractable
                    + (wasInteractable ? "" : " - SWITCHED ON")
                    + " | IncreaseButton=" + up + " DecreaseButton=" + down);

                // Arrows are enabled before the fallbacks are attached, so a button and
                // EventTrigger that were switched off can take clicks at all.
                EnableArrow(sel.IncreaseButton, field + " increase");
                EnableArrow(sel.DecreaseButton, field + " decrease");

                // If a click never reaches the selector, drive the selector directly.
                AddClickFallback(sel, sel.IncreaseButton, +1, field + " increase");
                // The fallback hooks the Button's own onClick, so it still fires when the arrow's
                // EventTrigger route never reaches the selector.
                AddClickFallback(sel, sel.DecreaseButton, -1, field + " decrease");

                return 1;
            }
            catch
            {
                // Swallows the failure for this one selector, so the other selectors are still
                // wired.
                return 0;
            }
        }

        /// <summary>
        /// Add our own listener to the arrow button and, one frame after the click, check
        /// whether the selector's ChangeValue ran. If it did not, drive the selector directly.
        /// Because this only fires when the game's handler did NOT run, it can never move a
        /// selector twice.
        /// </summary>
        private static void AddClickFallback(IntSelector selector, Button button, int amount, string label)
        {
            // Either being null means there is nothing to attach to or nothing to drive, so no
            // listener is added.
            if (selector == null || button == null) return;

            try
            {
                // The lambda captures this selector, step and label. Every click hands a fresh
                // FallbackAfterFrame coroutine to QuestDirector.Run, so rapid clicks each get
                // their own check.
                button.onClick.AddListener(() =>
                {
                    Champions_of_Elatt.Quests.QuestDirector.Run(FallbackAfterFrame(selector, amount, label));
                });
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogMessage("[Ambush] " + label + " could not be given a fallback: " + ex.Message);
            }
        }

        /// <summary>
        /// One-shot flag, so the fallback warning is logged only the first time any arrow needs it.
        /// </summary>
        private static bool _fallbackSaid;

        /// <summary>
        /// Notes the click frame and waits one frame, then compares it with LastRealChange, which
        /// ChangeValueTrace sets for any IntSelector. For example, a click on frame 500 with
        /// LastRealChange at 500 or 501 ends quietly. If LastRealChange is still 480, it calls
        /// ChangeValue itself. That call also passes through ChangeValueTrace and moves
        /// LastRealChange forward.
        /// </summary>
        private static IEnumerator FallbackAfterFrame(IntSelector selector, int amount, string label)
        {
            int clickedOn = Time.frameCount;
            yield return null;  // the game's handler, if it ever runs, has run by now

            // Unity's null check also catches a selector destroyed during the one-frame wait, for
            // example when the screen closes.
            if (selector == null) yield break;

            // ChangeValueTrace records the frame of every call that reached ChangeValue. If
            // none happened since the click, the game's handler did not run.
            if (LastRealChange >= clickedOn) yield break;

            // Only the first use is logged. Later fallbacks still drive the selector, but without
            // a message.
            if (!_fallbackSaid)
            {
                _fallbackSaid = true;
                Plugin.Log?.LogWarning(
                    "[Ambush] " + label + " was clicked and the game's own handler never ran - driving the "
                    + "selector directly instead. The arrow's EventTrigger points at something that no longer "
                    + "exists, which no component reports and nothing can repair from outside.");
            }

            // Go through the selector's public path, as the real arrow would have.
            selector.ChangeValue(amount);
        }

        /// <summary>
        /// Forces both the Button's interactable flag and its EventTrigger component on. It warns
        /// only when one of them was off beforehand, and a button without an EventTrigger counts as
        /// fine.
        /// </summary>
        private static void EnableArrow(Button button, string label)
        {
            if (button == null) return;

            try
            {
                EventTrigger trigger = button.GetComponent<EventTrigger>();

                // Both states are captured before being overwritten, so the log shows what the
                // control looked like before this ran.
                bool wasButtonEnabled = button.interactable;
                bool wasTriggerEnabled = trigger != null && trigger.enabled;

                // Switch on BOTH the button and its EventTrigger.
                button.interactable = true;
                if (trigger != null) trigger.enabled = true;

                // A missing trigger does not count as "dead". Only a disabled button or a trigger
                // that exists but is disabled gives the warning.
                if (!wasButtonEnabled || (trigger != null && !wasTriggerEnabled))
                {
                    Plugin.Log?.LogWarning(
                        "[Ambush] " + label + " was dead - button=" + wasButtonEnabled +
                        " eventTrigger=" + (trigger == null ? "none" : wasTriggerEnabled.ToString()) +
                        ". Switched on. A disabled EventTrigger takes no clicks while the button still "
                        + "reports itself enabled, which is why this looked healthy for so long.");
                }
                else
                {
                    Plugin.Log?.LogMessage("[Ambush] " + label + ": button=" + wasButtonEnabled +
                                           " eventTrigger=" + (trigger == null ? "none" : wasTriggerEnabled.ToString()) + ".");
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogMessage("[Ambush] " + label + " could not be switched on: " + ex.Message);
            }
        }

        /// <summary>
        /// Give a selector limits it can move within, and switch it back on if it was
        /// disabled. Returns 1 when the range was repaired.
        /// </summary>
        private static int Limit(CharacterCreationPanel panel, string field, int max)
        {
            try
            {
                // Looks the display up by field name. A failed lookup returns 0 and logs a
                // warning, so it is never mistaken for a display that needed no change.
                CharacterCreationDisplay display =
                    SideLoader.At.GetField<CharacterCreationPanel>(panel, field) as CharacterCreationDisplay;

                if (display == null)
                {
                    // Never report success for something that was not checked.
                    Plugin.Log?.LogWarning(
                        "[Ambush] '" + field + "' could not be read off the creation panel - its limits "
                        + "cannot be checked, which is indistinguishable from them being fine. THIS is "
                        + "why the earlier repair reported nothing.");
                    return 0;
                }

                Plugin.Log?.LogMessage(
                    "[Ambush] " + field + ": Min=" + display.MinLimit + " Max=" + display.MaxLimit +
                    " UseMin=" + display.UseMinLimit + " UseMax=" + display.UseMaxLimit +
                    " interactable=" + display.interactable +
                    " (the presets offer " + max + ")");

                // Re-enabling happens before the max check, so a display is switched back on even
                // when the presets offer nothing for it.
                if (!display.interactable)
                {
                    display.interactable = true;
                    Plugin.Log?.LogWarning(
                        "[Ambush] " + field + " was NOT INTERACTABLE - its arrows were switched off, which is why "
                        + "it did nothing while Random still worked. Switched back on. The background fetch left it "
                        + "that way: the game disables menu input while a level loads, and this mod loads several "
                        + "behind the menu.");
                    _switchedBackOn++;
                }

                // With no preset entries there is no sensible upper bound, so the range is left as
                // it is.
                if (max <= 0) return 0;

                // A range whose max does not sit above its min (e.g. Min=1 Max=1), or that has no
                // max at all, leaves the arrows nothing to move into; widen it to what the presets offer.
                bool needsRepair = display.UseMaxLimit && !(display.MaxLimit > display.MinLimit);
                // Traces of the test: Min=1 Max=1 with UseMax set needs repair. Min=0 Max=5 with
                // UseMax set returns 0. UseMax unset with Max=3 returns 0 untouched. UseMax unset
                // with Max=0 falls through and is rewritten.
                if (display.MaxLimit > 0 && !needsRepair) return 0;

                // The rewritten range is 1..max with both limits enforced. For example, 12 hair
                // styles give MinLimit=1 and MaxLimit=12.
                display.UseMinLimit = true;
                display.UseMaxLimit = true;
                display.MinLimit = 1;
                display.MaxLimit = max;
                return 1;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// One-shot flag for Explain, so only the first Update exception is logged in full.
        /// </summary>
        private static bool _updateBlamed;

        /// <summary>
        /// Cached after the first successful lookup. While the lookup fails it stays null and is
        /// retried on each call, but _refreshMissing limits logging to once.
        /// </summary>
        private static System.Reflection.MethodInfo _refresh;
        private static bool _refreshMissing;

        // When Update throws, a pending preview refresh is lost. If the panel still wants
        // one, run RefreshCharPreview here so an arrow press still rebuilds the preview.
        private static void FinishDeferredRefresh(CharacterCreationPanel panel)
        {
            if (panel == null) return;
            try
            {
                // Reads the panel's private refresh flag. Only a boxed true goes on, so null, a
                // non-bool or false all return without refreshing.
                object wanted = SideLoader.At.GetField<CharacterCreationPanel>(panel, "m_refreshPreviewWanted");
                if (!(wanted is bool && (bool)wanted)) return;

                if (_refresh == null)
                    _refresh = HarmonyLib.AccessTools.Method(typeof(CharacterCreationPanel), "RefreshCharPreview");
                if (_refresh == null)
                {
                    if (!_refreshMissing)
                    {
                        _refreshMissing = true;
                        Plugin.Log?.LogError("[Ambush] RefreshCharPreview could not be found - the appearance sliders cannot be rescued.");
                    }
                    return;
                }

                // Invokes the private RefreshCharPreview with no arguments. An exception inside it
                // arrives wrapped by reflection and is caught below.
                _refresh.Invoke(panel, null);
            }
            catch (System.Exception ex)
            {
                // _refreshMissing is shared with the not-found case, so whichever failure happens
                // first is the only one logged.
                if (_refreshMissing) return;
                _refreshMissing = true;
                Plugin.Log?.LogError("[Ambush] The rescued preview refresh itself failed: " + ex);
            }
        }

        // Rebuilds the creation preview: destroys the current preview model, runs
        // InitHumanSNPC and asks for a preview refresh. Deliberately NOT called.
        private static System.Reflection.MethodInfo _initHuman;
        private static bool _rebuildSaid;
        private static bool _rebuildBlamed;

        private static void RebuildPreview_DoNotUse(CharacterCreationPanel panel)
        {
            if (panel == null) return;
            try
            {
                if (_initHuman == null)
                    _initHuman = HarmonyLib.AccessTools.Method(typeof(CharacterCreationPanel), "InitHumanSNPC");
                if (_initHuman == null)
                {
                    if (_rebuildBlamed) return;
                    _rebuildBlamed = true;
                    Plugin.Log?.LogError("[Ambush] InitHumanSNPC could not be found - the creation preview cannot be rebuilt, and a damaged one will be used as-is.");
                    return;
                }

                GameObject model = SideLoader.At.GetField<CharacterCreationPanel>(panel, "m_characterCreationPrefab") as GameObject;
                if (model != null) UnityEngine.Object.Destroy(model);

                _initHuman.Invoke(panel, null);
                SideLoader.At.SetField<CharacterCreationPanel>(panel, "m_refreshPreviewWanted", true);

                if (!_rebuildSaid)
                {
                    _rebuildSaid = true;
                    Plugin.Log?.LogMessage("[Ambush] The character creation preview is rebuilt from scratch each time the screen opens, so a body damaged by the background fetch is never the one you customise.");
                }
            }
            catch (System.Exception ex)
            {
                if (_rebuildBlamed) return;
                _rebuildBlamed = true;
                Plugin.Log?.LogError("[Ambush] The creation preview could not be rebuilt: " + ex);
            }
        }

        /// <summary>
        /// Frame number of the most recent IntSelector.ChangeValue call anywhere. Starting at -1
        /// puts it below any real frame, so a click before any change triggers the fallback.
        /// </summary>
        public static int LastRealChange = -1;

        /// <summary>
        /// Logs the first Update exception with its full text and stack, and later calls return at
        /// once. If Plugin.Log is null, the flag is still set, so nothing is logged later either.
        /// </summary>
        private static void Explain(System.Exception e)
        {
            if (_updateBlamed) return;
            _updateBlamed = true;

            ManualLogSource log = Plugin.Log;
            if (log == null) return;

            log.LogError("[Ambush] The character creation screen's Update is THROWING, which is why the sliders do "
                +"nothing while Random still works - Random does not go through Update. Rescued, and the "
                +"appearance controls should now respond. The cause: " + e);
        }

        /// <summary>
        /// Repairs the presets before StartInit and the selector limits after it.
        /// </summary>
        [HarmonyPatch]
        public static class StartInitPatch
        {
            /// <summary>
            /// Resolves the private StartInit by name at patch time and logs when it cannot be
            /// found.
            /// </summary>
            private static System.Reflection.MethodBase TargetMethod()
            {
                var m = AccessTools.Method(typeof(CharacterCreationPanel), "StartInit");
                if (m == null) Plugin.Log?.LogError("[Ambush] CharacterCreationPanel.StartInit could not be found - the appearance sliders cannot be protected.");
                return m;
            }

            /// <summary>
            /// Prefix and Postfix bracket StartInit. The asset is checked before the panel reads
            /// it, and the selector ranges are corrected after the panel has set them.
            /// </summary>
            private static void Prefix() { RepairVisualPresets(); }

            private static void Postfix(CharacterCreationPanel __instance) { RepairSelectorLimits(__instance); }
        }

        /// <summary>
        /// If the panel's Update throws, report it once, run the preview refresh it may have
        /// skipped, and swallow the exception.
        /// </summary>
        [HarmonyPatch]
        public static class UpdatePatch
        {
            private static System.Reflection.MethodBase TargetMethod()
            {
                // Looks up the same Update that TracePatch also patches. That patch adds a
                // Postfix, and this one adds a Finalizer.
                var m = AccessTools.Method(typeof(CharacterCreationPanel), "Update");
                if (m == null) Plugin.Log?.LogError("[Ambush] CharacterCreationPanel.Update could not be found - a broken appearance screen cannot be rescued.");
                return m;
            }

            /// <summary>
            /// Harmony calls a finalizer whether or not Update threw, and returning null suppresses
            /// the exception. The rest of that frame's Update was skipped, so FinishDeferredRefresh
            /// runs a refresh that may still be pending.
            /// </summary>
            private static Exception Finalizer(CharacterCreationPanel __instance, Exception __exception)
            {
                if (__exception == null) return null;

                CharacterCreationGuard.Explain(__exception);
                CharacterCreationGuard.FinishDeferredRefresh(__instance);

                // Swallow it.
                return null;
            }
        }

        /// <summary>
        /// Writes the refresh flag and the face selector's state to the log at most once a
        /// second while the panel updates. Lines are tagged [CreationTrace].
        /// </summary>
        [HarmonyPatch]
        public static class TracePatch
        {
            /// <summary>
            /// Starts at 0, so the first trace appears once realtimeSinceStartup reaches one
            /// second, and later traces are spaced at least one second apart.
            /// </summary>
            private static float _lastUpdateSaid;

            private static System.Reflection.MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(CharacterCreationPanel), "Update");
            }

            private static void Postfix(CharacterCreationPanel __instance)
            {
                // For example, a last log at 10.2 s skips a frame at 10.9 s and logs at 11.3 s.
                // Real time is used, so timeScale does not affect the spacing.
                if (Time.realtimeSinceStartup - _lastUpdateSaid < 1f) return;
                _lastUpdateSaid = Time.realtimeSinceStartup;

                object flag = null;
                // An unreadable flag leaves null and is logged as "unreadable" rather than
                // interrupting Update.
                try { flag = SideLoader.At.GetField<CharacterCreationPanel>(__instance, "m_refreshPreviewWanted"); } catch { }

                string selector = "?";
                // Builds a snapshot of the face display's limits and interactable state, plus its
                // IntSelector and arrow states. Any reflection failure leaves whatever part of the
                // string was already built.
                try
                {
                    CharacterCreationDisplay d = SideLoader.At.GetField<CharacterCreationPanel>(__instance, "m_faceSelector") as CharacterCreationDisplay;
                    if (d != null)
                    {
                        selector = "Min=" + d.MinLimit + " Max=" + d.MaxLimit + " display.interactable=" + d.interactable;
                        IntSelector s = SideLoader.At.GetField<CharacterCreationDisplay>(d, "m_intSelector") as IntSelector;
                        if (s != null)
                            selector += " | selector.interactable=" + s.interactable + " up=" + (s.IncreaseButton != null ? s.IncreaseButton.interactable.ToString() : "none") + " down=" + (s.DecreaseButton != null ? s.DecreaseButton.interactable.ToString() : "none");
                    }
                }
                catch { }

                Plugin.Log?.LogMessage("[CreationTrace] Update ran. m_refreshPreviewWanted = " + (flag == null ? "unreadable" : flag.ToString()) + " | face selector right now: " + selector);
            }
        }

        /// <summary>
        /// If IntSelector.OnValueChanged throws before raising its event, report it once and
        /// raise the event by hand.
        /// </summary>
        [HarmonyPatch]
        public static class ValueChangedRescue
        {
            /// <summary>
            /// One-shot flag, so only the first OnValueChanged exception is logged in full. The
            /// event is still raised by hand on every later throw.
            /// </summary>
            private static bool _blamed;

            private static System.Reflection.MethodBase TargetMethod()
            {
                var m = AccessTools.Method(typeof(IntSelector), "OnValueChanged");
                if (m == null) Plugin.Log?.LogError("[Ambush] IntSelector.OnValueChanged could not be found - a selector that throws on its click sound cannot be rescued.");
                return m;
            }

            /// <summary>
            /// Harmony binds _newValue and _invokeEvent by name to the original call's arguments.
            /// The event is raised only when the caller asked for one, and the exception is
            /// suppressed either way.
            /// </summary>
            private static Exception Finalizer(IntSelector __instance, int _newValue, bool _invokeEvent, Exception __exception)
            {
                if (__exception == null) return null;

                if (!_blamed)
                {
                    _blamed = true;
                    ManualLogSource log = Plugin.Log;
                    if (log != null)
                    {
                        log.LogError("[Ambush] IntSelector.OnValueChanged THREW before it could raise its event - which "
                            +"is why every appearance control did nothing while Random worked. Finishing the job by "
                            +"hand. The cause: " + __exception);
                    }
                }

                try
                {
                    // Raise the event the throw cut off.
                    if (_invokeEvent && __instance != null && __instance.onValueChanged != null)
                        __instance.onValueChanged.Invoke(_newValue);
                }
                catch (Exception ex)
                {
                    ManualLogSource log = Plugin.Log;
                    if (log == null) { return null; }
                    log.LogError("[Ambush] ...and raising it by hand failed too: " + ex);
                }

                return null;
            }
        }

        /// <summary>
        /// If StringSelector.OnValueChanged throws before raising its event, report it once
        /// and raise the event by hand.
        /// </summary>
        [HarmonyPatch]
        public static class StringValueChangedRescue
        {
            /// <summary>
            /// Separate one-shot flag from ValueChangedRescue's, so each selector type gets its own
            /// first report.
            /// </summary>
            private static bool _blamed;

            private static System.Reflection.MethodBase TargetMethod()
            {
                var m = AccessTools.Method(typeof(StringSelector), "OnValueChanged");
                if (m == null) Plugin.Log?.LogError("[Ambush] StringSelector.OnValueChanged could not be found - gender and race cannot be rescued.");
                return m;
            }

            /// <summary>
            /// Same pattern as ValueChangedRescue, but the event carries the chosen index _index
            /// instead of an int value.
            /// </summary>
            private static Exception Finalizer(StringSelector __instance, int _index, bool _invokeEvent, Exception __exception)
            {
                if (__exception == null) return null;

                if (!_blamed)
                {
                    _blamed = true;
                    ManualLogSource log = Plugin.Log;
                    if (log != null)
                    {
                        log.LogError("[Ambush] StringSelector.OnValueChanged THREW before raising its event - this is "
                            +"what stopped gender and race. Finishing by hand. The cause: " + __exception);
                    }
                }

                try
                {
                    // Raised only when the original call asked for an event, so silent value sets
                    // stay silent.
                    if (_invokeEvent && __instance != null && __instance.onValueChanged != null)
                        __instance.onValueChanged.Invoke(_index);
                }
                catch (Exception ex)
                {
                    ManualLogSource log = Plugin.Log;
                    if (log == null) { return null; }
                    log.LogError("[Ambush] ...and raising it by hand failed too: " + ex);
                }

                return null;
            }
        }

        /// <summary>
        /// Attribute form of a patch on OnHairStyleChanged. It logs the index and the refresh flag
        /// as they stand just after the handler returns.
        /// </summary>
        [HarmonyPatch(typeof(CharacterCreationPanel), "OnHairStyleChanged")]
        public static class HairChangedTrace
        {
            private static void Postfix(CharacterCreationPanel __instance, int _index)
            {
                object flag = null;
                try { flag = SideLoader.At.GetField<CharacterCreationPanel>(__instance, "m_refreshPreviewWanted"); } catch { }
                Plugin.Log?.LogMessage("[CreationTrace] OnHairStyleChanged(" + _index + ") fired - flag is now " + (flag == null ? "unreadable" : flag.ToString()));
            }
        }

        /// <summary>
        /// Logs each head variation change. The panel instance is not needed, so only the index is
        /// bound.
        /// </summary>
        [HarmonyPatch(typeof(CharacterCreationPanel), "OnHeadVariationChanged")]
        public static class HeadChangedTrace
        {
            private static void Postfix(int _index)
            {
                Plugin.Log?.LogMessage("[CreationTrace] OnHeadVariationChanged(" + _index + ") fired.");
            }
        }

        /// <summary>
        /// Prefix, so the line is written before RefreshCharPreview does its work, including when
        /// that work later throws.
        /// </summary>
        [HarmonyPatch(typeof(CharacterCreationPanel), "RefreshCharPreview")]
        public static class RefreshTrace
        {
            private static void Prefix()
            {
                Plugin.Log?.LogMessage("[CreationTrace] RefreshCharPreview called - the model is being rebuilt.");
            }
        }

        [HarmonyPatch(typeof(IntSelector), "ChangeValue")]
        public static class ChangeValueTrace
        {
            /// <summary>
            /// Sets LastRealChange on every ChangeValue call from any IntSelector before checking
            /// Open. The click fallback therefore sees changes made outside the creation screen
            /// too, while logging stays limited to the open panel.
            /// </summary>
            private static void Prefix(IntSelector __instance, int _amount)
            {
                CharacterCreationGuard.LastRealChange = Time.frameCount;

                if (!CharacterCreationGuard.Open) return;

                object val = null;
                // m_lastValue is read through reflection only for the log. A failed read shows as
                // "unreadable".
                try { val = SideLoader.At.GetField<IntSelector>(__instance, "m_lastValue"); } catch { }

                Plugin.Log?.LogMessage(
                    "[CreationTrace] ChangeValue(" + _amount + ") REACHED selector #" + __instance.GetInstanceID() +
                    ". value=" + (val == null ? "unreadable" : val.ToString()) +
                    " Min=" + __instance.MinLimit + " Max=" + __instance.MaxLimit +
                    " UseMin=" + __instance.UseMinLimit + " UseMax=" + __instance.UseMaxLimit +
                    " interactable=" + __instance.interactable);
            }
        }

        [HarmonyPatch]
        public static class ShowPatch
        {
            private static System.Reflection.MethodBase TargetMethod()
            {
                // new Type[0] selects the parameterless Show overload. Other overloads are not
                // patched.
                System.Reflection.MethodInfo m = AccessTools.Method(typeof(CharacterCreationPanel), "Show", new System.Type[0]);
                if (m == null) Plugin.Log?.LogError("[Ambush] CharacterCreationPanel.Show could not be found - the background fetch cannot tell when character creation is open, and may run underneath it. Appearance sliders may stop updating.");
                return m;
            }

            /// <summary>
            /// Runs on every Show, so the preset check repeats each time the screen opens. The
            /// _reported flag keeps the intact message to a single log line.
            /// </summary>
            private static void Prefix()
            {
                // The presets must be whole before the selectors read from them.
                RepairVisualPresets();
            }

            /// <summary>
            /// Order matters here. The limits and display interactable flags are set before
            /// RewireSelectors enables the inner selectors and arrows. RewireSelectors itself does
            /// nothing after the first Show of the same panel instance.
            /// </summary>
            private static void Postfix(CharacterCreationPanel __instance)
            {
                if (__instance == null) return;

                RepairSelectorLimits(__instance);
                RewireSelectors(__instance);

                // _panel is never reset to null, so "entering" is true only on the first Show in
                // the process and the message appears once.
                bool entering = _panel == null;
                _panel = __instance;
                if (entering)
                {
                    Plugin.Log?.LogMessage(
                        "[Ambush] Character creation is open - background scene fetching is blocked while it is.");
                }
            }
        }
    }
}
