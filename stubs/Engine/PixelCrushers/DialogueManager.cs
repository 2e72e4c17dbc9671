// Stand-in for the Pixel Crushers Dialogue System: the dialogue manager, its database, triggers and alerts.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace PixelCrushers.DialogueSystem
{
    [Serializable] public class Field { public string title; public string value; }

    [Serializable]
    public class Asset
    {
        public List<Field> fields = new List<Field>();
        public string Name => LookupValue("Name");
        public string LookupValue(string title) => fields.Find(f => f.title == title)?.value;
    }

    [Serializable]
    public class Actor : Asset
    {
        public Sprite spritePortrait;
        public List<Sprite> spritePortraits = new List<Sprite>();
        public void AssignPortraitSprite(Action<Sprite> assignSprite) => assignSprite?.Invoke(spritePortrait);
    }

    [Serializable] public class Item : Asset { }
    [Serializable] public class Variable : Asset { }
    [Serializable] public class EmphasisSetting { public Color color = Color.white; }

    public class DialogueDatabase : ScriptableObject
    {
        public List<Actor> actors = new List<Actor>();
        public List<Item> items = new List<Item>();
        public List<Variable> variables = new List<Variable>();
        public EmphasisSetting[] emphasisSettings = new EmphasisSetting[0];
        public Actor GetActor(string actorName) => actors.Find(a => a.Name == actorName);
    }

    public class FormattedText
    {
        public string text;

        public static FormattedText Parse(string rawText, EmphasisSetting[] emphasisSettings = null)
        {
            var em = emphasisSettings ?? DialogueManager.masterDatabase?.emphasisSettings;
            string s = Regex.Replace(rawText ?? string.Empty, @"\[var=([^\]]+)\]", m => DialogueLua.GetVariable(m.Groups[1].Value).asString);
            s = Regex.Replace(s, @"\[(/?)em(\d)\]", m =>
            {
                int i = m.Groups[2].Value[0] - '1';
                if (em == null || i < 0 || i >= em.Length || em[i] == null) return string.Empty;
                if (m.Groups[1].Value == "/") return "</color>";
                Color c = em[i].color;
                return $"<color=#{(int)(c.r * 255):X2}{(int)(c.g * 255):X2}{(int)(c.b * 255):X2}{(int)(c.a * 255):X2}>";
            });
            return new FormattedText { text = s };
        }
    }

    public class DialogueSystemController : MonoBehaviour
    {
        public DialogueDatabase initialDatabase;
        public bool isInitialized { get; private set; }
        public DialogueDatabase masterDatabase { get; private set; }
        public string lastConversationStarted { get; private set; }
        public bool isConversationActive => activeConversation != null;
        public event Action<Transform> conversationStarted;
        public event Action<Transform> conversationEnded;
        string activeConversation;
        Transform actor;

        void Awake()
        {
            if (DialogueManager.current != null && DialogueManager.current != this) { Destroy(gameObject); return; }
            DialogueManager.current = this;
            if (transform.parent == null) DontDestroyOnLoad(gameObject);
            if (initialDatabase != null) Initialize();
        }

        void Start() { if (!isInitialized && DialogueManager.current == this) Initialize(); }

        void Initialize()
        {
            masterDatabase = initialDatabase;
            DialogueLua.Load(masterDatabase);
            isInitialized = true;
        }

        void Update() { if (isConversationActive) DialogueManager.CheckObservers(); }

        /// <summary>
        /// Unlike the library, which plays the conversation's dialogue entries through its dialogue
        /// UI, this stub only records the title and raises conversationStarted; the conversant and
        /// the initial entry ID are ignored.
        /// </summary>
        public void StartConversation(string title, Transform actor, Transform conversant, int initialDialogueEntryID)
        {
            if (isConversationActive || string.IsNullOrEmpty(title)) return;
            activeConversation = lastConversationStarted = title;
            this.actor = actor;
            conversationStarted?.Invoke(actor);
            DialogueManager.CheckObservers();
        }

        public void StopConversation()
        {
            if (!isConversationActive) return;
            activeConversation = null;
            conversationEnded?.Invoke(actor);
        }
    }

    public static class DialogueManager
    {
        internal static DialogueSystemController current;
        static readonly List<LuaWatchItem> observers = new List<LuaWatchItem>();
        public static string LastAlert { get; private set; }

        static DialogueManager() { EngineRuntime.OnReset += () => { current = null; observers.Clear(); LastAlert = null; }; }

        public static DialogueSystemController instance => current != null ? current : (current = UnityEngine.Object.FindObjectOfType<DialogueSystemController>());
        public static bool hasInstance => instance != null;
        public static DialogueDatabase masterDatabase => hasInstance ? instance.masterDatabase : null;
        public static DialogueDatabase MasterDatabase => masterDatabase;
        public static bool isConversationActive => hasInstance && instance.isConversationActive;
        public static StandardDialogueUI standardDialogueUI => hasInstance ? instance.GetComponentInChildren<StandardDialogueUI>(true) : null;

        public static void StopAllConversations() { if (hasInstance) instance.StopConversation(); }
        /// <summary>
        /// The library shows the alert in its dialogue UI for the given duration, while this stub
        /// only stores the parsed text in LastAlert and ignores the duration.
        /// </summary>
        public static void ShowAlert(string message, float duration) => LastAlert = FormattedText.Parse(message).text;
        public static void HideAlert() => LastAlert = null;
        /// <summary>
        /// Empty in this stub, where the library shows or hides the dialogue panel.
        /// </summary>
        public static void SetDialoguePanel(bool show, bool immediate) { }

        public static void AddLuaObserver(string luaExpression, LuaWatchFrequency frequency, LuaChangedDelegate luaChangedHandler) =>
            observers.Add(new LuaWatchItem(luaExpression, frequency, luaChangedHandler));

        public static void RemoveLuaObserver(string luaExpression, LuaWatchFrequency frequency, LuaChangedDelegate luaChangedHandler) =>
            observers.RemoveAll(o => o.luaExpression == luaExpression && o.frequency == frequency && o.luaChangedHandler == luaChangedHandler);

        internal static void CheckObservers() { foreach (var o in observers.ToArray()) o.Check(); }
    }

    public class DialogueSystemTrigger : MonoBehaviour
    {
        public string conversation;
        public Transform conversationActor;
        public Transform conversationConversant;
        public int startConversationEntryID = -1;
        public string startConversationEntryTitle;
        public bool skipIfNoValidEntries = true;

        public void OnUse()
        {
            if (DialogueManager.hasInstance)
                DialogueManager.instance.StartConversation(conversation, conversationActor, conversationConversant != null ? conversationConversant : transform, startConversationEntryID);
        }
    }

    public class DialogueActor : MonoBehaviour { public string actor; }

    /// <summary>
    /// Empty in this stub, where the library passes the message on to sequencer commands that are
    /// waiting for it.
    /// </summary>
    public class Sequencer : MonoBehaviour { public static void Message(string message) { } }

    // Typing is drawing only: the whole text is shown at once.
    public abstract class AbstractTypewriterEffect : MonoBehaviour
    {
        public virtual void StartTyping(string text, int fromIndex) { var label = GetComponent<TMPro.TMP_Text>(); if (label != null) label.text = text; }
        public virtual void StopTyping() { }
    }

    public class StandardDialogueUI : MonoBehaviour { public StandardUIDialogueControls conversationUIElements = new StandardUIDialogueControls(); }

    /// <summary>
    /// Empty in this stub, where the library hides the conversation UI elements at once.
    /// </summary>
    [Serializable] public class StandardUIDialogueControls { public void HideImmediate() { } }
}
