using System;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Recolours a ghostly glow - particles, glow materials and lights - to a new hue while
    /// keeping each part's own brightness and alpha, so the glow's shading survives and only its
    /// colour changes. The boost multiplies the material and light intensity on top.
    /// </summary>
    public static class SpectralGlowRecolour
    {
        public class Target
        {
            public int ItemID;
            public string Hex;
            public float GlowBoost;

            public Target(int itemID, string hex, float glowBoost)
            {
                ItemID = itemID;
                Hex = hex;
                GlowBoost = glowBoost;
            }
        }

        /// <summary>Items whose visual carries a glow inherited from the item they were cloned from.</summary>
        public static readonly Target[] Targets =
        {
            // The talisman is cloned from the ghost eye, whose glow it shares with the eyes it opens.
            new Target(WatcherEyesTalisman.ItemID, WatcherEyesTalisman.WatcherPurple, WatcherEyesTalisman.WatcherGlow),
        };

        private static readonly string[] GlowColorProperties = { "_TintColor", "_Color" };
        private const string EmissionProperty = "_EmissionColor";

        /// <summary>Recolours every target item's cloned visuals. Runs at pack load.</summary>
        public static void ApplyAll()
        {
            foreach (Target target in Targets)
            {
                Item item = ResourcesPrefabManager.Instance.GetItemPrefab(target.ItemID);
                if (item == null)
                {
                    Plugin.Log?.LogMessage("[SpectralGlow] Item " + target.ItemID + " not found.");
                    continue;
                }

                CustomItemVisuals.ItemVisualsLink link = CustomItemVisuals.GetItemVisualLink(item);
                if (link == null)
                {
                    Plugin.Log?.LogMessage("[SpectralGlow] No visual link for item " + target.ItemID + " (visual not cloned yet?).");
                    continue;
                }

                Color colour = ItemVisualCleanup.Hex(target.Hex);
                string label = item.Name + " (" + target.ItemID + ")";
                RecolourGlow(link.ItemVisuals, null, colour, label, target.GlowBoost, true);
                RecolourGlow(link.ItemSpecialVisuals, null, colour, label + " special", target.GlowBoost, true);
                RecolourGlow(link.ItemSpecialFemaleVisuals, null, colour, label + " special female", target.GlowBoost, true);
            }
        }

        /// <summary>
        /// Recolours the glow under root. With a part filter, only parts whose name or a parent's
        /// name (up to root) contains it are touched. Materials are instanced per renderer, so a
        /// material shared with other objects keeps its colour.
        /// </summary>
        public static void RecolourGlow(Transform root, string partFilter, Color colour, string label, float glowBoost, bool log)
        {
            if (root == null) return;

            // The hue at full brightness; each part's own brightness is multiplied back in.
            float peak = Mathf.Max(colour.r, Mathf.Max(colour.g, colour.b));
            Color hue = peak > 0f ? new Color(colour.r / peak, colour.g / peak, colour.b / peak, 1f) : Color.white;
            float boost = glowBoost > 0f ? glowBoost : 1f;

            int systems = 0, materials = 0, lights = 0;

            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null || !Matches(ps.transform, root, partFilter)) continue;
                ParticleSystem.MainModule main = ps.main;
                main.startColor = Recolour(main.startColor, hue);
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                if (col.enabled) col.color = Recolour(col.color, hue);
                systems++;
            }

            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !Matches(renderer.transform, root, partFilter)) continue;
                foreach (Material mat in renderer.materials)
                {
                    if (mat == null) continue;
                    bool changed = false;
                    foreach (string prop in GlowColorProperties)
                    {
                        if (!mat.HasProperty(prop)) continue;
                        mat.SetColor(prop, Shift(mat.GetColor(prop), hue, boost));
                        changed = true;
                    }
                    if (mat.HasProperty(EmissionProperty))
                    {
                        mat.SetColor(EmissionProperty, Shift(mat.GetColor(EmissionProperty), hue, boost));
                        changed = true;
                    }
                    if (changed) materials++;
                }
            }

            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                if (light == null || !Matches(light.transform, root, partFilter)) continue;
                light.color = hue;
                light.intensity *= boost;
                lights++;
            }

            if (log)
                Plugin.Log?.LogMessage("[SpectralGlow] Recoloured " + (label ?? root.name) + " to " + colour + " x" + boost
                    + " (" + systems + " particle systems, " + materials + " materials, " + lights + " lights).");
        }

        private static bool Matches(Transform t, Transform root, string partFilter)
        {
            if (string.IsNullOrEmpty(partFilter)) return true;
            for (Transform cur = t; cur != null; cur = cur.parent)
            {
                if (cur.name.IndexOf(partFilter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (cur == root) break;
            }
            return false;
        }

        /// <summary>The hue at the colour's own brightness (its brightest channel) times boost, alpha kept.</summary>
        private static Color Shift(Color c, Color hue, float boost)
        {
            float v = Mathf.Max(c.r, Mathf.Max(c.g, c.b)) * boost;
            return new Color(hue.r * v, hue.g * v, hue.b * v, c.a);
        }

        private static ParticleSystem.MinMaxGradient Recolour(ParticleSystem.MinMaxGradient g, Color hue)
        {
            // Particle colours are stored clamped, so they take the hue at their own brightness
            // without the boost.
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Shift(g.color, hue, 1f));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Shift(g.colorMin, hue, 1f), Shift(g.colorMax, hue, 1f));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Recolour(g.gradient, hue));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Recolour(g.gradientMin, hue), Recolour(g.gradientMax, hue));
                default:
                    return g;
            }
        }

        /// <summary>A new gradient, so a gradient asset shared with other effects is left as it was.</summary>
        private static Gradient Recolour(Gradient source, Color hue)
        {
            Gradient result = new Gradient();
            GradientColorKey[] colorKeys = new GradientColorKey[source.colorKeys.Length];
            for (int i = 0; i < colorKeys.Length; i++)
                colorKeys[i] = new GradientColorKey(Shift(source.colorKeys[i].color, hue, 1f), source.colorKeys[i].time);
            result.SetKeys(colorKeys, source.alphaKeys);
            return result;
        }
    }
}
