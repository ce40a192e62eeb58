/*
 * Calls ConfluxStasis.Refresh from Update, through CoopGate.Guard. It does so only while a hold is
 * active, only with host authority, and at most once every RefreshSeconds.
 */
using UnityEngine;
using HarmonyLib;
using ParadoxNotion.Events;
using ParadoxNotion.Serialization;
using SideLoader;
using UnityEngine.UI;
using UnityEngine.AI;
using System.Xml.Serialization;
using NodeCanvas.Behaviours;
using NodeCanvas.Framework;
using NodeCanvas.DialogueTrees;
using ParadoxNotion;

namespace Champions_of_Elatt.Quests
{
    public class ConfluxStasisTicker : UnityEngine.MonoBehaviour
    {
        private float _next;

        private void Update()
        {
            if (!ConfluxStasis.Active) return;
            if (!CoopGate.HasHostAuthority()) return;
            if (UnityEngine.Time.time < _next) return;
            // Scheduling from the current time rather than from the old _next means a late frame
            // delays later refreshes instead of bunching them together.
            _next = UnityEngine.Time.time + ConfluxStasis.RefreshSeconds;
            CoopGate.Guard("ConfluxStasisTicker", ConfluxStasis.Refresh);
        }
    }
}
