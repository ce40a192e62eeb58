/*
 * Replaces a status effect prefab's icon with a PNG named after its identifier, read from
 * SideLoader/Texture2D beside the plugin assembly. A missing prefab, a missing file or an
 * unreadable image leaves the icon unchanged.
 */
using System.IO;
using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    public static class StatusEffectIcon
    {
        public static void Apply(string identifier)
        {
            StatusEffect status = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(identifier);

            if (status == null)
                return;

            string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            string file = Path.Combine(Path.Combine(Path.Combine(dir, "SideLoader"), "Texture2D"), identifier + ".png");

            if (!File.Exists(file))
                return;

            // LoadImage replaces the 2x2 size with the PNG's own dimensions.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);

            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(file)))
                return;

            // The sprite spans the whole texture, with its pivot centred.
            status.OverrideIcon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }
    }
}
