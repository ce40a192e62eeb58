/*
 * Maps imbue preset IDs to a display label, an optional half-transparent tint and the name of a
 * blast effect. Table holds the known presets. For returns the table entry, or for an unknown ID a
 * fallback with no tint and the default chimes blast.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    public class ImbueLook
    {
        public string Blast;
        public Color? Tint;
        public string Label;

        private const string Drum = "DrumReverbBlastSmall";
        private const string Green = "B6E38C";
        private const string Orange = "FF8C1A";
        private const string Blue = "A8E6FF";
        private const string Wind = "bff4de";
        private const string Light = "fff0d9";

        public ImbueLook(string label, string hex = null, string blast = null)
        {
            Label = label;
            // A null or empty blast falls back to "ChimesReverbBlastSmall". In the table only the
            // Drum entries override it.
            Blast = string.IsNullOrEmpty(blast) ? "ChimesReverbBlastSmall" : blast;
            if (!string.IsNullOrEmpty(hex))
            {
                Color c = ItemVisualCleanup.Hex(hex);
                // Mathf.Clamp01(0.5f) is always 0.5, so every tint gets alpha 0.5 whatever the hex
                // gave. With no hex, Tint stays null.
                c.a = Mathf.Clamp01(0.5f);
                Tint = c;
            }
        }

        public static ImbueLook For(int presetID)
        {
            ImbueLook look;
            // A key present with a null value also takes the fallback. For example, For(999)
            // returns a new look labelled "imbue preset 999".
            if (Table.TryGetValue(presetID, out look) && look != null) return look;
            return new ImbueLook("imbue preset " + presetID.ToString());
        }

        /// <summary>
        /// The presetID argument is ignored; the result is the constructor's label.
        /// </summary>
        public string Describe(int presetID)
        {
            return Label;
        }

        /// <summary>
        /// These are shared instances. For hands back the same object each time, so changing a
        /// field on a returned look changes it for every later caller.
        /// </summary>
        public static readonly Dictionary<int, ImbueLook> Table = new Dictionary<int, ImbueLook>()
        {
            {200, new ImbueLook("Poison Imbue",            Green)},
            {201, new ImbueLook("Greater Poison Imbue",    Green)},
            {202, new ImbueLook("Fire Imbue",              Orange)},
            {203, new ImbueLook("Greater Fire Imbue",      Orange)},
            {204, new ImbueLook("Frost Imbue",             Blue)},
            {205, new ImbueLook("Greater Frost Imbue",     Blue)},
            {206, new ImbueLook("Lightning Imbue")},
            {207, new ImbueLook("Greater Lightning Imbue")},
            {208, new ImbueLook("Greater Ethereal Imbue",  null, Drum)},
            {209, new ImbueLook("Wind Imbue",              Wind)},
            {210, new ImbueLook("Reflection Imbue",        "FFFFFF")},
            {211, new ImbueLook("Greater Decay Imbue",     Green)},
            {212, new ImbueLook("Decay Shield Imbue",      Green)},
            {213, new ImbueLook("Ethereal Shield Imbue",   null, Drum)},
            {214, new ImbueLook("Fire Shield Imbue",       Orange)},
            {215, new ImbueLook("Frost Shield Imbue",      Blue)},
            {216, new ImbueLook("Lightning Shield Imbue")},
            {217, new ImbueLook("Mystic Fire Imbue",       Orange)},
            {218, new ImbueLook("Mystic Frost Imbue",      Blue)},
            {219, new ImbueLook("Divine Light Imbue",      Light)},
            {220, new ImbueLook("Ethereal Imbue",          null, Drum)},
            {221, new ImbueLook("Light Imbue",             Light)}
        };
    }
}
