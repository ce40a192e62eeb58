/*
 * Registers one debug skill per VFXTester category and makes each cast of it hand off to
 * VFXTester. Init walks the Testers table and calls MakeTesterSkill for each entry, which clones a
 * template skill under the tester's id through SideLoader. It then finds the clone's "Effects"
 * child and attaches a TesterPlayEffect that carries the category. IDFor and KnownBy read the same
 * table, so a category without an entry gets id 0 and always counts as not learned.
 * TesterPlayEffect only forwards the caster and its category to VFXTester.Instance.
 */
using UnityEngine;
using SideLoader;
using TinyHelper;

namespace Champions_of_Elatt.Paladin
{
    /// <summary>
    /// Debug skills: cast one of these and it plays the currently-selected effect of its VFXTester
    /// category every time.
    /// </summary>
    public static class VFXTesterSkills
    {
        /// <summary>
        /// Each value becomes the New_ItemID of one cloned skill, so two testers sharing a value
        /// would apply two templates to the same item id.
        /// </summary>
        public const int VFXTesterSkillID    = -1973;
        public const int BlastTesterSkillID  = -1972;
        public const int ProjectileTesterSkillID = -1971;
        public const int AudioTesterSkillID  = -1970;

        public const int LingeringTesterSkillID = -1931;

        public const int AnimationTesterSkillID        = -1932;
        public const int ClipTesterSkillID             = -1933;
        public const int CharFXTesterSkillID           = -1934;
        public const int WorldFXTesterSkillID          = -1914;

        /// <summary>Every tester, in one place, so naming a new one happens once rather than in every call
        /// site.</summary>
        public static readonly Tester[] Testers = new Tester[]
        {
            new Tester(VFXTesterSkillID,    "VFX Tester",        VFXTester.Category.VFX),
            new Tester(BlastTesterSkillID,  "Blast Tester",      VFXTester.Category.Blast),
            new Tester(ProjectileTesterSkillID, "Projectile Tester", VFXTester.Category.Projectile),
            new Tester(AudioTesterSkillID,  "Audio Tester",      VFXTester.Category.Audio),
            new Tester(LingeringTesterSkillID, "Lingering VFX Tester", VFXTester.Category.Lingering),
            new Tester(AnimationTesterSkillID, "Animation Tester", VFXTester.Category.Animation),
            new Tester(ClipTesterSkillID,      "Animator Clip Tester", VFXTester.Category.AnimatorClip),
            new Tester(CharFXTesterSkillID,    "Character FX Tester", VFXTester.Category.CharFX),
            new Tester(WorldFXTesterSkillID,   "World FX Tester", VFXTester.Category.World),
        };

        public class Tester
        {
            public int ID;
            public string Name;
            public VFXTester.Category Category;

            public Tester(int id, string name, VFXTester.Category category)
            {
                this.ID = id; this.Name = name; this.Category = category;
            }
        }

        /// <summary>
        /// The id of the tester for one category, or 0 if there is none.
        /// </summary>
        public static int IDFor(VFXTester.Category category)
        {
            // The scan follows table order, so the first entry with a matching category wins; for
            // example, Category.Blast returns -1972.
            foreach (Tester t in Testers)
            {
                if (t.Category == category) return t.ID;
            }
            // A return of 0 means no tester exists for this category, and KnownBy treats it as not
            // learned.
            return 0;
        }

        /// <summary>
        /// Is the tester skill for a category learned by this character?
        /// </summary>
        public static bool KnownBy(Character character, VFXTester.Category category)
        {
            if (character == null) return false;

            int skillID = IDFor(category);
            if (skillID == 0) return false;

            // Any exception from the knowledge check is read as not learned, so callers get false
            // instead of a throw.
            try
            {
                return SkillRequirements.SafeHasSkillKnowledge(character, skillID);
            }
            catch
            {
                return false;
            }
        }

        public static void Init()
        {
            foreach (Tester t in Testers)
            {
                MakeTesterSkill(t.ID, t.Name, t.Category);
            }
        }

        /// <summary>
        /// This existing skill is the base for every tester clone, and with EffectBehaviour set to
        /// Destroy its own effects are not carried over.
        /// </summary>
        private const int TemplateSkillID = 8200010;

        private static void MakeTesterSkill(int id, string name, VFXTester.Category category)
        {
            SL_Skill testerSkill = new SL_Skill
            {
                Name = name,
                Description = "[DEBUG] Cast to play the current " + category + " prefab on you, then PageUp / PageDown to cycle. The prefab name is written to the SideLoader log each time.",
                Target_ItemID = TemplateSkillID,
                New_ItemID = id,
                SLPackName = Plugin.ModFolderName,
                SubfolderName = name,
                EffectBehaviour = EditBehaviours.Destroy,
                CastType = Character.SpellCastType.Self,
                CastModifier = Character.SpellCastModifier.Mobile,
                CastLocomotionEnabled = true,
                MobileCastMovementMult = 0.8f,
                CastSheatheRequired = 0,
                Cooldown = 0f,
                StaminaCost = 0f,
                ManaCost = 0f,
                EffectTransforms = new SL_EffectTransform[]
                {
                    new SL_EffectTransform
                    {
                        // The empty "Effects" transform gives the clone a named child that
                        // TesterPlayEffect can be attached to after the template is applied.
                        TransformName = "Effects",
                        Effects = new SL_Effect[0],
                    }
                },
            };
            testerSkill.ApplyTemplate();

            // This lookup must come after ApplyTemplate, because that call is what registers a
            // prefab under the new id.
            Transform skillRoot = (ResourcesPrefabManager.Instance.GetItemPrefab(id) as Skill).transform;
            GameObject effectsGO  = TinyGameObjectManager.GetOrMake(skillRoot, "Effects", true, false).gameObject;
            TesterPlayEffect te   = effectsGO.AddComponent<TesterPlayEffect>();
            // The category is stored per prefab, so every cast of this skill plays that category's
            // current selection.
            te.Category = category;
        }
    }

    /// <summary>
    /// Plays whatever VFXTester currently has selected for this category, each time the skill is cast.
    /// </summary>
    public class TesterPlayEffect : Effect
    {
        public VFXTester.Category Category;

        public override void ActivateLocally(Character character, object[] _infos)
        {
            // With no VFXTester instance present, the null-conditional makes a cast do nothing.
            VFXTester.Instance?.OnSkillCast(character, Category);
        }
    }
}
