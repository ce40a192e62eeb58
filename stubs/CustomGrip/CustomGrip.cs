// Stand-in for CustomGrip so the plug-in can run here: the per-skill grip choice (animation stays plain data).
using UnityEngine;

namespace CustomGrip
{
    public class WeaponSkillAnimationSelector : MonoBehaviour
    {
        public Weapon.WeaponType WeaponType;
    }
}
