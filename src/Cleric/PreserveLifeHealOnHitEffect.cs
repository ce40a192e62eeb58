namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// A mote striking a character heals them if they are the caster's ally; a struck foe gets
    /// nothing and the mote flies on.
    /// </summary>
    public class PreserveLifeHealOnHitEffect : Effect
    {
        public override void ActivateLocally(Character hit, object[] _infos)
        {
            Character owner = OwnerCharacter;
            if (hit == null || owner == null || hit == owner || !hit.Alive || !owner.IsAlly(hit)) return;
            PreserveLifeProjectile mote = GetComponentInParent<PreserveLifeProjectile>();
            if (mote != null) mote.Consume(hit);
            else if (RelaySource.IsOrigin(hit)) PreserveLifeSkill.ApplyPercentHeal(hit);
        }
    }
}
