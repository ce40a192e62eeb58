// Stand-in for the game's own assembly (characters: type list and nested enums) so the plug-in can run here.
using UnityEngine;
public partial class Effect : MonoBehaviour { }
public partial class AddStatusEffect : Effect { }
public partial class ShootBlast : Shooter { }
public partial class PunctualDamage : Effect { }
public partial class WeaponDamage : PunctualDamage { }
public partial class ImbueWeapon : Effect { }
public partial class SubEffect : MonoBehaviour { }
public partial class Blast : SubEffect { }
public partial class Projectile : SubEffect { }
public partial class PhysicProjectile : Projectile { }
public partial class RaycastProjectile : Projectile { }
public partial class CharAIDisable : MonoBehaviour { }
public partial class Character
{
    public enum SpellCastType
    {
        NONE = -1, None = 0, Spell = 1, Self, Shout, Shout06, Fast, Focus, Rage, Pray, Meditate, ManaPush, Conjure, Counter,
        Brace, Serenity, SelfImbue, GreaterHeal, CompanionCircleInstant, IdleAlternate, Sit, Sleep, TreatStomach, LetterRead, EnterInnBed
    }

    public enum Factions { NONE, Player, Bandits, Monsters, Undead, Animals }

    public enum Gender { Male, Female }
}

public partial class CharacterControl : MonoBehaviour { }
public partial class CharacterManager : MonoBehaviour { }
public partial class CharacterStats : MonoBehaviour { }
public partial class DamageList { }
public partial class DamageType
{
    public enum Types { Physical, Ethereal, Decay, Electric, Frost, Fire, DarkOLD, LightOLD, Raw, Count }
}
public partial class DictionaryExt<TKey, TValue> { }

public partial class Disease : StatusEffect { }
public partial struct UID { }
