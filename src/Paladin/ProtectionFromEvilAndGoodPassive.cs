/*
 * Defines a passive skill by cloning an existing passive template through SideLoader and replacing
 * its effects with two flat resistance bonuses. Init registers the skill and then returns the
 * resulting prefab. Init must run before anything looks up ProtectionFromEvilAndGoodID, because
 * that prefab only exists once ApplyTemplate has run.
 */
using SideLoader;

namespace Champions_of_Elatt.Paladin
{
    public class ProtectionFromEvilAndGoodPassive
    {
        /// <summary>
        /// New item ID under which the cloned passive is registered and later looked up.
        /// </summary>
        public const int ProtectionFromEvilAndGoodID = -1991;
        /// <summary>
        /// Existing passive item that gets copied; the other passive classes clone this same ID
        /// under their own new IDs.
        /// </summary>
        private const int PassiveTemplateID = 8205280;

        public static Skill Init()
        {
            var item = new SL_Skill
            {
                Name = "Protection From Evil and Good",
                Description = "A blessed ward shielding you from both sacred and profane forces. Gain 5% decay and 5% lightning resistance.",                
                Target_ItemID = PassiveTemplateID,
                New_ItemID = ProtectionFromEvilAndGoodID,
                SLPackName = Plugin.ModFolderName,
                SubfolderName = "Protection From Evil and Good",
                EffectBehaviour = EditBehaviours.ReplaceAll,
                IsUsable = false,
                CastType = Character.SpellCastType.None,
                CastModifier = Character.SpellCastModifier.Normal,
                CastLocomotionEnabled = false,
                MobileCastMovementMult = -1f,
                Cooldown = 0,
                StaminaCost = 0f,
                ManaCost = 0f,

                EffectTransforms = new SL_EffectTransform[]
                {
                    new SL_EffectTransform
                    {
                        // ReplaceAll discards the template's own effects, so only the two stat
                        // changes below sit under this Passive transform.
                        TransformName = "Passive",
                        Effects = new SL_Effect[]
                        {
                            new SL_AffectStat
                            {
                                // IsModifier false adds 5 straight onto each resistance stat
                                // instead of applying it as a modifier.
                                Stat_Tag = "ElectricResistance",
                                AffectQuantity = 5,
                                IsModifier = false,
                            },
                            new SL_AffectStat
                            {
                                Stat_Tag = "DecayResistance",
                                AffectQuantity = 5,
                                IsModifier = false,
                            }
                        }
                    }
                }
            };
            item.ApplyTemplate();
            // The as cast yields null rather than throwing if the found prefab is not a Skill.
            return ResourcesPrefabManager.Instance.GetItemPrefab(ProtectionFromEvilAndGoodID) as Skill;
        }
    }
}
