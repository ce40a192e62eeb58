// Stand-in for SideLoader so the plug-in can run here: maps template classes to the game's component kinds.
using System;

namespace SideLoader
{
    internal static class GameBridge
    {
        // SL_Skill -> Skill, SL_Quest -> Quest...: the nearest template class whose game kind exists.
        internal static Type GameKind(Type templateType, Type fallback)
        {
            for (Type t = templateType; t != null && t != typeof(object); t = t.BaseType)
            {
                if (t.Name.StartsWith("SL_"))
                {
                    Type kind = Placeholders.GameType(t.Name.Substring(3));
                    if (kind != null && fallback.IsAssignableFrom(kind))
                    {
                        return kind;
                    }
                }
            }
            return fallback;
        }
    }
}
