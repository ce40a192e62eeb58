using UnityEngine;

namespace Champions_of_Elatt
{
    /// <summary>Shared audio settings for sounds the mod's skills play from asset bundles.</summary>
    public static class SkillAudio
    {
        /// <summary>Full volume up to this distance from the source.</summary>
        public const float MinDistance = 2f;
        /// <summary>Silent beyond this distance.</summary>
        public const float MaxDistance = 30f;

        /// <summary>
        /// Makes a bundle sound positional: fully 3D with a linear falloff between MinDistance
        /// and MaxDistance, so players far from the caster hear little or nothing.
        /// </summary>
        public static void MakeSpatial(AudioSource source)
        {
            if (source == null) return;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = MinDistance;
            source.maxDistance = MaxDistance;
            // A sound parented to a running character would otherwise bend in pitch.
            source.dopplerLevel = 0f;
        }
    }
}
