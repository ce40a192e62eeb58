namespace Champions_of_Elatt.Weapons;

/// <summary>
/// Specifies the payload of a charged attack.
/// </summary>
public enum ChargePayload
{
    /// <summary>
    /// Projectile fires an object, while the two burst payloads act around the attacker.
    /// </summary>
    Projectile,
    HealBurst,
    DamageBurst,
}

/// <summary>
/// Specifies the attack sequence that triggers a charged attack.
/// </summary>
public enum ChargeTrigger
{
    OpeningHeavy,
    LightIntoHeavy,
    LightLightHeavy,
}
