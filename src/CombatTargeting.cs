using Champions_of_Elatt.Cleric;
using Champions_of_Elatt.NPCs;

namespace Champions_of_Elatt
{
    // One question, answered in exactly one place: may THIS character be hit as a hostile target by
    // THAT attacker?
    public static class CombatTargeting
    {
        public static bool IsValidHostileTarget(Character attacker, Character target)
        {
            if (attacker == null || target == null) return false;
            if (target == attacker) return false;
            if (!target.Alive) return false;

            // Summons and mod NPCs are rejected before the ally check, whatever faction they
            // carry.
            if (SpiritualWeaponManager.IsSummon(target)) return false;
            if (NpcSpawnManager.IsModNpc(target)) return false;
            if (target.IsAlly(attacker)) return false;

            var targeting = attacker.TargetingSystem;
            // An attacker without a targeting system accepts any target that passed the checks
            // above.
            if (targeting == null) return true;

            return targeting.IsTargetable(target);
        }
    }
}
