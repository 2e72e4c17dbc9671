using System;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Owns the shared subtitle panel used by captions, NPC prompts and pickup notices: one owner at a
/// time, and nothing while a Dialogue System conversation runs.
/// </summary>
public class ConversationRuntimeGuard : MonoBehaviour
{
    [Header("Subtitle Panel (optional)")]
    [SerializeField] private GameObject subtitlePanel;
    [SerializeField] private TMP_Text speakerText;
    [SerializeField] private TMP_Text subtitleText;
    [SerializeField] private Image portraitImage;
    [SerializeField] private GameObject continueIndicator;
    [SerializeField] private Button tapButton;

    private static ConversationRuntimeGuard _instance;

    private Object _owner;
    private string _subtitleId;
    private string _speaker;
    private string _text;
    private Action _onTap;
    private bool _conversationHooked;

    public static bool HasInstance => _instance != null;

    /// <summary>
    /// Several callers read Instance without HasInstance, so a guard is found or created (and kept
    /// across scene loads) on first use.
    /// </summary>
    public static ConversationRuntimeGuard Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<ConversationRuntimeGuard>();
                if (_instance == null)
                {
                    GameObject guardObject = new GameObject(nameof(ConversationRuntimeGuard));
                    DontDestroyOnLoad(guardObject);
                    _instance = guardObject.AddComponent<ConversationRuntimeGuard>();
                }
            }

            return _instance;
        }
    }

    public bool IsConversationActive => DialogueManager.isConversationActive;

    /// <summary>
    /// True while a conversation runs or any caption or prompt holds the panel.
    /// </summary>
    public bool IsDialoguePresentationActive => IsConversationActive || HasOwner;

    public string CurrentSubtitleId => HasOwner ? _subtitleId : null;
    public string CurrentSpeaker => HasOwner ? _speaker : null;
    public string CurrentText => HasOwner ? _text : null;

    private bool HasOwner => _owner != null;

    private void Awake()
    {
        if (_instance != null && _instance != this)
        {
            Destroy(this);
            return;
        }

        _instance = this;
        if (tapButton != null)
        {
            tapButton.onClick.AddListener(TapSubtitle);
        }

        RefreshView();
    }

    private void Update()
    {
        HookConversationEvents();
        // An owner destroyed while showing leaves no one to hide its subtitle, so it is dropped here.
        if ((object)_owner != null && _owner == null)
        {
            ClearSubtitle();
        }
    }

    private void OnDestroy()
    {
        if (_conversationHooked && DialogueManager.instance != null)
        {
            DialogueManager.instance.conversationStarted -= OnConversationStarted;
        }

        if (_instance == this)
        {
            _instance = null;
        }
    }

    /// <summary>
    /// A proximity subtitle never replaces another owner's subtitle; the caller retries later.
    /// </summary>
    public bool TryShowProximitySubtitle(Object owner, string subtitleId, string speakerName, Sprite portrait, string text, bool hasMoreLines, Action onTap = null)
    {
        if (!CanShow(owner, text) || (HasOwner && _owner != owner))
        {
            return false;
        }

        Show(owner, subtitleId, speakerName, portrait, text, hasMoreLines, onTap);
        return true;
    }

    /// <summary>
    /// A manual subtitle takes the panel from any other owner. Unless asked to preserve it, the
    /// movement input (and a joystick drag) is reset so the player stops to read.
    /// </summary>
    public bool TryShowManualSubtitle(Object owner, string subtitleId, string speakerName, Sprite portrait, string text, bool hasMoreLines = false, Action onTap = null, bool preserveJoystickDrag = false)
    {
        if (!CanShow(owner, text))
        {
            return false;
        }

        Show(owner, subtitleId, speakerName, portrait, text, hasMoreLines, onTap);
        if (!preserveJoystickDrag && InputManager.HasInstance)
        {
            InputManager.Instance.ResetMovementInputState();
        }

        return true;
    }

    public bool IsCurrentManualSubtitleOwner(Object owner)
    {
        return owner != null && HasOwner && _owner == owner;
    }

    /// <summary>
    /// Hides the subtitle only while the given object owns it.
    /// </summary>
    public void HideManualSubtitle(Object owner)
    {
        if (IsCurrentManualSubtitleOwner(owner))
        {
            ClearSubtitle();
        }
    }

    /// <summary>
    /// Called by the panel's button when the subtitle is tapped.
    /// </summary>
    public void TapSubtitle()
    {
        if (HasOwner)
        {
            _onTap?.Invoke();
        }
    }

    private bool CanShow(Object owner, string text)
    {
        return owner != null && !string.IsNullOrEmpty(text) && !IsConversationActive;
    }

    private void Show(Object owner, string subtitleId, string speakerName, Sprite portrait, string text, bool hasMoreLines, Action onTap)
    {
        _owner = owner;
        _subtitleId = subtitleId;
        _speaker = speakerName;
        _text = text;
        _onTap = onTap;
        if (speakerText != null) speakerText.text = speakerName ?? string.Empty;
        if (subtitleText != null) subtitleText.text = text;
        if (portraitImage != null)
        {
            portraitImage.sprite = portrait;
            portraitImage.enabled = portrait != null;
        }

        if (continueIndicator != null) continueIndicator.SetActive(hasMoreLines);
        RefreshView();
    }

    private void ClearSubtitle()
    {
        _owner = null;
        _onTap = null;
        _subtitleId = _speaker = _text = null;
        RefreshView();
    }

    private void RefreshView()
    {
        if (subtitlePanel != null && subtitlePanel.activeSelf != HasOwner)
        {
            subtitlePanel.SetActive(HasOwner);
        }
    }

    private void HookConversationEvents()
    {
        if (_conversationHooked || !DialogueManager.hasInstance || DialogueManager.instance == null)
        {
            return;
        }

        DialogueManager.instance.conversationStarted += OnConversationStarted;
        _conversationHooked = true;
    }

    /// <summary>
    /// A starting conversation takes over the dialogue UI, so any caption or prompt is dropped.
    /// </summary>
    private void OnConversationStarted(Transform actor)
    {
        ClearSubtitle();
    }
}
