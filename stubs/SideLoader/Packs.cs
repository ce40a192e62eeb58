// Stand-in for SideLoader so the plug-in can run here: reads a plug-in folder's SideLoader/ pack (XML templates, recipes, textures, bundles).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

namespace SideLoader.Model
{
    /// <summary>
    /// Read looks for a SideLoader folder inside a plug-in folder and, if there is one, loads its
    /// asset bundles and textures into an SLPack. It then deserializes the XML templates it finds,
    /// choosing the class for each by name through a search of every loaded assembly.
    /// ApplyTemplates then applies them in the order read: items first, then recipes, then
    /// characters. The pack's name comes from manifest.txt when that file is non-empty, and
    /// otherwise from the plug-in folder's name.
    /// </summary>
    internal static class PackReader
    {
        internal static SLPack Read(string pluginFolder)
        {
            string dir = Path.Combine(pluginFolder, "SideLoader");
            if (!Directory.Exists(dir))
            {
                return null;
            }
            string name = new DirectoryInfo(pluginFolder).Name;
            string manifest = Path.Combine(dir, "manifest.txt");
            if (File.Exists(manifest) && File.ReadAllText(manifest).Trim().Length > 0)
            {
                name = File.ReadAllText(manifest).Trim();
            }
            SLPack pack = new SLPack { Name = name, FolderPath = dir };
            foreach (string file in Files(dir, "AssetBundles", "*"))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext != ".manifest" && ext != ".meta")
                {
                    AssetBundle bundle = AssetBundle.LoadFromFile(file);
                    if (bundle != null)
                    {
                        pack.AssetBundles[Path.GetFileName(file)] = bundle;
                    }
                }
            }
            foreach (string file in Files(dir, "Texture2D", "*.png"))
            {
                Texture2D tex = CustomTextures.LoadTexture(file, false, false);
                if (tex != null)
                {
                    pack.Texture2D[tex.name] = tex;
                }
            }
            // Only the Items, Recipes and Characters folders are read as templates here, so
            // SL_StatusEffect templates are never loaded from a pack. SideLoader's own reader also
            // loads status effects and other template kinds from their folders.
            string items = Path.Combine(dir, "Items");
            if (Directory.Exists(items))
            {
                foreach (string file in Directory.GetFiles(items, "*.xml", SearchOption.AllDirectories))
                {
                    if (Load(file, typeof(SL_Item)) is SL_Item item)
                    {
                        item.SLPackName = name;
                        item.SubfolderName = Path.GetFileName(Path.GetDirectoryName(file));
                        pack.Templates.Add(item);
                    }
                }
            }
            foreach (string file in Files(dir, "Recipes", "*.xml"))
            {
                if (Load(file, typeof(SL_Recipe)) is SL_Recipe recipe)
                {
                    pack.Templates.Add(recipe);
                }
            }
            foreach (string file in Files(dir, "Characters", "*.xml"))
            {
                if (Load(file, typeof(SL_Character)) is SL_Character character)
                {
                    pack.Templates.Add(character);
                }
            }
            SL.Log("Read pack '" + name + "': " + pack.AssetBundles.Count + " asset bundle(s), " + pack.Texture2D.Count
                + " texture(s), " + pack.Templates.Count + " template(s).");
            return pack;
        }

        internal static void ApplyTemplates(SLPack pack)
        {
            foreach (object template in pack.Templates)
            {
                if (template is SL_Item item)
                {
                    item.ApplyTemplate();
                }
                else if (template is SL_Character character)
                {
                    character.ApplyTemplate();
                }
                else if (template is SL_Recipe recipe)
                {
                    recipe.ApplyTemplate();
                }
            }
        }

        private static IEnumerable<string> Files(string dir, string sub, string pattern)
        {
            string path = Path.Combine(dir, sub);
            return Directory.Exists(path) ? Directory.GetFiles(path, pattern) : new string[0];
        }

        // The root element or its xsi:type names the template class (SideLoader's own or one the
        // plug-ins derive).
        private static object Load(string file, Type baseType)
        {
            try
            {
                string rootName = null;
                string xsiType = null;
                using (XmlReader reader = XmlReader.Create(file))
                {
                    reader.MoveToContent();
                    rootName = reader.LocalName;
                    xsiType = reader.GetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance");
                }
                Type rootType = FindType(rootName, baseType) ?? baseType;
                Type actual = FindType(xsiType, baseType) ?? rootType;
                XmlSerializer serializer = actual == rootType ? new XmlSerializer(rootType) : new XmlSerializer(rootType, new[] { actual });
                using (FileStream stream = File.OpenRead(file))
                {
                    return serializer.Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                SL.LogWarning("Could not read the template '" + file + "':");
                SL.LogInnerException(ex);
                return null;
            }
        }

        private static Type FindType(string name, Type baseType)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types;
                }
                foreach (Type t in types)
                {
                    if (t != null && t.Name == name && baseType.IsAssignableFrom(t) && !t.IsAbstract)
                    {
                        return t;
                    }
                }
            }
            return null;
        }
    }
}

namespace SideLoader.Managers
{
    public static class CustomQuests
    {
        internal static readonly Dictionary<string, QuestEventSignature> Events = new Dictionary<string, QuestEventSignature>();

        public static QuestEventSignature CreateQuestEvent(string uid, bool notRemovable, bool sendEvent, bool save, string nameSpace,
            string name, string description)
        {
            if (string.IsNullOrEmpty(uid))
            {
                SL.LogWarning("CustomQuests.CreateQuestEvent: a UID is required.");
                return null;
            }
            if (!Events.TryGetValue(uid, out QuestEventSignature signature))
            {
                Events[uid] = signature = new QuestEventSignature(uid);
            }
            signature.EventName = name;
            signature.Description = description;
            signature.NotRemovable = notRemovable;
            signature.SendEvent = sendEvent;
            signature.Savable = save;
            signature.Namespace = nameSpace;
            QuestEventManager.Instance.RegisterSignature(signature);
            return signature;
        }
    }
}
