using System;
using System.Collections.Generic;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Where each coordinate-spawned NPC belongs right now. An NPC whose place follows the story
    /// registers a function that is asked again every time it is placed; every other NPC stands
    /// where its template says. A scene name that is no real scene keeps the NPC out of the world.
    /// </summary>
    public static class NpcPlacement
    {
        public class Placement
        {
            public readonly string Scene;
            public readonly Vector3 Position;
            public readonly Vector3 Rotation;

            public Placement(string scene, Vector3 position, Vector3 rotation)
            {
                Scene = scene;
                Position = position;
                Rotation = rotation;
            }

            /// <summary>Exact, case-sensitive match, the way scene names are compared everywhere else.</summary>
            public bool IsIn(string scene) => !string.IsNullOrEmpty(Scene) && Scene == scene;

            public override string ToString() => Scene + " " + Position;
        }

        private static readonly Dictionary<string, Func<Placement>> _registered = new Dictionary<string, Func<Placement>>();

        /// <summary>
        /// A later registration for the same UID replaces the earlier one.
        /// </summary>
        public static void Register(string uid, Func<Placement> resolve)
        {
            if (string.IsNullOrEmpty(uid) || resolve == null) return;
            _registered[uid] = resolve;
            // Written into the template at once, so even the first scene load spawns it in the
            // right place.
            For(uid);
        }

        /// <summary>
        /// The registered placement when there is one, else the template's own scene and spot;
        /// null when the NPC has neither (it is summoned, never placed). Resolving a registered
        /// placement also writes it into the template, so SideLoader's own spawn on the next
        /// scene load agrees with it.
        /// </summary>
        internal static Placement For(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return null;
            CustomCharacters.Templates.TryGetValue(uid, out SL_Character template);

            if (_registered.TryGetValue(uid, out Func<Placement> resolve))
            {
                Placement placement;
                try
                {
                    placement = resolve();
                }
                catch (Exception ex)
                {
                    // A throwing resolver leaves the template as it was, and the NPC is not moved.
                    Plugin.Log?.LogWarning("[NpcSpawn] The placement for '" + uid + "' threw: " + ex.Message);
                    return null;
                }
                if (placement != null && template != null)
                {
                    template.SceneToSpawn = placement.Scene;
                    template.SpawnPosition = placement.Position;
                    template.SpawnRotation = placement.Rotation;
                }
                return placement;
            }

            if (template == null || string.IsNullOrEmpty(template.SceneToSpawn)) return null;
            return new Placement(template.SceneToSpawn, template.SpawnPosition, template.SpawnRotation);
        }
    }
}
