/*
 * Ends a summon once Lifespan seconds have passed since Start. It plays the death explosion if a
 * SpiritualWeaponVFX is present, removes the summon from SpiritualWeaponManager's registry, then
 * destroys it across the network.
 */
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    public class SpiritualWeaponLifespan : MonoBehaviour
    {
        public Character Summon;

        /// <summary>
        /// SpiritualWeaponManager replaces this default with 60 when it adds the component.
        /// </summary>
        public float Lifespan = 300f;

        private float _spawnTime;

        private void Start()
        {
            _spawnTime = Time.time;
            if (Summon == null) Summon = GetComponent<Character>();
        }

        private void Update()
        {
            // A Lifespan of zero or less turns expiry off.
            if (Summon == null || Lifespan <= 0f) return;
            if (Time.time - _spawnTime >= Lifespan)
            {
                var vfx = Summon.GetComponent<SpiritualWeaponVFX>();
                if (vfx != null)
                    vfx.PlayDeathExplosion();

                SpiritualWeaponManager.OnSummonDeath(Summon);
                SideLoader.CustomCharacters.DestroyCharacterRPC(Summon);
                // Disabling the component makes expiry run only once, even if destruction takes a
                // while.
                enabled = false;
            }
        }
    }
}
