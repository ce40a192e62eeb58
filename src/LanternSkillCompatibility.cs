namespace Champions_of_Elatt
{
    /// <summary>
    /// Called once at pack load. Nothing in the plug-in says what it must make compatible beyond
    /// its name, so it does nothing until that is known.
    /// </summary>
    public static class LanternSkillCompatibility
    {
        public static void Init()
        {
        }
    }
}
