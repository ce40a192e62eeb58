using BepInEx.Logging;
using SideLoader;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Static helpers that modify cloned item visuals by removing particles and physics, copying
    /// effects, desaturating, tinting, fading and hiding overlay materials. Most entry points look
    /// up the clone via SideLoader's visual link and log and return early when the item or its
    /// clone is missing.
    /// </summary>
    public static class ItemVisualCleanup
    {
        // White with a clear BLUE bias - a cold bright blue-white, instead of
        // pure white.
        public static readonly Color WhiteBlue = new Color(0.55f, 0.75f, 1.0f);

        // The texture property Unity calls '_MainTex'. PropertyToID caches the
        // integer, so each lookup is one integer compare instead of a string hash.
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");

        // Desaturated copies, keyed by the ORIGINAL texture's instance id, so a
        // shared texture still produces one shared replacement. A null value
        // marks a texture we could not desaturate - no need to retry it.
        private static readonly Dictionary<int, Texture2D> s_desaturated = new Dictionary<int, Texture2D>();

        // Colour shader properties worth tinting.
        private static readonly string[] ColorProperties = { "_TintColor", "_Color" };

        // Every colour-like property, for the dump (logging is cheap there).
        private static readonly string[] AllColorProperties =
        {
            "_TintColor", "_Color", "_EmissionColor", "_RimColor", "_SpecColor", "_BaseColor",
        };

        // ------------------------------------------------------------------
        // Colour
        // ------------------------------------------------------------------
        public static Color Hex(string hex)
        {
            // ColorUtility only accepts a leading '#', so a bare "RRGGBB" gets one added. A null
            // or empty string skips this and fails the parse below.
            if (!string.IsNullOrEmpty(hex) && hex[0] != '#') hex = "#" + hex;
            // Any string that fails to parse falls through to white, so a typo shows up as a white
            // effect plus a log line, never as an exception.
            if (ColorUtility.TryParseHtmlString(hex, out Color c)) return c;
            Plugin.Log?.LogMessage("[VisualCleanup] Could not parse color '" + hex + "' - using white.");
            return Color.white;
        }

        /// <summary>
        /// Removes the particle systems from a cloned item visual WITHOUT
        /// destroying the renderer underneath.
        ///
        /// A particle system that shares its GameObject with a mesh renderer is
        /// only silenced; a pure particle object is destroyed outright.
        /// </summary>
        public static void RemoveParticles(int itemID)
        {
            Item item = ResourcesPrefabManager.Instance.GetItemPrefab(itemID);
            if (item == null)
            {
                Plugin.Log?.LogMessage("[VisualCleanup] Item " + itemID + " not found.");
                return;
            }

            // The link exists only after the visual has been cloned. Calling this earlier finds
            // nothing and logs instead of throwing.
            CustomItemVisuals.ItemVisualsLink link = CustomItemVisuals.GetItemVisualLink(item);
            if (link == null)
            {
                Plugin.Log?.LogMessage("[VisualCleanup] No visual link for item " + itemID
                    + " (visual not cloned yet?).");
                return;
            }

            // The count covers both silenced and destroyed systems. Silenced systems that share a
            // mesh object are still counted.
            int stripped = 0;
            // The normal visual and the two special visuals are stripped separately. Any of them
            // may be null, and Strip returns 0 for a null visual.
            stripped += Strip(link.ItemVisuals);
            stripped += Strip(link.ItemSpecialVisuals);
            stripped += Strip(link.ItemSpecialFemaleVisuals);

            Plugin.Log?.LogMessage("[VisualCleanup] Item " + itemID
                + ": stripped " + stripped + " particle system(s).");
        }

        // ------------------------------------------------------------------
        // Physics
        // ------------------------------------------------------------------
        /// <summary>
        /// Removes the physics components from a cloned item visual: every
        /// Rigidbody is destroyed, and every NON-trigger collider is disabled.
        ///
        /// ONLY the visual's subtree is touched. The real item's own
        /// Rigidbody and colliders are left alone.
        /// </summary>
        public static void StripPhysics(int itemID)
        {
            Item item = ResourcesPrefabManager.Instance.GetItemPrefab(itemID);
            if (item == null)
            {
                Plugin.Log?.LogMessage("[VisualCleanup] Item " + itemID + " not found.");
                return;
            }

            CustomItemVisuals.ItemVisualsLink link = CustomItemVisuals.GetItemVisualLink(item);
            if (link == null)
            {
                Plugin.Log?.LogMessage("[VisualCleanup] No visual link for item " + itemID
                    + " (visual not cloned yet?).");
                return;
            }

            int removed = 0;
            int disabledColliders = 0;
            removed += StripPhysics(link.ItemVisuals, ref disabledColliders);
            removed += StripPhysics(link.ItemSpecialVisuals, ref disabledColliders);
            removed += StripPhysics(link.ItemSpecialFemaleVisuals, ref disabledColliders);

            Plugin.Log?.LogMessage("[VisualCleanup] Item " + itemID
                + ": removed " + removed + " Rigidbody(s), disabled "
                + disabledColliders + " non-trigger Collider(s).");
        }

        /// <summary>
        /// Returns the number of Rigidbodies destroyed. Disabled colliders are counted through the
        /// ref parameter, so one total accumulates across all three visuals.
        /// </summary>
        private static int StripPhysics(Transform visual, ref int disabledColliders)
        {
            if (visual == null) return 0;
            int removed = 0;

            // Passing true includes inactive children, so a visual that is currently hidden is
            // still stripped.
            foreach (Rigidbody rb in visual.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rb == null) continue;
                Plugin.Log?.LogMessage("[VisualCleanup]   -> destroying Rigidbody on '" + rb.name
                    + "' (mass=" + rb.mass + ", isKinematic=" + rb.isKinematic + ").");
                // Destroy is deferred to the end of the frame. Components found by a
                // GetComponentsInChildren call later in this frame may still include them.
                UnityEngine.Object.Destroy(rb);
                removed++;
            }

            foreach (Collider c in visual.GetComponentsInChildren<Collider>(true))
            {
                // Triggers are left enabled. Only solid colliders are turned off, so trigger-based
                // behaviour on the visual keeps working.
                if (c == null || c.isTrigger) continue;
                c.enabled = false;
                disabledColliders++;
            }

            return removed;
        }

        // ------------------------------------------------------------------
        // Transplanting FX from one item's visual onto another
        // ------------------------------------------------------------------
        /// <summary>
        /// Copies the particle-only children of one item's ORIGINAL visual
        /// prefab onto another item's cloned visual.
        ///
        /// With a name filter, only children whose own name or particle
        /// systems match are copied, and the copied particle systems that do
        /// not match are silenced. The copies can optionally be tinted, have
        /// their emission shape radius scaled, and be offset in position.
        /// </summary>
        public static void CopyParticles(int fromItemID, int toItemID, string nameFilter = null,
            Color? tintColor = null, float? shapeLengthScale = null, Vector3? positionOffset = null)
        {
            Item target = ResourcesPrefabManager.Instance.GetItemPrefab(toItemID);
            if (target == null)
            {
                Plugin.Log?.LogMessage("[VisualCleanup] Target item " + toItemID + " not found.");
                return;
            }

            CustomItemVisuals.ItemVisualsLink link = CustomItemVisuals.GetItemVisualLink(target);
            // Copies are parented under ItemVisuals only, so a clone without that transform has
            // nowhere to put them.
            if (link == null || link.ItemVisuals == null)
            {
                Plugin.Log?.LogMessage("[VisualCleanup] No cloned visual for item " + toItemID
                    + " (not cloned yet?).");
                return;
            }

            Item source = ResourcesPrefabManager.Instance.GetItemPrefab(fromItemID);
            if (source == null)
            {
                Plugin.Log?.LogMessage("[VisualCleanup] Source item " + fromItemID + " not found.");
                return;
            }

            // The ORIGINAL visual prefab, not a clone. Nothing here mutates the
            // source, so the real weapon keeps what it had.
            Transform sourceVisual = ResourcesPrefabManager.Instance.GetItemVisualPrefab(source.VisualPrefabPath);
            if (sourceVisual == null)
            {
                Plugin.Log?.LogMessage("[VisualCleanup] Source visual not found for item " + fromItemID
                    + " (" + source.VisualPrefabPath + ").");
                return;
            }

            int copied = 0;
            int candidates = 0;
            // Only direct children of the source visual are candidates. Each one is copied whole,
            // including any nested emitters.
            foreach (Transform child in sourceVisual)
            {
                // Only pure EMITTER children: particles, and no mesh renderer.
                bool hasParticles = child.GetComponentInChildren<ParticleSystem>(true) != null;
                // The renderer check looks at the child's own object only. A mesh deeper in its
                // subtree does not disqualify it.
                bool hasRenderer = child.GetComponent<MeshRenderer>() != null
                                   || child.GetComponent<SkinnedMeshRenderer>() != null;
                if (!hasParticles || hasRenderer) continue;

                // Build the particle list only when there is a log to write it to.
                if (Plugin.Log != null)
                {
                    StringBuilder names = new StringBuilder();
                    foreach (ParticleSystem ps in child.GetComponentsInChildren<ParticleSystem>(true))
                        names.Append((names.Length > 0 ? ", " : "") + ps.name);

                    Plugin.Log?.LogMessage("[VisualCleanup] candidate FX child #" + candidates
                        + " '" + child.name + "' particles: [" + names + "]");
                }
                // The candidate index is counted before the filter, so the "#n" numbers in the log
                // match the source's order, not the copied set.
                candidates++;

                // ONLY the named children - NOT the whole visual.
                if (!string.IsNullOrEmpty(nameFilter))
                {
                    // Match either the child's own name or any particle system
                    // under it.
                    bool childMatches = child.name.IndexOf(nameFilter,
                        StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!childMatches)
                    {
                        foreach (ParticleSystem childSystem in child.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            if (childSystem.name.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                childMatches = true;
                                break;
                            }
                        }
                    }

                    // A child matched by its own name still has non-matching systems silenced
                    // below. That can leave a copy with no active emitter.
                    if (!childMatches) continue;
                }

                // Instantiate copies the source object, so the original prefab is never modified.
                GameObject copy = UnityEngine.Object.Instantiate(child.gameObject);
                // Keeps the copy alive across scene loads, because it sits under a prefab-level
                // clone and not under a scene object.
                UnityEngine.Object.DontDestroyOnLoad(copy);

                Transform t = copy.transform;
                // worldPositionStays false keeps the source's local layout. The explicit local
                // values below then fix the final pose relative to the new parent.
                t.SetParent(link.ItemVisuals, false);
                // The offset is in the parent's local space. Null means no offset.
                t.localPosition = child.localPosition + (positionOffset ?? Vector3.zero);
                t.localRotation = child.localRotation;
                t.localScale = child.localScale;

                // The source child may be inactive in the prefab. The copy is forced active so it
                // actually emits.
                copy.SetActive(true);

                // With a filter, every copied particle system that does not
                // match it is disabled, stopped AND cleared, and its renderer
                // switched off.
                if (!string.IsNullOrEmpty(nameFilter))
                {
                    foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        if (ps.name.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) >= 0) continue;

                        ParticleSystem.EmissionModule emission = ps.emission;
                        emission.enabled = false;
                        // Disabling emission alone would leave particles already alive. Stop with
                        // clear, plus the extra Clear, removes them, and turning off the renderer
                        // hides anything left.
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        ps.Clear(true);

                        ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
                        if (psr != null) psr.enabled = false;
                    }
                }

                if (tintColor.HasValue)
                {
                    // Tinting runs after filtering, so silenced systems get tinted too. This is
                    // harmless because their renderers are off.
                    foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                        TintParticleSystem(ps, tintColor.Value);
                }

                if (shapeLengthScale.HasValue)
                {
                    foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        // Only the radius is scaled. For example, radius 0.5 with scale 2 becomes
                        // 1.0. A disabled shape is left unchanged. Cone length is not changed.
                        ParticleSystem.ShapeModule shape = ps.shape;
                        if (shape.enabled)
                            shape.radius *= shapeLengthScale.Value;
                    }
                }

                copied++;
            }

            Plugin.Log?.LogMessage("[VisualCleanup] Copied " + copied + " FX child(ren) from item "
                + fromItemID + " to " + toItemID
                + (string.IsNullOrEmpty(nameFilter) ? " (all parts)" : " (filter '" + nameFilter + "')")
                + (tintColor.HasValue ? " tinted " + tintColor.Value : "")
                + (shapeLengthScale.HasValue ? " shape-scaled x" + shapeLengthScale.Value : "")
                + (positionOffset.HasValue ? " offset " + positionOffset.Value : "")
                + ".");
        }

        // ------------------------------------------------------------------
        // Desaturation
        // ------------------------------------------------------------------
        /// <summary>
        /// DESATURATES the `_MainTex` of every material under a cloned visual.
        ///
        /// Each pixel keeps its brightest channel as a grey value and its alpha,
        /// so the picture keeps its brightness and loses its colour. Results are
        /// cached per source texture, so later calls reuse them.
        /// </summary>
        public static void WhitenTextures(GameObject root, string label = null)
        {
            if (root == null) return;

            long startTicks = Perf.Start();

            int changed = 0;
            // renderer.materials gives per-renderer material instances, so setting the texture
            // affects this clone only and not the shared prefab material.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                foreach (Material mat in renderer.materials)
                {
                    if (mat == null) continue;
                    if (!mat.HasProperty(MainTex)) continue;
                    // Only Texture2D is handled. Render textures or missing textures are skipped.
                    if (!(mat.GetTexture(MainTex) is Texture2D source)) continue;

                    // Already done for this texture - reuse the one replacement.
                    bool wasDone = s_desaturated.ContainsKey(source.GetInstanceID());
                    Texture2D whitened = Desaturated(source);
                    // Null means desaturation failed earlier or now. The material keeps its
                    // original texture.
                    if (whitened == null) continue;

                    mat.SetTexture(MainTex, whitened);
                    if (!wasDone) changed++;
                }
            }

            Perf.Stop("VisualCleanup.Whiten", startTicks);

            if (changed > 0 && label != null)
                Plugin.Log?.LogMessage("[VisualCleanup] '" + label + "': read back and desaturated "
                    + changed + " texture(s) - later casts reuse them.");
        }

        /// <summary>
        /// Desaturates every `_MainTex` a prefab's materials reference and
        /// PARKS the results in `s_desaturated`, WITHOUT touching the prefab,
        /// so the first cast does a dictionary lookup instead of the read-back.
        /// One texture per frame.
        /// </summary>
        public static IEnumerator WarmDesaturation(GameObject root, string label)
        {
            if (root == null) yield break;

            int warmed = 0;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;

                // sharedMaterials, not materials: the dictionary is keyed on the
                // texture's instanceID, so a shared texture still warms once.
                Material[] mats = renderer.sharedMaterials;
                if (mats == null) continue;

                for (int i = 0; i < mats.Length; i++)
                {
                    Material mat = mats[i];
                    if (mat == null || !mat.HasProperty(MainTex)) continue;
                    if (!(mat.GetTexture(MainTex) is Texture2D tex)) continue;

                    // Already cached, including cached failures. Skipped without yielding, so only
                    // textures that do real work take a frame.
                    if (s_desaturated.ContainsKey(tex.GetInstanceID())) continue;
                    Desaturated(tex);
                    warmed++;
                    // Yields after each read-back, spreading the GPU round trips over frames so
                    // one frame does not stall on all of them.
                    yield return null;
                }
            }

            if (warmed > 0)
                Plugin.Log?.LogMessage("[VisualCleanup] Pre-desaturated " + warmed
                    + " texture(s) for '" + label + "' - its first cast will not pay for them.");
        }

        /// <summary>
        /// The same picture with every pixel's saturation removed.
        ///
        /// The source is drawn with one `Blit` into an ARGB render target and
        /// read back with `ReadPixels`, so it need not be readable itself. The
        /// result is CACHED rather than rebuilt per cast. Returns null when the
        /// texture cannot be processed, which the caller treats as "leave it
        /// alone".
        /// </summary>
        private static Texture2D Desaturated(Texture2D src)
        {
            int instanceID = src.GetInstanceID();
            // A cached null is returned as well, so a texture that failed once is never processed
            // again.
            if (s_desaturated.TryGetValue(instanceID, out Texture2D cached)) return cached;

            Texture2D result = null;
            RenderTexture rt = null;
            // Saved so the finally block can restore whatever render target the caller had active.
            RenderTexture previous = RenderTexture.active;

            try
            {
                // Uses the source's own size with no depth buffer. The blit lets a non-readable
                // texture be copied through the GPU.
                rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;

                result = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
                // ReadPixels reads from RenderTexture.active, so the target must be set above
                // before this call.
                result.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);

                Color[] pixels = result.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color c = pixels[i];
                    // The maximum channel gives the HSV value. For example, (0.2, 0.8, 0.4)
                    // becomes grey 0.8 with the same alpha, so colour goes but brightness stays.
                    float v = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                    pixels[i] = new Color(v, v, v, c.a);
                }
                result.SetPixels(pixels);
                // Mipmaps are not recalculated, and the texture stays readable
                // (makeNoLongerReadable false).
                result.Apply(false, false);

                UnityEngine.Object.DontDestroyOnLoad(result);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage("[VisualCleanup] Could not desaturate '" + src.name
                    + "': " + e.Message);
                // A partial result is destroyed so a half-built texture is neither cached nor
                // leaked.
                if (result != null) UnityEngine.Object.Destroy(result);
                result = null;
            }
            finally
            {
                // Restoring the active target and releasing the temporary happen on success and on
                // failure alike.
                RenderTexture.active = previous;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
            }

            // Cache the NULL too, so an unreadable texture is not retried on
            // every cast.
            s_desaturated[instanceID] = result;
            return result;
        }

        // ------------------------------------------------------------------
        // Material / colour tinting
        // ------------------------------------------------------------------
        /// <summary>
        /// Fades a cloned visual by scaling alpha by `scale` (0..1): the
        /// particle systems' start colour, colour over lifetime and trail
        /// colours (single colour and two-colour modes), and the `_TintColor`
        /// and `_Color` of every material.
        ///
        /// Colours are deliberately left UNTOUCHED: only alpha changes.
        /// </summary>
        public static void FadeHierarchy(GameObject root, float scale, string label = null)
        {
            if (root == null) return;
            // Scales above 1 are clamped to 1 and therefore do nothing. Negative scales become 0,
            // which makes the visual fully transparent.
            scale = Mathf.Clamp01(scale);
            // At full scale nothing would change, so the walk is skipped.
            if (scale >= 1f) return;

            int systems = 0;
            int materials = 0;

            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                ParticleSystem.MainModule main = ps.main;
                // Particle module structs are write-through views. Assigning to them changes the
                // system itself, which is why copies are mutated and not reassigned.
                main.startColor = FadeGradient(main.startColor, scale);

                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                // Gradient-mode colours pass through FadeGradient unchanged, so only constant and
                // two-constant colours fade.
                if (col.enabled) col.color = FadeGradient(col.color, scale);

                ParticleSystem.TrailModule trails = ps.trails;
                if (trails.enabled)
                {
                    trails.colorOverLifetime = FadeGradient(trails.colorOverLifetime, scale);
                    trails.colorOverTrail = FadeGradient(trails.colorOverTrail, scale);
                }

                systems++;
            }

            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                // Instanced materials again, so fading one clone does not fade others that share
                // the prefab material.
                foreach (Material mat in renderer.materials)
                {
                    if (mat == null) continue;
                    for (int i = 0; i < ColorProperties.Length; i++)
                    {
                        if (!mat.HasProperty(ColorProperties[i])) continue;
                        Color c = mat.GetColor(ColorProperties[i]);
                        // Counted once per property, so a material with both _TintColor and _Color
                        // adds 2.
                        mat.SetColor(ColorProperties[i], new Color(c.r, c.g, c.b, c.a * scale));
                        materials++;
                    }
                }
            }

            if (label != null)
                Plugin.Log?.LogMessage("[VisualCleanup] Faded " + label + " to " + (scale * 100f)
                    + "% (" + systems + " particle systems, " + materials
                    + " materials). Colours untouched.");
        }

        private static Color FadeAlpha(Color c, float scale)
        {
            return new Color(c.r, c.g, c.b, c.a * scale);
        }

        private static ParticleSystem.MinMaxGradient FadeGradient(ParticleSystem.MinMaxGradient g, float scale)
        {
            // Only the Color and TwoColors modes are faded.
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(FadeAlpha(g.color, scale));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(FadeAlpha(g.colorMin, scale), FadeAlpha(g.colorMax, scale));
                default:
                    // Gradient modes are left as they are.
                    return g;
            }
        }

        /// <summary>
        /// Recolours a cloned visual: its particle systems, its colour shader
        /// properties, its lights and its colour fades.
        ///
        /// HUE IS FORCED rather than multiplied: every colour takes the tint's
        /// RGB, and only the original ALPHA is kept (scaled by the tint's).
        /// </summary>
        /// <param name="root">The cloned visual.</param>
        /// <param name="tint">The colour to force.</param>
        public static void TintHierarchy(GameObject root, Color tint, string label = null, bool log = true)
        {
            if (root == null) return;

            int systems = 0, materials = 0, lights = 0, fades = 0;

            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                TintParticleSystem(ps, tint);
                systems++;
            }

            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                foreach (Material mat in renderer.materials)
                    if (TintMaterial(mat, tint)) materials++;
            }

            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                if (light == null) continue;
                // Lights take the tint in full, including its alpha.
                light.color = tint;
                lights++;
            }

            foreach (VFXFadeColor fade in root.GetComponentsInChildren<VFXFadeColor>(true))
            {
                if (fade == null) continue;

                // HUE FORCED, alpha kept.
                fade.FadeToColor = new Color(tint.r, tint.g, tint.b, fade.FadeToColor.a);
                fades++;
            }

            if (log)
                Plugin.Log?.LogMessage("[VisualCleanup] Tinted " + (label ?? root.name)
                    + " to " + tint + " (" + systems + " particle systems, "
                    + materials + " materials, " + lights + " lights, "
                    + fades + " color fades).");
        }

        /// <summary>
        /// Dumps every colour-like shader property on a cloned hierarchy, and
        /// each particle system's start colour.
        /// </summary>
        public static void LogMaterialColors(GameObject root, string label)
        {
            if (root == null) return;

            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                // sharedMaterials, so logging creates no material instances.
                foreach (Material mat in renderer.sharedMaterials)
                {
                    if (mat == null || mat.shader == null) continue;

                    StringBuilder sb = new StringBuilder();
                    foreach (string prop in AllColorProperties)
                    {
                        if (!mat.HasProperty(prop)) continue;
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(prop).Append("=").Append(mat.GetColor(prop));
                    }

                    Plugin.Log?.LogMessage("[VisualCleanup] " + label + " | " + renderer.name
                        + " | shader '" + mat.shader.name + "' | "
                        + (sb.Length > 0 ? sb.ToString() : "no colour properties"));
                }
            }

            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                ParticleSystem.MainModule main = ps.main;
                Plugin.Log?.LogMessage("[VisualCleanup] " + label + " | PS '" + ps.name
                    + "' startColor mode=" + main.startColor.mode + " value=" + main.startColor.color
                    + " colorOverLifetime=" + ps.colorOverLifetime.enabled);
            }
        }

        // ------------------------------------------------------------------
        // The overlay layer
        // ------------------------------------------------------------------
        /// <summary>
        /// Hides the renderers that carry an overlay material on a cloned
        /// visual rather than removing them.
        ///
        /// A renderer whose EVERY material contains `matNameContains` is
        /// disabled. A renderer that also has other materials keeps them; only
        /// its matching slots are replaced with an invisible material, so the
        /// item's own geometry stays.
        /// </summary>
        public static void HideOverlay(int itemID, string matNameContains)
        {
            Item item = ResourcesPrefabManager.Instance.GetItemPrefab(itemID);
            if (item == null)
            {
                Plugin.Log?.LogMessage("[VisualCleanup] Item " + itemID + " not found.");
                return;
            }

            CustomItemVisuals.ItemVisualsLink link = CustomItemVisuals.GetItemVisualLink(item);
            if (link == null || link.ItemVisuals == null)
            {
                Plugin.Log?.LogMessage("[VisualCleanup] No cloned visual for item " + itemID + ".");
                return;
            }

            int hidden = 0;
            foreach (Renderer renderer in link.ItemVisuals.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials is read here and written back below. This changes the renderer's
                // material slots only, not the materials themselves.
                Material[] mats = renderer.sharedMaterials;
                if (mats == null || mats.Length == 0) continue;

                Plugin.Log?.LogMessage("[VisualCleanup] renderer '" + renderer.name
                    + "' materials: [" + string.Join(", ", Array.ConvertAll(mats,
                        m => m != null ? m.name : "null")) + "]");

                // Null slots count toward neither flag. A renderer with only nulls and matches
                // therefore counts as all-overlay and is disabled.
                bool any = false, all = true;
                foreach (Material m in mats)
                {
                    if (m == null) continue;
                    // A null matchNameContains makes IndexOf throw. An empty one matches every
                    // material, so every renderer would be disabled.
                    if (m.name.IndexOf(matNameContains, StringComparison.OrdinalIgnoreCase) >= 0) any = true;
                    else all = false;
                }

                if (!any) continue;

                if (all)
                {
                    renderer.enabled = false;
                    hidden++;
                    Plugin.Log?.LogMessage("[VisualCleanup]   -> hid dedicated overlay renderer '"
                        + renderer.name + "'.");
                }
                else
                {
                    // SLOT-precise: replace only the MATCHING submeshes so the
                    // item's own geometry keeps its materials.
                    Material[] reduced = (Material[])mats.Clone();
                    for (int i = 0; i < reduced.Length; i++)
                    {
                        Material m = reduced[i];
                        if (m == null) continue;
                        if (m.name.IndexOf(matNameContains, StringComparison.OrdinalIgnoreCase) >= 0)
                            reduced[i] = InvisibleMaterial();
                    }
                    renderer.sharedMaterials = reduced;

                    hidden++;
                    Plugin.Log?.LogMessage("[VisualCleanup]   -> replaced overlay submesh material on '"
                        + renderer.name + "' with an invisible one.");
                }
            }

            Plugin.Log?.LogMessage("[VisualCleanup] Hid " + hidden + " '" + matNameContains
                + "' overlay renderer(s) on item " + itemID + ".");
        }

        private static Material InvisibleMaterial()
        {
            if (s_invisible == null)
            {
                // Tries shaders in order, falling back when one is missing from the build. If none
                // is found, the Material constructor gets null.
                s_invisible = new Material(Shader.Find("UI/Default")
                    ?? Shader.Find("Sprites/Default")
                    ?? Shader.Find("Standard"));
                // Fully transparent colour, so the replaced submesh draws nothing visible in
                // shaders that honour alpha.
                s_invisible.color = new Color(0, 0, 0, 0);
                // 4000 = Overlay.
                s_invisible.renderQueue = 4000;
                // Created once and shared by every caller. It survives scene loads so the replaced
                // slots keep a live material.
                UnityEngine.Object.DontDestroyOnLoad(s_invisible);
            }
            return s_invisible;
        }
        private static Material s_invisible;

        /// <summary>
        /// Counts silenced systems and destroyed ones alike. Destroying an object also destroys its
        /// children, and the list gathered earlier still holds those children, so nested systems
        /// can each add to the count.
        /// </summary>
        private static int Strip(Transform visual)
        {
            if (visual == null) return 0;
            int removed = 0;

            foreach (ParticleSystem ps in visual.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                GameObject go = ps.gameObject;

                // Destroying this object would also remove the visual root or any mesh it or its
                // children carry, so the system is only silenced in place.
                if (go == visual.gameObject
                    || go.GetComponentInChildren<MeshRenderer>(true) != null
                    || go.GetComponentInChildren<SkinnedMeshRenderer>(true) != null)
                {
                    // Shares its object or subtree with a mesh, or is the root: silence it but keep the mesh renderer intact.
                    ParticleSystem.EmissionModule em = ps.emission;
                    em.enabled = false;
                    // Stop with StopEmittingAndClear also clears the system, so this earlier Clear
                    // only makes sure nothing is left before the renderer is disabled.
                    ps.Clear(true);
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                    ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
                    if (psr != null) psr.enabled = false;
                }
                else
                {
                    // Pure particle object - nothing hangs off it worth keeping.
                    UnityEngine.Object.Destroy(go);
                }

                removed++;
            }

            return removed;
        }

        // ------------------------------------------------------------------
        // Diagnostics
        // ------------------------------------------------------------------
        /// <summary>
        /// Dumps a cloned visual's particle system setup to the log: simulation
        /// space, lifetime, speed, transform, emission shape, render mode and
        /// trails, optionally only under children whose name matches.
        /// </summary>
        public static void LogParticleSystemSetup(int itemID, string childNameFilter)
        {
            Item item = ResourcesPrefabManager.Instance.GetItemPrefab(itemID);
            if (item == null)
            {
                Plugin.Log?.LogMessage("[VisualCleanup] Item " + itemID + " not found.");
                return;
            }

            CustomItemVisuals.ItemVisualsLink link = CustomItemVisuals.GetItemVisualLink(item);
            if (link == null || link.ItemVisuals == null)
            {
                Plugin.Log?.LogMessage("[VisualCleanup] No cloned visual for item " + itemID + ".");
                return;
            }

            // The filter applies to direct children only. All systems nested under a matching
            // child are logged.
            foreach (Transform child in link.ItemVisuals)
            {
                if (!string.IsNullOrEmpty(childNameFilter)
                    && child.name.IndexOf(childNameFilter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                foreach (ParticleSystem ps in child.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = ps.main;
                    ParticleSystem.ShapeModule shape = ps.shape;
                    ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
                    ParticleSystem.TrailModule trails = ps.trails;

                    Plugin.Log?.LogMessage(
                        "[VisualCleanup] PS '" + ps.name + "' under '" + child.name + "': "
                        + "simSpace=" + main.simulationSpace
                        + " startLifetime=" + DescribeCurve(main.startLifetime)
                        + " startSpeed=" + DescribeCurve(main.startSpeed)
                        + " localPosition=" + ps.transform.localPosition
                        + " localScale=" + ps.transform.localScale);

                    Plugin.Log?.LogMessage(
                        "[VisualCleanup]   shape.enabled=" + shape.enabled
                        + " shapeType=" + shape.shapeType
                        + " scale=" + shape.scale
                        + " radius=" + shape.radius
                        + " length(cone)=" + (shape.shapeType == ParticleSystemShapeType.Cone ? shape.length.ToString() : "n/a"));

                    Plugin.Log?.LogMessage(
                        "[VisualCleanup]   renderMode=" + (psr != null ? psr.renderMode.ToString() : "NULL")
                        + " trailsEnabled=" + trails.enabled + (trails.enabled ? " trailLifetime=" + DescribeCurve(trails.lifetime) : ""));
                }
            }
        }

        private static string DescribeCurve(ParticleSystem.MinMaxCurve c)
        {
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant: return c.constant.ToString();
                case ParticleSystemCurveMode.TwoConstants: return c.constantMin + "-" + c.constantMax;
                // Curve modes have no single number, so only the mode name is printed.
                default: return c.mode.ToString();
            }
        }

        private static bool TintMaterial(Material mat, Color tint)
        {
            if (mat == null) return false;
            bool any = false;

            for (int i = 0; i < ColorProperties.Length; i++)
            {
                if (!mat.HasProperty(ColorProperties[i])) continue;
                Color c = mat.GetColor(ColorProperties[i]);

                // HDR colours are left alone.
                if (Mathf.Max(c.r, Mathf.Max(c.g, c.b)) > 1.0f) continue;

                // Take the tint's colour, keep the alpha (scaled by the tint's).
                mat.SetColor(ColorProperties[i],
                    new Color(tint.r, tint.g, tint.b, c.a * tint.a));
                any = true;
            }

            return any;
        }

        /// <summary>
        /// Forces the tint onto an emitter's colour, keeping only its alpha
        /// (scaled by the tint's).
        /// </summary>
        private static Color ForceHueKeepAlpha(Color c, Color tint)
        {
            return new Color(tint.r, tint.g, tint.b, c.a * tint.a);
        }

        private static void TintParticleSystem(ParticleSystem ps, Color tint)
        {
            ParticleSystem.MainModule main = ps.main;
            main.startColor = TintGradient(main.startColor, tint);

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            if (col.enabled) col.color = TintGradient(col.color, tint);

            ParticleSystem.TrailModule trails = ps.trails;
            if (trails.enabled)
            {
                trails.colorOverLifetime = TintGradient(trails.colorOverLifetime, tint);
                trails.colorOverTrail = TintGradient(trails.colorOverTrail, tint);
            }
        }

        private static ParticleSystem.MinMaxGradient TintGradient(ParticleSystem.MinMaxGradient g, Color tint)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    // Constant colours take the tint's RGB, with the original alpha multiplied by
                    // the tint's alpha.
                    return new ParticleSystem.MinMaxGradient(ForceHueKeepAlpha(g.color, tint));

                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(ForceHueKeepAlpha(g.colorMin, tint), ForceHueKeepAlpha(g.colorMax, tint));

                case ParticleSystemGradientMode.Gradient:
                    // A new Gradient is built, so the original asset, which may be shared, is
                    // never changed.
                    return new ParticleSystem.MinMaxGradient(TintGradientAsset(g.gradient, tint));

                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(
                        TintGradientAsset(g.gradientMin, tint),
                        TintGradientAsset(g.gradientMax, tint));

                default:
                    // Random colour mode is left as it is.
                    return g;
            }
        }

        private static Gradient TintGradientAsset(Gradient source, Color tint)
        {
            // Key times are copied unchanged, so the alpha fade keeps its timing while the colour
            // becomes flat.
            Gradient result = new Gradient();

            // Colour keys take the tint; alpha keys keep the source's alpha,
            // scaled by the tint's.
            GradientColorKey[] colorKeys = new GradientColorKey[source.colorKeys.Length];
            for (int i = 0; i < colorKeys.Length; i++)
                colorKeys[i] = new GradientColorKey(tint, source.colorKeys[i].time);

            GradientAlphaKey[] alphaKeys = new GradientAlphaKey[source.alphaKeys.Length];
            for (int i = 0; i < alphaKeys.Length; i++)
                alphaKeys[i] = new GradientAlphaKey(source.alphaKeys[i].alpha * tint.a, source.alphaKeys[i].time);

            result.SetKeys(colorKeys, alphaKeys);
            return result;
        }
    }
}
