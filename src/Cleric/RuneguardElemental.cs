using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    // While the Runeguard shield is up, a block against an elemental hit is
    // answered: a burst on the blocker, a ward in front of them, and a hex
    // build-up matching the blocked element on hostile characters nearby.
    //
    //   Ethereal   Haunted     HexTouchHauntBlast
    //   Fire       Burn        HexTouchScorchBlast
    //   Frost      Chill       HexTouchChillBlast
    //   Decay      Curse       HexTouchCurseBlast
    //   Electric   Doom        HexTouchDoomBlast

    public static class RuneguardElemental
    {
        public const string ShieldIdentifier = "Runeguard";
        /// <summary>
        /// Build-up added to each hostile target per answered block.
        /// </summary>
        public const float HexBuildup = 45f;

        // a burst centred on the blocker, then a ward in front of them.
        public const string WearerBlast = "TormentBlast";
        public const string WardBlast = "ElattImmaculateWard";
        public const float WardOpacity = 0.5f;

        // shield time spent on each answered block.
        public const float AnswerCostSeconds = 5f;
        public const string AnswerAudioBundle = "runeguardaudio";
        public const float AnswerAudioVolume = 0.5f;
        /// <summary>
        /// Radius, in metres, around the blocker's centre within which enemies are hexed.
        /// </summary>
        public const float HexRadius = 3f;

        // one answered block is enough - this keeps one hit from answering
        // the same blow more than once.
        public const float CooldownSeconds = 0.5f;

        public class Element
        {
            public DamageType.Types Type;
            public string           Blast;
            public string           Hex;

            public Element(DamageType.Types type, string blast, string hex)
            {
                Type  = type;
                Blast = blast;
                Hex   = hex;
            }
        }

        /// <summary>
        /// Only these five damage types are answered; any other type in a blocked hit is ignored.
        /// </summary>
        public static readonly Element[] Elements = new Element[]
        {
            new Element(DamageType.Types.Ethereal, "HexTouchHauntBlast",  "Haunted"),
            new Element(DamageType.Types.Fire,     "HexTouchScorchBlast", "Burn"),
            new Element(DamageType.Types.Frost,    "HexTouchChillBlast",  "Chill"),
            new Element(DamageType.Types.Decay,    "HexTouchCurseBlast",  "Curse"),
            new Element(DamageType.Types.Electric, "HexTouchDoomBlast",   "Doom"),
        };

        /// <summary>
        /// Blocker UID to the time of its last answer, used for the cooldown. Entries are never
        /// removed.
        /// </summary>
        static readonly Dictionary<string, float> _lastAnswer = new Dictionary<string, float>();

        public static Element Find(DamageType.Types type)
        {
            for (int i = 0; i < Elements.Length; i++)
                if (Elements[i].Type == type) return Elements[i];

            return null;
        }

        /// <summary>
        /// Gathers a projectile's damage from its PunctualDamage children, inactive ones included.
        /// Returns null when nothing was found, which Answer treats as no hit.
        /// </summary>
        static DamageList DamageOf(Projectile projectile)
        {
            if (projectile == null) return null;

            var total = new DamageList();

            // the damage is not the projectile's own - it sits on the
            // 'PunctualDamage' children, searched deep. A child's empty
            // list is skipped.
            foreach (PunctualDamage punctualDamage in projectile.GetComponentsInChildren<PunctualDamage>(true))
            {
                if (punctualDamage == null || punctualDamage.Damages == null) continue;
                total.Add(punctualDamage.Damages);
            }

            return total.Count > 0 ? total : null;
        }

        /// <summary>
        /// Shared entry point for all three block patches. Answers only when the blocker is local,
        /// wears the shield, the hit has a listed element, and the cooldown has passed.
        /// </summary>
        static void Answer(Character blocker, DamageList damage)
        {
            if (blocker == null || damage == null || damage.Count == 0) return;

            // the owning client decides once per blow.
            if (!blocker.IsPhotonPlayerLocal) return;
            if (blocker.StatusEffectMngr == null) return;
            if (!blocker.StatusEffectMngr.HasStatusEffect(ShieldIdentifier)) return;

            // the highest figure wins, but a zero off the list is none
            Element element = Dominant(damage);
            if (element == null) return;

            string key;
            try { key = blocker.UID.ToString(); } catch { return; }

            // The same blow can reach more than one patch; within 0.5s only the first one is
            // answered.
            if (_lastAnswer.TryGetValue(key, out float last) && Time.time - last < CooldownSeconds) return;
            // The time is stamped before Fire, so a failure inside Fire still starts the cooldown.
            _lastAnswer[key] = Time.time;

            Fire(blocker, element);
        }

        /// <summary>
        /// Plays the effects, hexes nearby hostiles, then spends shield time. The shield cost is
        /// paid even when nobody is in reach.
        /// </summary>
        static void Fire(Character blocker, Element element)
        {
            // the wearer burst leads, then the ward sits in front of them.
            CoopVFX.PlayOnCenter(WearerBlast, blocker, null, 6f);
            CoopVFX.PlayBundleAudioOn(AnswerAudioBundle, blocker, AnswerAudioVolume);

            Vector3 ahead = blocker.transform.position
                            + blocker.transform.forward  * 1.0f
                            + Vector3.up                 * 1.0f;
            Quaternion face = Quaternion.LookRotation(blocker.transform.forward, Vector3.up);

            CoopVFX.PlayAt(WardBlast, ahead, null, 6f, face, WardOpacity);

            // the prefab has to resolve, otherwise nothing would build up.
            if (ResourcesPrefabManager.Instance.GetStatusEffectPrefab(element.Hex) == null)
            {
                Plugin.Log?.LogMessage("[Runeguard] '" + element.Hex + "' is not a known status - the blast plays but builds nothing up.");
                // With the hex missing, the shield time is not spent either, because of this early
                // return.
                return;
            }

            var inReach = new List<Character>();
            CharacterManager.Instance.FindCharactersInRange(blocker.CenterPosition, HexRadius, ref inReach);

            var targets = new List<string>();
            foreach (Character character in inReach)
            {
                // The blocker itself is in range of its own centre, so it is excluded here.
                if (character == null || character == blocker)                      continue;
                if (!character.Alive || character.IsDead)                           continue;
                if (!CombatTargeting.IsValidHostileTarget(blocker, character))      continue;
                if (character.StatusEffectMngr == null)                             continue;

                targets.Add(character.UID.ToString());
            }

            int hexed = targets.Count;
            if (hexed > 0) CoopVFX.BuildUpMany(targets, element.Hex, HexBuildup, blocker);

            // Spent after the hex, so a failed build-up throws before any cost is paid.
            ShieldDuration.Spend(blocker, ShieldIdentifier, AnswerCostSeconds, "[Runeguard]", "Answered");

            Plugin.Log?.LogMessage("[Runeguard] " + blocker.Name
                + " blocked " + element.Type.ToString()
                + " - answered with " + element.Blast
                + ", +" + HexBuildup + " " + element.Hex
                + " on " + hexed + " of " + inReach.Count
                + " within " + HexRadius + "m.");
        }

        /// <summary>
        /// Picks the listed element with the largest single damage segment. Ties keep the earlier
        /// one, and a segment of zero or less never wins, so an all-zero list returns null.
        /// </summary>
        static Element Dominant(DamageList damage)
        {
            Element best  = null;
            float   worth = 0f;

            for (int i = 0; i < damage.Count; i++)
            {
                DamageType segment = damage[i];
                // Comparing against worth first skips the lookup for segments that could not win.
                if (segment == null || segment.Damage <= worth) continue;

                Element element = Find(segment.Type);
                if (element == null) continue;

                worth = segment.Damage;
                best  = element;
            }

            return best;
        }

        // a weapon hit that was blocked - its 'DamageList' argument is the
        // figure that decided the block.
        [HarmonyPatch(typeof(Character), "ReceiveBlock",
                      new Type[] { typeof(Weapon), typeof(DamageList), typeof(Vector3), typeof(float), typeof(float), typeof(Character), typeof(float) })]
        public static class WeaponBlockPatch
        {
            static void Postfix(Character __instance, DamageList _damage)
            {
                try
                {
                    Answer(__instance, _damage);
                }
                catch (Exception error)
                {
                    Plugin.Log?.LogError("[Runeguard] An elemental block failed and was contained: " + error);
                }
            }
        }

        // a 'PunctualDamage' that was blocked.
        [HarmonyPatch(typeof(PunctualDamage), "DealBlock")]
        public static class PunctualBlockPatch
        {
            static void Prefix(PunctualDamage __instance, Character _targetCharacter)
            {
                try
                {
                    // Read in the prefix, from a private field by name, so the list is taken
                    // before DealBlock itself runs.
                    var blockedDamage = SideLoader.At.GetField<PunctualDamage>(__instance, "m_tempList") as DamageList;
                    Answer(_targetCharacter, blockedDamage);
                }
                catch (Exception error)
                {
                    Plugin.Log?.LogError("[Runeguard] An elemental block failed and was contained: " + error);
                }
            }
        }

        // a projectile that was blocked.
        [HarmonyPatch(typeof(Projectile), "OnProjectileHit")]
        public static class ProjectileBlockPatch
        {
            static void Postfix(Projectile __instance, Character _affectedCharacter, bool _blocked)
            {
                // A hit that was not blocked, or that struck no character, is not an answer case.
                if (!_blocked || _affectedCharacter == null) return;

                try
                {
                    Answer(_affectedCharacter, DamageOf(__instance));
                }
                catch (Exception error)
                {
                    Plugin.Log?.LogError("[Runeguard] An elemental block failed and was contained: " + error);
                }
            }
        }
    }
}
