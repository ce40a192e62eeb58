/*
 * Builds the list of scene effects for the ritual site: a corruption smoke above the Dreamer's
 * ambush spot, one fissure for each entry in FissurePoints, and, for each outer smoke centre, a
 * smoke ringed by a cluster of fissures placed through ClusterOffsets. The Dreamer's spot is
 * looked up in RitualEnemySpawner.Spots on every call to Entries. If no spot carries the matching
 * body, only that one smoke is left out and a warning is logged. Fissure effect names cycle
 * through SceneFXLibrary.Fissures by index, so the number of points does not have to match the
 * number of names.
 */
using System.Collections.Generic;
using UnityEngine;
using Champions_of_Elatt.NPCs;

namespace Champions_of_Elatt.Quests
{
    public static class ConfluxScenery
    {
        /// <summary>
        /// Lifts only the Dreamer's smoke, by 0.5 units above the spot's position; fissures and
        /// outer smokes sit exactly at their points.
        /// </summary>
        public const float SmokeHeight = 0.5f;
        /// <summary>
        /// Added once per outer field index: field 0 keeps ClusterFacings as they are, and field 1
        /// turns each by 137 degrees, so 24 becomes 161.
        /// </summary>
        public const float ClusterFacingTwist = 137f;

        public const float FadeOutSeconds = 1.5f;

        // The Dreamer's corruption smoke follows the 'EliteImmaculate' row of the ambush table.
        private const string DreamerBody = "EliteImmaculate";

        public static SceneFX.Entry[] Entries()
        {
            List<SceneFX.Entry> entries = new List<SceneFX.Entry>();

            // No point, no smoke: without the Dreamer's spot the smoke is not placed.
            Vector3? dreamer = DreamerPoint();
            if (dreamer != null)
            {
                entries.Add(new SceneFX.Entry(
                    "FX_Smoke_Corruption_A",
                    dreamer.Value + Vector3.up * SmokeHeight,
                    0f, 1f));
            }

            // The fissures around the ritual site, each with its own facing.
            for (int i = 0; i < FissurePoints.Length; i++)
            {
                // The index wraps around the library length; with a library of 4 names, for
                // example, fissure 5 reuses name index 1.
                string fx = SceneFXLibrary.Fissures[i % SceneFXLibrary.Fissures.Length];
                // Facings pair with points by index, and any point past the end of FissureFacings
                // gets 0 degrees; both arrays hold 15 entries, so every fissure here gets its
                // listed facing.
                float facing = i < FissureFacings.Length ? FissureFacings[i] : 0f;
                entries.Add(new SceneFX.Entry(fx, FissurePoints[i], 0f, 1f).Turned(facing));
            }

            // Two outer smoke fields, each ringed by a fissure cluster; every further
            // field's cluster is turned another 137 degrees.
            for (int f = 0; f < OuterSmokePoints.Length; f++)
            {
                Vector3 at = OuterSmokePoints[f];

                entries.Add(new SceneFX.Entry("FX_Smoke_Corruption_A", at, 0f, 1f));

                for (int i = 0; i < ClusterOffsets.Length; i++)
                {
                    // Shifting by f * 3 starts each field at a different place in the library, so
                    // field 1's first fissure uses name index 3 (wrapped by the library length).
                    string fx = SceneFXLibrary.Fissures[(i + f * 3) % SceneFXLibrary.Fissures.Length];
                    // The offsets are horizontal: the Vector2's y goes to Z, and every fissure
                    // keeps the centre's height.
                    Vector3 point = new Vector3(
                        at.x + ClusterOffsets[i].x,
                        at.y,
                        at.z + ClusterOffsets[i].y);
                    // Facings are not wrapped to 360, so field 1 with base 311 passes 448 to
                    // Turned.
                    float facing = ClusterFacings[i % ClusterFacings.Length] + ClusterFacingTwist * f;
                    entries.Add(new SceneFX.Entry(fx, point, 0f, 1f).Turned(facing));
                }
            }

            return entries.ToArray();
        }

        /// <summary>
        /// Returns the position of the first non-null spot whose Body equals the constant exactly;
        /// later matches are ignored.
        /// </summary>
        private static Vector3? DreamerPoint()
        {
            foreach (RitualEnemySpawner.Spot spot in RitualEnemySpawner.Spots)
            {
                if (spot == null) continue;
                if (spot.Body != DreamerBody) continue;
                return spot.Position;
            }

            Plugin.Log?.LogWarning("[SceneFX] No 'EliteImmaculate' in the ambush table - the Dreamer's corruption smoke has nowhere to go and is skipped.");
            return null;
        }

        public static readonly Vector3[] FissurePoints =
        {
            new Vector3(-356.5f, -19.95f, -84.5f), new Vector3(-358.8f, -19.95f, -87.9f),
            new Vector3(-360.9f, -19.95f, -84.2f), new Vector3(-357.9f, -19.95f, -81.6f),
            new Vector3(-361.3f, -19.95f, -89.1f), new Vector3(-355.9f, -19.95f, -89.6f),
            new Vector3(-359.6f, -19.95f, -79.9f), new Vector3(-362.2f, -19.95f, -86.6f),
            new Vector3(-354.9f, -19.95f, -82.7f), new Vector3(-358.2f, -19.95f, -91.4f),
            new Vector3(-352.8f, -19.95f, -87.2f), new Vector3(-364.1f, -19.95f, -81.9f),
            new Vector3(-363.5f, -19.95f, -92.3f), new Vector3(-356.7f, -19.95f, -77.3f),
            new Vector3(-361.8f, -19.95f, -76.4f),
        };

        // One distinct facing per fissure.
        public static readonly float[] FissureFacings =
        {
            17f, 214f, 96f, 303f, 141f, 58f, 260f, 331f, 189f, 74f, 286f, 122f, 351f, 45f,
            233f,
        };

        public static readonly Vector3[] OuterSmokePoints =
        {
            new Vector3(-374.351f, -19.883f, -70.683f), new Vector3(-378.422f, -19.808f, -105.933f),
        };

        // Offsets, not absolutes: applied around each OuterSmokePoints centre (x to X, y to Z).
        public static readonly Vector2[] ClusterOffsets =
        {
            new Vector2(2.7f, 1.5f), new Vector2(-3.4f, 2.1f), new Vector2(0.9f, -3.6f),
            new Vector2(-2.3f, -2.8f), new Vector2(4.2f, -0.6f),
        };

        public static readonly float[] ClusterFacings = { 24f, 197f, 311f, 88f, 142f };
    }
}
