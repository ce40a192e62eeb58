using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Soft blue-green healing palette. Each tint is pre-shaded at a lower
    /// alpha so additive particles/lights stay soft instead of blowing out
    /// white where they overlap. Colours are drawn at random from
    /// Variations, so repeated casts don't look identical.
    /// </summary>
    public static class HealingPalette
    {
        /// <summary>How long a healing cast remembers its colour, in seconds.</summary>
        public const float CastWindowSeconds = 10f;

        /// <summary>
        /// Time.time at roll time plus the chosen colour, used to expire the entry.
        /// </summary>
        private class Cast
        {
            public float At;
            public Color Tint;
        }

        private static readonly Dictionary<string, Cast> _casts =
            new Dictionary<string, Cast>();

        // One rolled colour per (character, cast), shared by every piece of
        // the effect. A character's colour is reused for CastWindowSeconds
        // after it was rolled; after that the next request rolls again.
        public static Color CastTint(Character caster)
        {
            // Casters with no usable UID get a fresh colour on each call, so their effect pieces
            // may differ.
            if (caster == null) return Roll();

            string uid;
            try { uid = caster.UID.ToString(); }
            catch { return Roll(); }
            if (string.IsNullOrEmpty(uid)) return Roll();

            Cast cast;
            // The window is measured from the roll, not from the last lookup, so a long cast
            // rerolls after 10 seconds.
            if (_casts.TryGetValue(uid, out cast) &&
                Time.time - cast.At <= CastWindowSeconds)
            {
                return cast.Tint;
            }

            // Entries are only replaced or removed by EndCast, never pruned, so the dictionary
            // holds one entry per UID seen.
            cast = new Cast { At = Time.time, Tint = Roll() };
            _casts[uid] = cast;
            return cast.Tint;
        }

        // Called when a cast ends, so the next one rolls again instead of
        // reusing the last. The time limit still applies if this never fires.
        public static void EndCast(Character caster)
        {
            if (caster == null) return;
            // Failures while reading the UID are swallowed; with no entry removed the time limit
            // still applies.
            try { _casts.Remove(caster.UID.ToString()); }
            catch { }
        }

        public const string GreenHex = "8ff0b5";
        public const string GreenCyanHex = "7fe8c7";
        public const string CyanGreenHex = "6fe0d8";
        public const string CyanHex = "5fd8ea";
        public const string SustainedHex = "77e4cf";

        // Alpha applied to every tint.
        public const float Intensity = 0.6f;

        private static Color Shade(string hex)
        {
            Color c = ItemVisualCleanup.Hex(hex);
            // Clamp keeps alpha in 0..1 if Intensity is set out of range.
            c.a = Mathf.Clamp01(Intensity);
            return c;
        }

        /// <summary>
        /// Static field initialisers run in textual order, so the hex constants above must stay
        /// declared before these.
        /// </summary>
        public static readonly Color Green = Shade(GreenHex);
        public static readonly Color GreenCyan = Shade(GreenCyanHex);
        public static readonly Color CyanGreen = Shade(CyanGreenHex);
        public static readonly Color Cyan = Shade(CyanHex);
        public static readonly Color Sustained = Shade(SustainedHex);

        /// <summary>
        /// Sustained is left out, so Roll never returns it.
        /// </summary>
        public static readonly Color[] Variations = new Color[] { Green, GreenCyan, CyanGreen, Cyan };

        /// <summary>
        /// The int overload of Random.Range excludes the maximum, so every index from 0 to Length -
        /// 1 can come up.
        /// </summary>
        public static Color Roll() =>
            Variations[Random.Range(0, Variations.Length)];
    }
}
