using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using System;
using UnityEngine;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Applies persistent in-world glow (billboarded sprite + point light)
    /// to a custom item's visual prefab. Same approach for any item: call
    /// AddSteadyGlow with its item ID, a local position inside the item, a
    /// scale for how big the glow sprite is, and a colour. Works on every
    /// visual variant the item has.
    ///
    /// To find the numbers for a new item, call
    /// ItemGlowEffect.LogMeshBounds(itemID) once - it logs the visual's
    /// renderer bounds relative to the visual root so you can read off the
    /// position/size range directly.
    /// </summary>
    public static class ItemGlowEffect
    {
        // Adds a steady billboarded-sprite + point-light glow to an item's
        // visual prefab, via SideLoader's GetItemVisualLink. ItemVisuals,
        // ItemSpecialVisuals and ItemSpecialFemaleVisuals all get the glow.
        //
        // position is relative to the visual's root transform, not world
        // space - the glow rides along with the item everywhere.
        //
        // Logs on every call rather than silently no-opping on a miss.
        public static void AddSteadyGlow(int itemID, Vector3 localPosition, float scale, Color color, float lightRange = 0.6f, float lightIntensity = 1.5f)
        {
            Item item = ResourcesPrefabManager.Instance.GetItemPrefab(itemID);
            if (item == null)
            {
                Plugin.Log?.LogMessage($"[GlowEffect] Item {itemID} not found.");
                return;
            }

            // Only SideLoader-cloned visuals have a link; calling before the clone exists logs and
            // adds nothing, with no retry.
            CustomItemVisuals.ItemVisualsLink link = CustomItemVisuals.GetItemVisualLink(item);
            if (link == null)
            {
                Plugin.Log?.LogMessage($"[GlowEffect] No visual link for item {itemID} (visual not cloned yet?).");
                return;
            }

            // AddTo silently no-ops on a null transform, so there's no harm
            // in always passing all three variants.
            int count = 0;
            // Repeated calls add another glow child each time; nothing checks for an existing
            // SteadyGlow object.
            count += AddTo(link.ItemVisuals, itemID, localPosition, scale, color, lightRange, lightIntensity);
            count += AddTo(link.ItemSpecialVisuals, itemID, localPosition, scale, color, lightRange, lightIntensity);
            count += AddTo(link.ItemSpecialFemaleVisuals, itemID, localPosition, scale, color, lightRange, lightIntensity);
            Plugin.Log?.LogMessage($"[GlowEffect] Item {itemID}: added glow to {count} visual variant(s) at {localPosition} scale={scale}");
        }

        // One-shot diagnostic: logs each renderer's bounds in the visual
        // root's local space, so you can see the visual's actual size and
        // center in ItemVisuals.transform's own coordinates.
        public static void LogMeshBounds(int itemID)
        {
            Item item = ResourcesPrefabManager.Instance.GetItemPrefab(itemID);
            if (item == null) { Plugin.Log?.LogMessage($"[GlowEffect] Item {itemID} not found."); return; }

            CustomItemVisuals.ItemVisualsLink link = CustomItemVisuals.GetItemVisualLink(item);
            if (link == null || link.ItemVisuals == null)
            {
                Plugin.Log?.LogMessage($"[GlowEffect] No visual link for item {itemID}.");
                return;
            }

            Transform visual = link.ItemVisuals;
            Plugin.Log?.LogMessage($"[GlowEffect] root '{visual.name}' localScale={visual.localScale} lossyScale={visual.lossyScale}");

            // Includes inactive renderers, so hidden parts also show up in the output.
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
            {
                // Renderer.bounds is world-axis-aligned; transform each of
                // the 8 corners into the root's local space first, then
                // min/max those.
                Bounds b = r.bounds;
                // Seeded with extreme values so the first corner always replaces them.
                Vector3 localMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 localMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose min or max on x, y and z, so 0 to 7 visits all
                    // eight corners.
                    Vector3 worldCorner = new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z);
                    // Uses the root's current transform, so a scaled or rotated root is accounted
                    // for, e.g. a lossyScale of 2 halves the sizes.
                    Vector3 localCorner = visual.InverseTransformPoint(worldCorner);
                    localMin = Vector3.Min(localMin, localCorner);
                    localMax = Vector3.Max(localMax, localCorner);
                }
                Plugin.Log?.LogMessage($"[GlowEffect] renderer '{r.name}' LOCAL(relative to root) min={localMin} max={localMax} center={(localMin + localMax) / 2} size={localMax - localMin}");
            }
        }

        // One-shot diagnostic: logs each mesh's submesh count and its
        // renderer's material slots.
        public static void LogSubmeshInfo(int itemID)
        {
            Item item = ResourcesPrefabManager.Instance.GetItemPrefab(itemID);
            if (item == null) { Plugin.Log?.LogMessage($"[GlowEffect] Item {itemID} not found."); return; }

            CustomItemVisuals.ItemVisualsLink link = CustomItemVisuals.GetItemVisualLink(item);
            if (link == null || link.ItemVisuals == null) { Plugin.Log?.LogMessage($"[GlowEffect] No visual link for item {itemID}."); return; }

            // Plain and skinned meshes are listed separately because SkinnedMeshRenderer has no
            // MeshFilter; -1 stands for a missing mesh or renderer.
            foreach (MeshFilter mf in link.ItemVisuals.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = mf.sharedMesh;
                Renderer r = mf.GetComponent<Renderer>();
                var mats = r != null ? r.sharedMaterials : null;
                Plugin.Log?.LogMessage($"[GlowEffect] MeshFilter '{mf.name}' mesh='{(mesh != null ? mesh.name : "NULL")}' subMeshCount={(mesh != null ? mesh.subMeshCount : -1)} renderer.sharedMaterials.Length={(mats != null ? mats.Length : -1)} materialNames=[{(mats != null ? string.Join(", ", Array.ConvertAll(mats, m => m != null ? m.name : "null")) : "")}]");
            }
            foreach (SkinnedMeshRenderer smr in link.ItemVisuals.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh mesh = smr.sharedMesh;
                Material[] mats = smr.sharedMaterials;
                Plugin.Log?.LogMessage($"[GlowEffect] SkinnedMeshRenderer '{smr.name}' mesh='{(mesh != null ? mesh.name : "NULL")}' subMeshCount={(mesh != null ? mesh.subMeshCount : -1)} sharedMaterials.Length={(mats != null ? mats.Length : -1)} materialNames=[{(mats != null ? string.Join(", ", Array.ConvertAll(mats, m => m != null ? m.name : "null")) : "")}]");
            }
        }

        // Adds the glow child (a billboarded sprite + a point light) under
        // visual. Returns 1 if the visual existed and the child was added,
        // 0 if it was null.
        private static int AddTo(Transform visual, int itemID, Vector3 localPosition, float scale, Color color, float lightRange, float lightIntensity)
        {
            if (visual == null) return 0;
            GameObject glow = new GameObject("SteadyGlow_" + itemID);
            // false keeps the local values below relative to the visual rather than keeping the
            // world pose.
            glow.transform.SetParent(visual, false);
            glow.transform.localPosition = localPosition;
            // Scales the whole glow object, so the sprite's size follows scale, e.g. scale 0.2
            // gives a 0.2-unit sprite at 64 pixels per unit.
            glow.transform.localScale = Vector3.one * scale;

            // Billboard child - always faces the camera so it reads
            // correctly from the front AND the side.
            GameObject billboard = new GameObject("GlowBillboard");
            billboard.transform.SetParent(glow.transform, false);
            SpriteRenderer sr = billboard.AddComponent<SpriteRenderer>();
            sr.sprite = GetOrCreateGlowSprite();
            sr.color = color;
            // One material shared by every glow; each sprite's colour comes from
            // SpriteRenderer.color.
            sr.material = GetOrCreateAdditiveMaterial();
            billboard.AddComponent<GlowBillboard>();

            // Point light - gives a halo of actual scene-lighting too.
            var light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = lightRange;
            light.intensity = lightIntensity;
            // Shadows are off so the small light does not cast shadows from the item's own mesh.
            light.shadows = LightShadows.None;
            return 1;
        }

        private static Sprite s_glowSprite;
        private static Material s_additiveMat;

        // Procedural soft-falloff white circle texture -> sprite, built once
        // and reused by every glow.
        private static Sprite GetOrCreateGlowSprite()
        {
            if (s_glowSprite != null) return s_glowSprite;

            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            // Centre sits between pixels 31 and 32, so distance is symmetric; 31.5 px is the
            // radius where alpha reaches 0.
            float cx = 32f - 0.5f, cy = 32f - 0.5f, max = 31.5f;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(cx, cy)) / max;
                    float a = Mathf.Clamp01(1f - dist);
                    // Squaring makes the falloff soft, e.g. halfway out alpha is 0.25 rather than
                    // 0.5.
                    a = a * a;
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            tex.Apply();
            // Kept across scene loads because the cached static references would otherwise point
            // at destroyed objects.
            UnityEngine.Object.DontDestroyOnLoad(tex);

            // 64 pixels per unit makes the sprite 1 world unit across before the glow's scale.
            s_glowSprite = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
            UnityEngine.Object.DontDestroyOnLoad(s_glowSprite);
            return s_glowSprite;
        }

        private static Material GetOrCreateAdditiveMaterial()
        {
            if (s_additiveMat != null) return s_additiveMat;
            // Tried in order; Sprites/Default is alpha-blended rather than additive, so the look
            // changes if only it is found.
            var shader = Shader.Find("Particles/Additive")
                ?? Shader.Find("Legacy Shaders/Particles/Additive")
                ?? Shader.Find("Sprites/Default");
            s_additiveMat = new Material(shader);
            UnityEngine.Object.DontDestroyOnLoad(s_additiveMat);
            return s_additiveMat;
        }
    }

    // Rotates its own transform to always face the scene camera, so the
    // glow sprite reads correctly from any angle.
    public class GlowBillboard : MonoBehaviour
    {
        private void LateUpdate()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            // Copies the camera's rotation instead of aiming at its position, so all sprites stay
            // parallel to the view plane.
            transform.rotation = cam.transform.rotation;
        }
    }
}
