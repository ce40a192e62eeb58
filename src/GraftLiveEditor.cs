using System;
using BepInEx;
using UnityEngine;

namespace Champions_of_Elatt
{
    // Runtime helper for tuning a weapon/shield graft WHILE IT'S EQUIPPED -
    // nudge the prop around using keyboard shortcuts with immediate visual
    // feedback instead of a full game restart + re-equip per change.
    //
    // USAGE:
    //   1. Equip the target weapon/shield, set Enabled = true at runtime;
    //      an on-screen overlay shows the current mode + each offset's
    //      exact value.
    //
    //   2. Call GraftLiveEditor.Watch(<itemID>, <donorItemID>) once the
    //      graft is registered - from that point on its offsets stay
    //      live-editable.
    //
    //   Modal keyboard controls:
    //
    //     /        cycle edit mode: Position -> Rotation -> Pivot -> Scale
    //     , / .    X axis -/+ by 0.1   (hold Shift for 1.0 instead)
    //     ; / '    Y axis -/+ by 0.1   (hold Shift for 1.0 instead)
    //     - / =    Z axis -/+ by 0.1   (hold Shift for 1.0 instead)
    //     \        print the current effective values to the log
    //
    //   Initial mode defaults to Rotation - switch with `/` from there.
    //
    //   Copy the printed values into the graft registrations, then set
    //   Enabled = false again so nothing stays live-editable.
    public class GraftLiveEditor : MonoBehaviour
    {
        /// <summary>
        /// Order matters: CycleMode steps through these by integer value modulo 4, so adding a mode
        /// means updating that modulus.
        /// </summary>
        private enum Mode { Position, Rotation, Pivot, Scale }

        /// <summary>Flip false to disable this editor again without removing any Watch call sites.</summary>
        public static bool Enabled = false;
        /// <summary>
        /// Only one graft is edited at a time; a later Watch call replaces it, and a failed lookup
        /// clears it to null, which disables the editor.
        /// </summary>
        private static GraftedVisuals.Graft _target;
        private static Mode _mode = Mode.Rotation;

        /// <summary>
        /// Built lazily inside OnGUI because GUI.skin may only be read from OnGUI; shared
        /// statically across instances.
        /// </summary>
        private static GUIStyle _boxStyle;
        private static GUIStyle _titleStyle;
        private static GUIStyle _modeStyle;
        private static GUIStyle _rowStyle;
        private static GUIStyle _activeRowStyle;
        private static GUIStyle _keyStyle;

        /// <summary>
        /// Watch the grafted visual for targetItemID + donorItemID, as found
        /// by GraftedVisuals.Find.
        /// </summary>
        public static void Watch(int targetItemID, int donorItemID)
        {
            // Assigned before the null check, so a failed lookup also drops any previously watched
            // graft.
            _target = GraftedVisuals.Find(targetItemID, donorItemID);
            if (_target == null)
            {
                Plugin.Log?.LogMessage($"[LiveEdit] no registered graft for target {targetItemID} donor {donorItemID} - nothing to edit.");
                return;
            }
            Plugin.Log?.LogMessage($"[LiveEdit] watching '{_target.Label}'. / cycles Position/Rotation/Pivot/Scale, \\ prints current values, , . ; ' - = adjust X/Y/Z by 0.1 (hold Shift for 1.0). Starting mode: {_mode}.");
        }

        private void Update()
        {
            // Both the flag and a resolved target are required; Enabled alone does nothing until
            // Watch succeeds.
            if (!Enabled || _target == null) return;

            // Mode switch and dump consume the frame, so an axis key pressed in the same frame is
            // ignored.
            if (Input.GetKeyDown(KeyCode.Slash)) { CycleMode(); return; }
            if (Input.GetKeyDown(KeyCode.Backslash)) { DumpValues(); return; }

            // Shift only changes the step size; it does not make keys repeat, since GetKeyDown
            // fires once per press.
            float step = (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) ? 1f : 0.1f;
            Vector3 delta = Vector3.zero;
            bool changed = false;

            // Opposite keys on one axis pressed together cancel to zero but still count as a
            // change, so the graft is rebuilt anyway.
            if (Input.GetKeyDown(KeyCode.Comma))     { delta.x -= step; changed = true; }
            if (Input.GetKeyDown(KeyCode.Period))    { delta.x += step; changed = true; }
            if (Input.GetKeyDown(KeyCode.Semicolon)) { delta.y -= step; changed = true; }
            if (Input.GetKeyDown(KeyCode.Quote))     { delta.y += step; changed = true; }
            if (Input.GetKeyDown(KeyCode.Minus))     { delta.z -= step; changed = true; }
            if (Input.GetKeyDown(KeyCode.Equals))    { delta.z += step; changed = true; }

            if (!changed) return;

            switch (_mode)
            {
                case Mode.Position: _target.PositionOffset += delta; break;
                case Mode.Rotation: _target.RotationOffset += delta; break;
                // The first nudge on an unset pivot starts from zero, e.g. pressing . gives (0.10,
                // 0, 0) and turns the override on; it never reverts to null here.
                case Mode.Pivot: _target.RotationPivotOverride = (_target.RotationPivotOverride ?? Vector3.zero) + delta; break;
                case Mode.Scale:
                    // Scale is one number, so every axis pair drives it; with several keys at once
                    // X wins over Y and Y over Z.
                    float single = delta.x != 0f ? delta.x : (delta.y != 0f ? delta.y : delta.z);
                    // Floor of 0.05 keeps the prop from reaching zero or negative scale, e.g. 0.10
                    // minus 1.0 with Shift gives 0.05.
                    _target.Scale = Mathf.Max(0.05f, _target.Scale + single);
                    break;
            }

            // Offsets are only read on build, so the prop must be rebuilt for a change to show.
            GraftedVisuals.RebuildAndReattach(_target);
            DumpValues();
        }

        private void EnsureStyles()
        {
            // Styles are created once; every style is set together, so checking one is enough.
            if (_boxStyle != null) return;
            _boxStyle = new GUIStyle(GUI.skin.box);
            _titleStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = 14 };
            _titleStyle.normal.textColor = Color.white;
            _modeStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = 13 };
            _modeStyle.normal.textColor = Color.yellow;
            _rowStyle = new GUIStyle(GUI.skin.label) { fontSize = 12 };
            _rowStyle.normal.textColor = new Color(0.85f, 0.85f, 0.85f);
            _activeRowStyle = new GUIStyle(_rowStyle) { fontStyle = FontStyle.Bold };
            _activeRowStyle.normal.textColor = Color.yellow;
            _keyStyle = new GUIStyle(GUI.skin.label) { fontSize = 11 };
            _keyStyle.normal.textColor = new Color(0.7f, 0.85f, 1f);
        }

        private void OnGUI()
        {
            if (!Enabled || _target == null) return;
            EnsureStyles();

            float w = 360f;
            float x = 10f, y = 10f;
            // Fixed 210 px box height; extra rows or larger fonts will overflow the background.
            GUI.Box(new Rect(x, y, w, 210f), GUIContent.none, _boxStyle);
            y += 8f;

            Label(x + 8, ref y, w - 16, $"Graft Live Editor - {_target.Label}", _titleStyle);
            Label(x + 8, ref y, w - 16, $"Editing: {_mode}   (press / to switch)", _modeStyle);
            y += 4f;
            Row(x + 8, ref y, w - 16, "Position", _target.PositionOffset, _mode == Mode.Position);
            Row(x + 8, ref y, w - 16, "Rotation", _target.RotationOffset, _mode == Mode.Rotation);
            Label(x + 8, ref y, w - 16, $"{(_mode == Mode.Scale ? "> " : "   ")}Scale:    {_target.Scale:F2}", _mode == Mode.Scale ? _activeRowStyle : _rowStyle);
            Label(x + 8, ref y, w - 16, $"{(_mode == Mode.Pivot ? "> " : "   ")}Pivot:    {(_target.RotationPivotOverride.HasValue ? Short(_target.RotationPivotOverride.Value) : "(default)")}", _mode == Mode.Pivot ? _activeRowStyle : _rowStyle);

            y += 6f;
            Label(x + 8, ref y, w - 16, ",  .   -X / +X          ; '   -Y / +Y          -  =   -Z / +Z", _keyStyle);
            Label(x + 8, ref y, w - 16, $"hold Shift = step 1.0 instead of 0.1", _keyStyle);
            Label(x + 8, ref y, w - 16, $"/  = switch what's being edited        \\  = print to log", _keyStyle);
        }

        private void Row(float x, ref float y, float w, string label, Vector3 v, bool active)
            => Label(x, ref y, w, $"{(active ? "> " : "   ")}{label}: {Short(v)}", active ? _activeRowStyle : _rowStyle);

        private void Label(float x, ref float y, float w, string text, GUIStyle style)
        {
            // Each row's height comes from its text and width, so wrapped lines push the following
            // rows down.
            float h = style.CalcHeight(new GUIContent(text), w);
            GUI.Label(new Rect(x, y, w, h), text, style);
            y += h + 2f;
        }

        private static string Short(Vector3 v) => $"({v.x:F2}, {v.y:F2}, {v.z:F2})";

        private static void CycleMode()
        {
            // Wraps Scale back to Position, e.g. Scale is 3, (3 + 1) % 4 = 0.
            _mode = (Mode)(((int)_mode + 1) % 4);
            Plugin.Log?.LogMessage($"[LiveEdit] mode -> {_mode}");
        }

        private static void DumpValues()
        {
            if (_target == null) return;
            // Printed as C# literals with an f suffix so they can be pasted into the graft
            // registration; F2 rounds to two decimals, which is finer than the 0.1 step.
            Plugin.Log?.LogMessage($"[LiveEdit] '{_target.Label}' [editing {_mode}] - positionOffset: {Code(_target.PositionOffset)} | rotationOffset: {Code(_target.RotationOffset)} | scale: {_target.Scale:F2}f | rotationPivotOverride: {(_target.RotationPivotOverride.HasValue ? Code(_target.RotationPivotOverride.Value) : "null")}");
        }

        /// <summary>
        /// Also used for the pivot; a missing pivot is printed as null to match an unset override.
        /// </summary>
        private static string Code(Vector3 v) => $"new Vector3({v.x:F2}f, {v.y:F2}f, {v.z:F2}f)";
    }
}
