namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// Marks Revitalize's delivery blast.
    /// </summary>
    public class RevitalizeBlastMarker : UnityEngine.MonoBehaviour
    {
    }
}
