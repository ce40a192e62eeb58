using System;
using System.Collections.Generic;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    // Full-screen panel that shows a client the lines of a conversation the host is having.
    public class CoopDialogueListener : MonoBehaviour
    {
        /// <summary>
        /// Appends a line to the panel, creating the panel on first use. Lines are ignored while
        /// the player has dismissed the current conversation; only Begin lifts that.
        /// </summary>
        public static void Show(string speaker, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            var inst = Instance();
            if (inst == null) return;
            if (inst._dismissed) return;   // the player has walked away from this conversation
            inst._lines.Add(new Line { Speaker = speaker, Text = text });
            while (inst._lines.Count > MaxLines) inst._lines.RemoveAt(0);
            // Restarts the timeout; unscaled time keeps it running when the game is paused or
            // slowed.
            inst._lastLineAt = Time.unscaledTime;
        }

        /// <summary>
        /// Clears the panel but leaves the dismissed flag alone, so a timed-out or ended
        /// conversation does not resume listening.
        /// </summary>
        public static void Hide()
        {
            if (_instance == null) return;
            _instance._lines.Clear();
            // A negative time disables the timeout check in Update until a new line arrives.
            _instance._lastLineAt = -1f;
        }

        // A new conversation starting always resumes listening, whatever Escape had done to the last one.
        public static void Begin()
        {
            var inst = Instance();
            if (inst == null) return;
            inst._lines.Clear();
            inst._dismissed = false;
            inst._lastLineAt = -1f;
        }

        /// <summary>
        /// Lazily creates one persistent panel object. If creation throws, the error is logged and
        /// null is returned, so every caller must check for null.
        /// </summary>
        private static CoopDialogueListener Instance()
        {
            if (_instance != null) return _instance;
            try
            {
                var go = new GameObject("ChampionsOfElatt_DialogueListener");
                // Kept across scene loads so a conversation is not lost on a level change.
                UnityEngine.Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<CoopDialogueListener>();
            }
            catch (Exception ex) { Plugin.Log?.LogError("[CoopDialogue] The listener panel could not be created: " + ex); }
            return _instance;
        }

        // The last few lines stay up, and the newest is the only one at full strength.
        private readonly List<Line> _lines = new List<Line>(8);
        private float _lastLineAt = -1f;
        private static CoopDialogueListener _instance;
        private const float LineTimeoutSeconds = 20f;   // generous: the player may be reading
        private const int MaxLines = 3;

        /// <summary>
        /// Set by Escape and cleared only by Begin, so the rest of a dismissed conversation stays
        /// hidden.
        /// </summary>
        private bool _dismissed;

        private void Update()
        {
            // Escape is only taken while lines are showing, so it does not mark a conversation
            // dismissed when the panel is empty.
            if (_lines.Count == 0) return;

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                _dismissed = true;
                _lines.Clear();
                Plugin.Log?.LogMessage("[CoopDialogue] Left the conversation - no further lines will be shown.");
            }
            else if (_lastLineAt > 0f && Time.unscaledTime - _lastLineAt > LineTimeoutSeconds)
            {
                // The end of the conversation never reached us.
                Plugin.Log?.LogMessage("[CoopDialogue] Nothing further for " + LineTimeoutSeconds + "s - clearing the panel.");
                Hide();
            }
        }

        private struct Line
        {
            public string Speaker;
            public string Text;
        }

        private GUIStyle _speakerStyle, _textStyle, _hintStyle;
        private Texture2D _background;

        /// <summary>
        /// Styles are built once, on the first OnGUI call, because GUI.skin is only available
        /// inside OnGUI.
        /// </summary>
        private void EnsureStyles()
        {
            if (_textStyle != null) return;
            _speakerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 15,
                fontStyle = FontStyle.Bold,
                wordWrap = false,
            };
            _textStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 15,
                wordWrap = true,
                richText = true,
            };
            _hintStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                alignment = TextAnchor.MiddleRight,
            };
            _hintStyle.normal.textColor = new Color(1f, 1f, 1f, 0.35f);
            // A 1x1 translucent black texture, stretched behind the panel to dim the scene.
            _background = new Texture2D(1, 1);
            _background.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.72f));
            _background.Apply();
        }

        /// <summary>
        /// Draws the panel centred horizontally and centred on 72% of the screen height, so it sits
        /// low on screen.
        /// </summary>
        private void OnGUI()
        {
            if (_lines.Count == 0) return;
            EnsureStyles();

            // Takes 55% of the screen width up to 900 pixels; on a 1920-wide screen that is 900,
            // on 1280 it is 704.
            float panelWidth = Mathf.Min(Screen.width * 0.55f, 900f);
            float left = (Screen.width - panelWidth) * 0.5f;
            float innerW = panelWidth;

            // Measure each shown line up front so the panel can be sized and staggered.
            var heights = new float[_lines.Count];
            float totalH = 0f;
            for (int i = 0; i < _lines.Count; i++)
            {
                var content = new GUIContent(_lines[i].Text);
                // The 22 pixels leave room above the text for the speaker name.
                heights[i] = _textStyle.CalcHeight(content, innerW - 24f) + 22f; // speaker + gap
                totalH += heights[i] + 6f;                              // lines stack with a gap
            }
            totalH += 22f; // the Esc hint

            float top = Screen.height * 0.72f - totalH * 0.5f;
            // A high depth draws this panel behind other OnGUI windows.
            GUI.depth = 100;
            GUI.DrawTexture(new Rect(left - 10f, top - 8f, panelWidth + 20f, totalH + 16f), _background);
            float y = top;
            for (int i = 0; i < _lines.Count; i++)
            {
                bool newest = i == _lines.Count - 1;
                // Only the last line is drawn at full alpha; older lines drop to 0.45 so the
                // newest stands out.
                _speakerStyle.normal.textColor = newest ? new Color(1f, 0.87f, 0.6f, 1f)
                                                        : new Color(1f, 0.87f, 0.6f, 0.45f);
                _textStyle.normal.textColor = newest ? new Color(0.96f, 0.96f, 0.96f, 1f)
                                                     : new Color(0.96f, 0.96f, 0.96f, 0.45f);
                if (!string.IsNullOrEmpty(_lines[i].Speaker))
                    GUI.Label(new Rect(left, y, innerW, 20f), _lines[i].Speaker, _speakerStyle);
                // The text starts 18 pixels down, under the 20-pixel speaker row.
                GUI.Label(new Rect(left, y + 18f, innerW, heights[i]), _lines[i].Text, _textStyle);
                y += heights[i] + 6f;
            }
            GUI.Label(new Rect(left, y, innerW, 20f), "Esc  -  leave the conversation", _hintStyle);
        }
    }

    /// <summary>
    /// Relays a story NPC's conversation from the host to anyone watching it.
    /// </summary>
    public static class CoopDialogueRelay
    {
        /// <summary>
        /// The story NPCs, by Character.UID.
        /// </summary>
        public static readonly HashSet<string> StoryUIDs = new HashSet<string>
        {
            "ChampionsOfElatt_CandleKnight",
            "ChampionsOfElatt_Herald_Gavel",
            "ChampionsOfElatt_Herald_Mace",
            "ChampionsOfElatt_Herald_Lance",
            "ChampionsOfElatt_Herald_Halberd",
        };

        /// <summary>
        /// Matches on the character's UID string. Any exception while reading it counts as "not a
        /// story NPC" rather than breaking dialogue.
        /// </summary>
        public static bool IsStoryNpc(Character character)
        {
            if (character == null) return false;
            try
            {
                string uid = character.UID.ToString();
                return !string.IsNullOrEmpty(uid) && StoryUIDs.Contains(uid);
            }
            catch { return false; }
        }

        /// <summary>The Character an actor belongs to, when there is one.</summary>
        private static Character ActorCharacter(IDialogueActor actor)
        {
            if (actor == null) return null;
            try
            {
                // The actor may sit on a child object, so the Character is looked up through the
                // parents.
                var actorTransform = actor.transform;
                return actorTransform != null ? actorTransform.GetComponentInParent<Character>() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// One line a conversation has spoken. Nothing happens for a conversation with anyone we
        /// have not marked - every line anybody anywhere hears passes through here.
        /// </summary>
        public static void Spoke(DialogueTree tree, IDialogueActor actor, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // A line starts a new relay when nothing is being broadcast, when there is no tree, or
            // when it comes from a different tree than the one being relayed.
            bool newConversation = !_broadcasting || tree == null || tree != _tree;
            string speakerName = null;
            try { speakerName = actor != null ? actor.name : null; }
            catch { }
            if (newConversation)
            {
                // Only the first line of a conversation is checked against the story NPCs and
                // scripted voices; later lines of the same tree are relayed whoever speaks them.
                if (!IsStoryNpc(ActorCharacter(actor)) && !IsScriptedVoice(speakerName)) return;
                _broadcasting = true;
                _tree = tree;
                CoopVFX.DialogueBegin();
            }
            CoopVFX.DialogueLine(speakerName, text);
        }

        /// <summary>
        /// Speakers that are relayed by name even without a story NPC behind them.
        /// </summary>
        public static readonly string[] ScriptedVoices = new[]
        {
            "Shape of Nightmares",
        };

        /// <summary>
        /// Compared case-insensitively, so differently cased actor names still match.
        /// </summary>
        private static bool IsScriptedVoice(string speaker)
        {
            if (string.IsNullOrEmpty(speaker)) return false;
            for (int i = 0; i < ScriptedVoices.Length; i++)
                if (string.Equals(ScriptedVoices[i], speaker, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// A reply the HOST CHOSE, relayed while a conversation is being broadcast.
        /// </summary>
        public static void Answered(string text)
        {
            // A reply is relayed only while a conversation is being broadcast; replies in
            // unrelayed conversations are dropped.
            if (!_broadcasting || string.IsNullOrEmpty(text)) return;
            CoopVFX.DialogueLine(HostSpeakerName, text);
        }

        /// <summary>The conversation is over.</summary>
        public static void Ended(DialogueTree tree)
        {
            if (!_broadcasting) return;
            // A stop from a different tree is ignored, so the tree being relayed keeps
            // broadcasting. A null tree, or a null stored tree, ends the relay regardless.
            if (tree != null && _tree != null && tree != _tree) return;
            _broadcasting = false;
            _tree = null;
            CoopVFX.DialogueEnd();
        }

        /// <summary>
        /// Shows a line on screen through the local character's info notification.
        /// </summary>
        public static void Notify(string message)
        {
            try
            {
                // Goes through the first local character, so on a split screen only that player
                // sees the notice.
                var local = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
                if (local == null) return;
                local.CharacterUI?.ShowInfoNotification(message);
            }
            catch { }
        }

        private static bool _broadcasting;
        private static DialogueTree _tree;

        private const string HostSpeakerName = "Host";

        // ===== host side: reads every line the game was about to say =====
        [HarmonyPatch(typeof(DialogueTree), "RequestSubtitles")]
        public static class SubtitlePatch
        {
            private static void Postfix(DialogueTree __instance, SubtitlesRequestInfo info)
            {
                if (info == null || info.statement == null) return;
                // Exceptions are caught here so a relay fault cannot break the game's own subtitle
                // handling.
                try { Spoke(__instance, info.actor, info.statement.text); }
                catch (Exception ex) { Plugin.Log?.LogError("[CoopDialogue] A line could not be relayed and was contained: " + ex); }
            }
        }

        // Multiple-choice nodes present their options through this, not through subtitles, so the
        // chosen option is relayed when it is selected.
        [HarmonyPatch(typeof(DialogueTree), "RequestMultipleChoices")]
        public static class ChoicePatch
        {
            private static void Prefix(MultipleChoiceRequestInfo info)
            {
                if (info == null || info.options == null || info.SelectOption == null) return;
                try
                {
                    // Also wraps options once a broadcast is running, so replies to a non-story
                    // speaker inside a relayed conversation are still sent.
                    if (!IsStoryNpc(ActorCharacter(info.actor)) && !_broadcasting) return;
                    // Option text is keyed by the index that SelectOption will receive; if two
                    // options share an index, the later one wins.
                    var byIndex = new Dictionary<int, string>();
                    foreach (var kv in info.options)
                        if (kv.Key != null) byIndex[kv.Value] = kv.Key.text;
                    var original = info.SelectOption;
                    info.SelectOption = delegate (int index)
                    {
                        // The reply is relayed before the original callback runs, so it is shown
                        // ahead of the next subtitle that the choice leads to.
                        if (byIndex.TryGetValue(index, out string chosen)) Answered(chosen);
                        original(index);
                    };
                }
                catch (Exception ex) { Plugin.Log?.LogError("[CoopDialogue] A reply could not be relayed and was contained: " + ex); }
            }
        }

        // ===== host side: the conversation ended =====
        [HarmonyPatch(typeof(DialogueTree), "OnGraphStoped")]
        public static class StopPatch
        {
            /// <summary>
            /// Postfix, so the relay ends only after the graph has really stopped.
            /// </summary>
            private static void Postfix(DialogueTree __instance)
            {
                try { Ended(__instance); }
                catch (Exception ex) { Plugin.Log?.LogError("[CoopDialogue] The end of a conversation could not be relayed: " + ex); }
            }
        }

        // ===== client side: a guest may not start a conversation with a story NPC =====
        [HarmonyPatch(typeof(NPCInteraction), "OnActivate")]
        public static class GuestLockPatch
        {
            private const float NotifyCooldownSeconds = 3f;

            private static bool Prefix(NPCInteraction __instance)
            {
                // The host and solo players can always interact; only a confirmed client is
                // blocked.
                if (!CoopGate.IsConfirmedClient()) return true;
                var who = __instance.LastCharacter;
                // Blocks only the local player's own attempt; interactions from other characters
                // pass through.
                if (who == null || !who.IsLocalPlayer) return true;

                // Only this mod's story NPCs are locked.
                Character character = null;
                try { character = __instance.GetComponentInParent<Character>(); }
                catch { }
                if (!IsStoryNpc(character)) return true;

                // The host speaks with it, not this client. Throttled: a re-entered interaction
                // must not turn into a fresh line each time.
                if (Time.unscaledTime - _lastNotified > NotifyCooldownSeconds)
                {
                    _lastNotified = Time.unscaledTime;
                    Notify("Only the host can speak with " + SpeakerName(character) + ".");
                }
                // Returning false skips the game's OnActivate, so the conversation never starts on
                // this client.
                return false;
            }

            private static string SpeakerName(Character npc)
            {
                try
                {
                    string n = npc.Name;
                    return string.IsNullOrEmpty(n) ? "them" : n;
                }
                catch { return "them"; }
            }

            /// <summary>
            /// Static, so a single cooldown covers every story NPC.
            /// </summary>
            private static float _lastNotified = -99f;
        }
    }
}
