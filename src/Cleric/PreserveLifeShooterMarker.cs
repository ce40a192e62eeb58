namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// Marks the Preserve Life mote shooter on the skill prefab. The shooter keeps the template's
    /// enemy targeting; where each mote really goes is decided by PreserveLifeProjectile.
    /// </summary>
    public class PreserveLifeShooterMarker : UnityEngine.MonoBehaviour
    {
    }
}
