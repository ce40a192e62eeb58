/*
 * An empty class with no fields, methods or behavior of its own.
 */
using UnityEngine;
using SideLoader;
using TinyHelper;

namespace Champions_of_Elatt.Paladin
{
    public class PaladinSkillTree
    {
    }
}
