// Stand-in for TinyHelper so the plug-in can run here: child-object helpers and the skill-knowledge check.
using System;
using UnityEngine;

namespace TinyHelper
{
    public static class TinyGameObjectManager
    {
        public static Transform GetOrMake(Transform container, string name, bool setActive, bool dontDestroyOnLoad = false)
        {
            Transform existing = container.Find(name);
            if (existing != null)
            {
                return existing;
            }
            return MakeFreshObject(name, setActive, dontDestroyOnLoad, container).transform;
        }

        public static GameObject MakeFreshObject(string newName, bool setActive, bool dontDestroyOnLoad, Transform parent = null)
        {
            var go = new GameObject(newName);
            go.SetActive(setActive);
            if (parent != null)
            {
                go.transform.SetParent(parent);
            }
            else if (dontDestroyOnLoad)
            {
                UnityEngine.Object.DontDestroyOnLoad(go);
            }
            return go;
        }

        // The source is switched off while it is copied, so the clone's components do not wake up before the caller has set them up.
        public static GameObject InstantiateClone(GameObject sourceGameObject, string newName, bool setActive, bool dontDestroyOnLoad)
        {
            bool wasActive = sourceGameObject.activeSelf;
            sourceGameObject.SetActive(false);
            GameObject clone;
            try
            {
                clone = UnityEngine.Object.Instantiate(sourceGameObject);
            }
            finally
            {
                sourceGameObject.SetActive(wasActive);
            }
            clone.name = newName;
            clone.SetActive(setActive);
            if (dontDestroyOnLoad)
            {
                UnityEngine.Object.DontDestroyOnLoad(clone);
            }
            return clone;
        }
    }

    public static class SkillRequirements
    {
        public static bool SafeHasSkillKnowledge(Character character, int skillID)
        {
            try
            {
                return character != null && character.Inventory != null && character.Inventory.SkillKnowledge != null
                    && character.Inventory.SkillKnowledge.IsItemLearned(skillID);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
