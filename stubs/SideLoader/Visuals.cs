// Stand-in for SideLoader so the plug-in can run here: textures, sprites, materials and item visual links.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace SideLoader
{
    public static class CustomTextures
    {
        public enum SpriteBorderTypes { ItemIcon, SkillTreeIcon }

        // Reads the image file into a texture named after it; without the engine's decoder the
        // pixels stay a blank placeholder. Null when the file is missing.
        public static Texture2D LoadTexture(string filePath, bool mipmap, bool linear)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                SL.LogWarning("CustomTextures.LoadTexture: no file '" + filePath + "'.");
                return null;
            }
            Texture2D tex = new Texture2D(4, 4, TextureFormat.RGBA32, mipmap);
            ImageConversion.LoadImage(tex, File.ReadAllBytes(filePath));
            tex.name = Path.GetFileNameWithoutExtension(filePath);
            return tex;
        }

        public static Sprite CreateSprite(Texture2D texture, SpriteBorderTypes borderType)
        {
            if (texture == null)
            {
                return null;
            }
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = texture.name;
            return sprite;
        }

        public static List<SL_Material.ShaderProperty> GetProperties(Material material)
        {
            List<SL_Material.ShaderProperty> list = new List<SL_Material.ShaderProperty>();
            Shader shader = material?.shader;
            if (shader == null)
            {
                return list;
            }
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                string name = shader.GetPropertyName(i);
                switch (shader.GetPropertyType(i))
                {
                    case ShaderPropertyType.Color:
                        list.Add(new SL_Material.ColorProp { Name = name, Value = material.GetColor(name) });
                        break;
                    case ShaderPropertyType.Vector:
                        list.Add(new SL_Material.VectorProp { Name = name, Value = material.GetVector(name) });
                        break;
                    case ShaderPropertyType.Float:
                    case ShaderPropertyType.Range:
                        list.Add(new SL_Material.FloatProp { Name = name, Value = material.GetFloat(name) });
                        break;
                }
            }
            return list;
        }
    }

    public class SL_Material
    {
        public abstract class ShaderProperty
        {
            public string Name;
        }

        public class FloatProp : ShaderProperty
        {
            public float Value;
        }

        public class ColorProp : ShaderProperty
        {
            public Color Value;
        }

        public class VectorProp : ShaderProperty
        {
            public Vector4 Value;
        }
    }

    public static class CustomItemVisuals
    {
        public class ItemVisualsLink
        {
            public Sprite ItemIcon;
            public Transform ItemVisuals;
            public Transform ItemSpecialVisuals;
            public Transform ItemSpecialFemaleVisuals;

            internal Transform Get(VisualPrefabType type)
            {
                return type == VisualPrefabType.VisualPrefab ? ItemVisuals
                    : type == VisualPrefabType.SpecialVisualPrefabDefault ? ItemSpecialVisuals : ItemSpecialFemaleVisuals;
            }
        }

        internal static readonly Dictionary<int, ItemVisualsLink> Links = new Dictionary<int, ItemVisualsLink>();

        public static ItemVisualsLink GetItemVisualLink(Item item)
        {
            return item != null && Links.TryGetValue(item.ItemID, out ItemVisualsLink link) ? link : null;
        }

        internal static ItemVisualsLink GetOrAddLink(int itemID)
        {
            if (!Links.TryGetValue(itemID, out ItemVisualsLink link))
            {
                Links[itemID] = link = new ItemVisualsLink();
            }
            return link;
        }

        public static Material[] GetMaterials(Item item, VisualPrefabType type)
        {
            Transform visual = GetItemVisualLink(item)?.Get(type);
            if (visual == null)
            {
                return null;
            }
            List<Material> mats = new List<Material>();
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                mats.AddRange(renderer.sharedMaterials);
            }
            return mats.ToArray();
        }
    }
}
