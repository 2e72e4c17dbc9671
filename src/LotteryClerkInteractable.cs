/*
 * Drives a proximity-triggered lottery clerk: while the player stands in its 2D trigger, Update
 * keeps a bobbing bubble and a subtitle prompt visible, unless an earlier interaction, an open
 * picker or an unconfigured manager says otherwise. Releasing the interact input or tapping the
 * prompt panel runs Interact. Interact answers with an already-bought subtitle, opens the ticket
 * picker with the manager's pick context, or falls back to a quick-pick purchase. A confirmed pick
 * comes back through OnNumbersConfirmed, which buys through the manager and turns failures into
 * subtitles. Leaving the trigger or disabling the component resets every interaction flag. Each
 * reply is drawn from personality-specific pools that avoid repeating the previous line.
 */
using System;
using GallaTix.GarsaTo.Controls;
using MoreMountains.Tools;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// Interaction point for the lottery clerk. The player steps into the trigger,
/// a subtitle invites them to buy, and pressing the interact key either opens
/// the ticket picker UI (via ILotteryTicketPicker) or, when debug quick pick is
/// enabled and no picker UI exists yet, buys a random valid ticket.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class LotteryClerkInteractable : MonoBehaviour
{
    /// <summary>
    /// Every pool lookup compares this against Orc only, so any other value selects the Human
    /// arrays.
    /// </summary>
    [Header("Personality")]
    [Tooltip("Picks which dialogue set this clerk uses. Each interaction rotates through the set so the clerk never repeats itself twice in a row.")]
    [SerializeField] private LotteryClerkPersonality personality;

    [Header("Dialogue Prompt")]
    [SerializeField] private string speakerName = "El de la loteria";

    [Header("Dialogue Pools (Orc)")]
    [Tooltip("Shown when the player walks up to the clerk. One is picked per interaction, never the same twice in a row.")]
    [TextArea]
    [SerializeField] private string[] orcPromptMessages = new[]
    {
        "Boleto de loter\u00eda. Gane dinero sin trabajar. Sin esfuerzo. Sin m\u00e9rito. Solo suerte. Taida aprobar\u00eda. \u00bfProcedo?",
        "Boleto de loter\u00eda. Premio mayor disponible. Probabilidades de ganar: bajas. Probabilidades de no ganar: altas. El sue\u00f1o de ganar sin hacer nada sigue siendo un sue\u00f1o. \u00bfProcedo?",
        "Boleto de loter\u00eda. Usted paga. Nosotros sorteamos. Alguien gana. Probablemente no usted. El sue\u00f1o de no trabajar nunca. \u00bfProcedo?",
        "Boleto de loter\u00eda. Dinero sin esfuerzo. Sin trabajo. Sin m\u00e9rito. Exactamente lo que Taida quiere para usted. Curiosamente tambi\u00e9n lo que nosotros queremos de usted. \u00bfProcedo?",
        "Boleto de loter\u00eda. El esfuerzo es opcional. La p\u00e9rdida no. \u00bfProcedo?"
    };

    /// <summary>
    /// Besides answering an interaction, these lines also become the idle prompt whenever the
    /// manager reports that no ticket can be bought, as chosen in ShowPrompt.
    /// </summary>
    [Tooltip("Shown when the player already holds a ticket. {nights} is replaced with the nights until the draw.")]
    [TextArea]
    [SerializeField] private string[] orcAlreadyBoughtMessages = new[]
    {
        "Boleto registrado. El sorteo es en [em2]{nights}[/em2] d\u00edas. Mientras tanto... nada que hacer. Que es exactamente el punto.",
        "Transacci\u00f3n completada. El sorteo en [em2]{nights}[/em2] d\u00edas. Las probabilidades no cambian mientras espera. Solo el tiempo.",
        "Boleto emitido. Sorteo en [em2]{nights}[/em2] d\u00edas. Taida dice que la espera es parte de la experiencia. Nosotros decimos que es parte del negocio. Buenas noches.",
        "Compra confirmada. [em2]{nights}[/em2] d\u00edas para el sorteo. Suficiente tiempo para arrepentirse y no poder hacer nada al respecto.",
        "Boleto activo. Sorteo en [em2]{nights}[/em2] d\u00edas. Suerte. La va a necesitar."
    };

    [Tooltip("Shown when the player can't afford the ticket.")]
    [TextArea]
    [SerializeField] private string[] orcNotEnoughMoneyMessages = new[]
    {
        "Fondos insuficientes. No puede permitirse so\u00f1ar hoy. Vuelva cuando tenga m\u00e1s dinero para perder.",
        "Saldo insuficiente. El sue\u00f1o de ganar sin trabajar... requiere primero tener con qu\u00e9 intentarlo. Iron\u00edas de la vida.",
        "Fondos insuficientes. Ni la loter\u00eda acepta lo que no existe. Vuelva pronto.",
        "Saldo insuficiente. Hoy no es su d\u00eda. Ma\u00f1ana tampoco va a serlo... pero al menos podr\u00e1 intentarlo.",
        "Sin fondos. Sin boleto. Sin sue\u00f1os. Por ahora."
    };

    [Header("Dialogue Pools (Human)")]
    [Tooltip("Shown when the player walks up to the clerk. One is picked per interaction, never the same twice in a row.")]
    [TextArea]
    [SerializeField] private string[] humanPromptMessages = new[]
    {
        "\u00a1Bienvenido! \u00bfLe interesa un billete de loter\u00eda? Es una oportunidad incre\u00edble... imag\u00ednese ganar el premio mayor. Le puede cambiar la vida. \u00bfLe saco uno?",
        "\u00a1Hola! Hoy es un buen d\u00eda para probar la suerte. Los boletos est\u00e1n fresquitos. \u00bfSe lleva uno?",
        "\u00a1Buenas! La loter\u00eda es la ilusi\u00f3n m\u00e1s barata que existe. Por unas monedas... qui\u00e9n sabe. \u00bfMe compra un billetico?",
        "\u00bfSab\u00eda que el premio mayor de esta semana es el m\u00e1s grande del a\u00f1o? No le digo que va a ganar... pero tampoco le digo que no. \u00bfProcedo?",
        "Un boleto nom\u00e1s. Para que tenga algo que so\u00f1ar esta noche. \u00bfLe parece?"
    };

    [Tooltip("Shown when the player already holds a ticket. {nights} is replaced with the nights until the draw.")]
    [TextArea]
    [SerializeField] private string[] humanAlreadyBoughtMessages = new[]
    {
        "\u00a1Listo! Su billete est\u00e1 registrado. El sorteo es en [em2]{nights}[/em2] d\u00edas. Yo tambi\u00e9n tengo uno comprado... los dos cruzamos los dedos juntos. \u00a1Buena suerte!",
        "\u00a1Perfecto! Sorteo en [em2]{nights}[/em2] d\u00edas. Mientras tanto no lo pierda... he visto gente perder el boleto ganador y es un drama terrible. \u00a1Cu\u00eddelo!",
        "\u00a1Ya est\u00e1! [em2]{nights}[/em2] d\u00edas para el sorteo. \u00bfSabe qu\u00e9 har\u00eda yo con el premio mayor? Todav\u00eda no lo decido. Llevo a\u00f1os pens\u00e1ndolo. \u00a1Buena suerte!",
        "Boleto en mano. Sorteo en [em2]{nights}[/em2] d\u00edas. Dicen que los que so\u00f1an con el n\u00famero antes del sorteo tienen m\u00e1s suerte. No s\u00e9 si es verdad pero tampoco pierdo nada crey\u00e9ndolo. \u00a1Suerte!",
        "\u00a1Listo! [em2]{nights}[/em2] d\u00edas. El tiempo pasa r\u00e1pido... o lento cuando uno est\u00e1 esperando. Usted dir\u00e1. \u00a1Que gane!"
    };

    [Tooltip("Shown when the player can't afford the ticket.")]
    [TextArea]
    [SerializeField] private string[] humanNotEnoughMoneyMessages = new[]
    {
        "Ay... no le alcanza hoy. No se preocupe, vuelva cuando pueda. El sue\u00f1o no se va a ning\u00fan lado.",
        "No hay problema, vuelva cuando quiera. Los boletos van a seguir aqu\u00ed. \u00a1Que mejore la semana!",
        "Le falta un poquito. A veces pasa. Guarde lo que tiene y vuelva pronto. \u00a1La suerte espera!",
        "Hoy no puede ser... pero ma\u00f1ana qui\u00e9n sabe. No se desanime. \u00a1Hasta pronto!",
        "No alcanza por hoy. Cuide bien lo que tiene... y cuando pueda, aqu\u00ed estamos. \u00a1Buena suerte de todas formas!"
    };

    [Header("Behavior")]
    [SerializeField] private KeyCode interactKey = KeyCode.X;

    [Header("Lottery")]
    [Tooltip("Optional explicit manager reference. Falls back to LotteryManager.Instance.")]
    [SerializeField] private LotteryManager lotteryManager;

    [Header("Ticket Picker UI")]
    [Tooltip("A MonoBehaviour implementing ILotteryTicketPicker. Resolved from the scene if left empty.")]
    [SerializeField] private MonoBehaviour pickerSource;
    [Tooltip("When no picker UI is available, buy a random valid ticket instead. Useful before the UI exists.")]
    [SerializeField] private bool debugQuickPickWhenNoPicker = false;

    [SerializeField] private Sprite speakerPortrait;

    [Header("Bubble (Optional)")]
    [SerializeField] private SpriteRenderer bubbleSprite;
    /// <summary>
    /// Distance in local units that the bubble rises above its rest position at the top of each
    /// bounce.
    /// </summary>
    [SerializeField] private float bounceHeight = 0.15f;
    /// <summary>
    /// Larger values make the bounce faster; ShowBubble converts this into a tween duration.
    /// </summary>
    [SerializeField] private float bounceSpeed = 1f;

    /// <summary>
    /// IsPickerOpen and OnTriggerExit2D read only this cache, so a picker counts as open only once
    /// Awake or ResolvePicker has stored it here.
    /// </summary>
    private ILotteryTicketPicker _picker;
    private bool _playerInside;
    private bool _isShowingPrompt;
    /// <summary>
    /// Set when Interact runs and cleared once the interact input reads as not held; while set,
    /// Update handles no further interact input.
    /// </summary>
    private bool _waitingForInteractRelease;
    /// <summary>
    /// Set when a panel tap only dismisses the prompt, so Update does not bring it straight back;
    /// cleared on trigger exit and re-entry.
    /// </summary>
    private bool _promptDismissedByPanelTap;
    /// <summary>
    /// Latched by SuppressPromptUntilTriggerReenter after an interaction; while true, Update hides
    /// the prompt and bubble and returns early.
    /// </summary>
    private bool _suppressPromptUntilTriggerReenter;
    /// <summary>
    /// Captured in Awake; ShowBubble and HideBubble both snap back to it so repeated tweens start
    /// from the same spot.
    /// </summary>
    private Vector3 _bubbleInitialPos;

    /// <summary>
    /// A value of -1 means no line has been shown yet, which lets NextFromPool pick any index for
    /// the first line of each pool.
    /// </summary>
    private int _lastPromptIndex = -1;
    private int _lastAlreadyBoughtIndex = -1;
    private int _lastNotEnoughIndex = -1;

    private void Awake()
    {
        Collider2D col = GetComponent<Collider2D>();
        if (col != null)
        {
            // The clerk reacts only to OnTriggerEnter2D and OnTriggerExit2D, so the collider is
            // forced into trigger mode whatever the inspector says.
            col.isTrigger = true;
        }

        // Cache the picker only while the source still implements it. If pickerSource
        // holds something that does not implement ILotteryTicketPicker, _picker stays
        // null so ResolvePicker() can fall back to scene discovery.
        if (pickerSource is ILotteryTicketPicker cachedPicker)
        {
            _picker = cachedPicker;
        }

        if (bubbleSprite != null)
        {
            _bubbleInitialPos = bubbleSprite.transform.localPosition;
            // The bubble starts hidden and is shown only by Update while the player is inside.
            bubbleSprite.gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        // After an interaction the prompt and bubble stay hidden until the player
        // leaves and re-enters the trigger.
        if (_playerInside && _suppressPromptUntilTriggerReenter)
        {
            HidePrompt();
            HideBubble();
            return;
        }

        // The picker UI is open: hide the prompt/bubble and stop handling input so the
        // clerk never competes with the UI for the interact key.
        if (IsPickerOpen())
        {
            HidePrompt();
            HideBubble();
            return;
        }

        // Not interactable right now (e.g. lottery disabled): keep prompt and bubble hidden.
        if (!CanInteract())
        {
            HidePrompt();
            HideBubble();
            return;
        }

        // Brings the bubble back after an earlier early return in this method has hidden it.
        if (_playerInside && bubbleSprite != null && !bubbleSprite.gameObject.activeSelf)
        {
            ShowBubble();
        }

        // _isShowingPrompt becomes true only when the subtitle system accepts the prompt, so a
        // rejected prompt is tried again on every frame.
        if (_playerInside && !_isShowingPrompt && !_promptDismissedByPanelTap)
        {
            ShowPrompt();
        }

        // Once this flag is set, no interact input is handled until the input reads as not held.
        // The frame that clears the flag also returns, so at least one frame passes before another
        // release can count.
        if (_waitingForInteractRelease)
        {
            if (!IsInteractHeld())
            {
                _waitingForInteractRelease = false;
            }

            return;
        }

        // The wait flag is set before Interact, so the following frames wait for a clean release
        // whichever branch Interact takes.
        if (_playerInside && WasInteractReleased())
        {
            _waitingForInteractRelease = true;
            HidePrompt();
            HideBubble();
            Interact();
        }
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (!IsPlayerCollider(collision))
        {
            return;
        }

        _playerInside = true;
        // Re-entering is the signal that the player wants to interact again: clear any
        // manual dismissal or post-purchase suppression so the prompt can return. Without
        // this, buying once would lock the clerk silent for the rest of the cycle.
        _promptDismissedByPanelTap = false;
        _suppressPromptUntilTriggerReenter = false;
    }

    private void OnTriggerExit2D(Collider2D collision)
    {
        if (!IsPlayerCollider(collision))
        {
            return;
        }

        _playerInside = false;
        // Every flag resets on exit, so the next entry starts with the prompt allowed and no input
        // wait pending.
        _waitingForInteractRelease = false;
        _promptDismissedByPanelTap = false;
        _suppressPromptUntilTriggerReenter = false;
        HideBubble();
        HidePrompt();

        // Walking away from the clerk mid-pick must not leave the picker open and orphaned.
        if (IsPickerOpen())
        {
            _picker.ClosePicker();
        }
    }

    private void OnDisable()
    {
        // Applies the same reset as leaving the trigger, so re-enabling the clerk does not bring
        // back stale prompt or input state.
        _playerInside = false;
        _waitingForInteractRelease = false;
        _promptDismissedByPanelTap = false;
        _suppressPromptUntilTriggerReenter = false;
        HideBubble();
        HidePrompt();
    }

    private void Interact()
    {
        // Branch order matters: the can-buy check runs before any picker lookup, so a player who
        // cannot buy never has the picker opened. A missing or unconfigured manager only logs,
        // which CanInteract already prevents during normal Update flow.
        LotteryManager manager = ResolveManager();
        if (manager == null || !manager.IsConfigured)
        {
            Debug.LogWarning(name + ": No configured LotteryManager found.", this);
            return;
        }

        if (!manager.CanBuyTicket)
        {
            // Suppressing before the subtitle keeps the prompt from reappearing on the next frame
            // over the already-bought reply.
            SuppressPromptUntilTriggerReenter();
            ShowSubtitle(BuildAlreadyBoughtMessage(manager));
            return;
        }

        ILotteryTicketPicker picker = ResolvePicker();
        if (picker != null)
        {
            SuppressPromptUntilTriggerReenter();
            // Nothing is bought here; the purchase happens only in OnNumbersConfirmed, and a
            // cancel leaves the manager untouched.
            picker.OpenPicker(
                manager.BuildPickContext(),
                OnNumbersConfirmed,
                OnPickCancelled);
            return;
        }

        // No UI yet: optional debug path so the loop can be tested immediately.
        if (debugQuickPickWhenNoPicker)
        {
            SuppressPromptUntilTriggerReenter();
            // A false result from BuyQuickPick is reported with a line from the not-enough-money
            // pool.
            if (!manager.BuyQuickPick())
            {
                ShowSubtitle(NextNotEnoughMoneyMessage());
            }
            return;
        }

        // Genuinely no picker available. This is not a cancel, so don't
        // pretend there was one.
        Debug.LogWarning(name + ": No ILotteryTicketPicker available yet. Assign one or enable debug quick pick.", this);
    }

    private void SuppressPromptUntilTriggerReenter()
    {
        // The flag latches only while the player is inside; otherwise it is cleared, and trigger
        // re-entry clears it in any case.
        _suppressPromptUntilTriggerReenter = _playerInside;
        HidePrompt();
        HideBubble();
    }

    // Called by the picker UI on confirm. numbers are the player's chosen set.
    private void OnNumbersConfirmed(int[] numbers)
    {
        LotteryManager manager = ResolveManager();
        if (manager == null)
        {
            return;
        }

        // Re-validate here rather than trusting the UI: it's cheap, keeps the
        // clerk authoritative, and means the UI can't ever submit a bad pick
        // by accident.
        if (!manager.TryBuyTicket(numbers, out string error, out LotteryTicket ticket))
        {
            // The failure reason is inferred from the balance. With a price of 250, a balance of
            // 200 shows a not-enough-money pool line, while a balance of 300 shows the manager's
            // own error text.
            bool notEnoughMoney = manager.BuildPickContext().PlayerBalance < manager.TicketPrice;
            ShowSubtitle(notEnoughMoney ? NextNotEnoughMoneyMessage() : error);
        }
    }

    // Cancel is normal flow (the player touched outside the panel), not an error path,
    // so it must not log a warning or leave a stale subtitle.
    private void OnPickCancelled()
    {
    }

    private LotteryManager ResolveManager()
    {
        if (lotteryManager != null)
        {
            return lotteryManager;
        }

        lotteryManager = LotteryManager.Instance;
        return lotteryManager;
    }

    private ILotteryTicketPicker ResolvePicker()
    {
        // Scans every MonoBehaviour in the scene, inactive ones included because of the true
        // argument, and keeps the first one that implements the interface. While nothing is found,
        // the scan repeats on each call.
        if (_picker != null)
        {
            return _picker;
        }

        MonoBehaviour[] behaviours = FindObjectsOfType<MonoBehaviour>(true);
        for (int i = 0; i < behaviours.Length; i++)
        {
            if (behaviours[i] is ILotteryTicketPicker found)
            {
                _picker = found;
                pickerSource = behaviours[i];
                return _picker;
            }
        }

        return null;
    }

    private bool IsPickerOpen()
    {
        return _picker != null && _picker.IsOpen;
    }

    private bool CanInteract()
    {
        // Uses the same configuration check as Interact, so Update hides the prompt and bubble
        // whenever an interaction could only log a warning.
        LotteryManager manager = ResolveManager();

        // Lottery-disabled play sessions don't expose the clerk at all.
        return manager != null && manager.IsConfigured;
    }

    private string BuildAlreadyBoughtMessage(LotteryManager manager)
    {
        string template = NextFromPool(
            personality == LotteryClerkPersonality.Orc ? orcAlreadyBoughtMessages : humanAlreadyBoughtMessages,
            ref _lastAlreadyBoughtIndex,
            "Ya tienes tu boleto. El sorteo es en {nights} noches.");

        // For example, a NightsUntilDraw of 3 turns every {nights} into 3; a template without the
        // token is returned unchanged.
        return template.Replace("{nights}", manager.NightsUntilDraw.ToString());
    }

    private string NextPromptMessage()
    {
        return NextFromPool(
            personality == LotteryClerkPersonality.Orc ? orcPromptMessages : humanPromptMessages,
            ref _lastPromptIndex,
            "Presiona X para comprar un boleto de loteria.");
    }

    private string NextNotEnoughMoneyMessage()
    {
        return NextFromPool(
            personality == LotteryClerkPersonality.Orc ? orcNotEnoughMoneyMessages : humanNotEnoughMoneyMessages,
            ref _lastNotEnoughIndex,
            "Vuelve cuando tengas para el boleto.");
    }

    /// <summary>
    /// Picks a random line from a pool, never repeating the same index twice in a row
    /// for that pool. The last-used index lives in a caller-owned field (passed by ref)
    /// so each pool tracks its own rotation independently.
    /// </summary>
    private static string NextFromPool(string[] pool, ref int lastIndex, string fallback)
    {
        // A null or empty pool returns the fallback and leaves lastIndex untouched.
        if (pool == null || pool.Length == 0)
        {
            return fallback;
        }

        int index;
        // A pool with a single line has to repeat it.
        if (pool.Length == 1)
        {
            index = 0;
        }
        else if (lastIndex < 0)
        {
            // With no previous pick, every index is equally likely; the int overload of
            // Random.Range excludes its upper bound.
            index = Random.Range(0, pool.Length);
        }
        else
        {
            // Pick from the unused remainder so the same line can't come up twice in a row.
            index = Random.Range(0, pool.Length - 1);
            // Shifting values at or above lastIndex skips over it. With 5 lines and lastIndex 2,
            // Range(0, 4) yields 0 to 3, which map to 0, 1, 3 and 4. If lastIndex lies beyond a
            // shorter pool, nothing shifts and every result stays in range.
            if (index >= lastIndex)
            {
                index++;
            }
        }

        lastIndex = index;
        return pool[index];
    }

    private bool IsPlayerCollider(Collider2D collision)
    {
        if (collision == null)
        {
            return false;
        }

        // Accepts the Player tag on the collider itself or on its attached Rigidbody2D, so a child
        // collider under a tagged body also counts.
        if (collision.CompareTag("Player"))
        {
            return true;
        }

        return collision.attachedRigidbody != null && collision.attachedRigidbody.CompareTag("Player");
    }

    private bool WasInteractReleased()
    {
        return FuryInput.WasReleased(FuryInputAction.Interact, interactKey);
    }

    private bool IsInteractHeld()
    {
        return FuryInput.IsHeld(FuryInputAction.Interact, interactKey);
    }

    private void ShowPrompt()
    {
        if (_suppressPromptUntilTriggerReenter)
        {
            return;
        }

        LotteryManager manager = ResolveManager();
        // When no ticket can be bought, the prompt is the already-bought line with nights filled
        // in; otherwise it is a fresh invitation from the prompt pool.
        string message = manager != null && manager.IsConfigured && !manager.CanBuyTicket
            ? BuildAlreadyBoughtMessage(manager)
            : NextPromptMessage();

        // An empty or whitespace-only line leaves _isShowingPrompt false, so Update tries again on
        // the next frame.
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // The prompt counts as shown only when the guard exists and accepts it. The guard is keyed
        // by this component, which is what HidePrompt passes back to remove it.
        if (ConversationRuntimeGuard.HasInstance && ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(
                this,
                "LotteryClerkInteractable",
                speakerName,
                speakerPortrait,
                FormattedText.Parse(message).text,
                false,
                OnPromptPanelTapped))
        {
            _isShowingPrompt = true;
        }
    }

    // Tapping the visible panel starts the purchase if a ticket can be bought
    // right now; otherwise it just dismisses the prompt.
    private void OnPromptPanelTapped()
    {
        // Ignores taps that arrive after the player has left the trigger or while the picker is
        // already up.
        if (!_playerInside || IsPickerOpen())
        {
            return;
        }

        LotteryManager manager = ResolveManager();
        // When buying isn't possible, the tap only dismisses the prompt, and the dismissal flag
        // stops Update from reshowing it while the player stays inside.
        if (manager == null || !manager.IsConfigured || !manager.CanBuyTicket)
        {
            HidePrompt();
            _promptDismissedByPanelTap = true;
            return;
        }

        HidePrompt();
        HideBubble();
        Interact();
    }

    private void HidePrompt()
    {
        // Update calls this every frame on several paths, so the guard is contacted only when a
        // prompt was actually shown.
        if (!_isShowingPrompt)
        {
            return;
        }

        if (ConversationRuntimeGuard.HasInstance)
        {
            ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
        }

        _isShowingPrompt = false;
    }

    private void ShowSubtitle(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // The text is parsed once and the result goes to whichever output below accepts it.
        string parsed = FormattedText.Parse(message).text;

        if (ConversationRuntimeGuard.HasInstance)
        {
            if (ConversationRuntimeGuard.Instance.TryShowManualSubtitle(this, "LotteryClerkInteractable", speakerName, speakerPortrait, parsed))
            {
                return;
            }
        }

        // Reached when there is no guard or the guard refuses the subtitle, so the message is
        // still delivered through the event.
        InvestmentMessageEvent.Trigger(parsed, speakerPortrait);
    }

    private void ShowBubble()
    {
        if (bubbleSprite == null)
        {
            return;
        }

        bubbleSprite.gameObject.SetActive(true);
        bubbleSprite.transform.localPosition = _bubbleInitialPos;

        // Cancels any running tween on the bubble first, so repeated shows never stack two bounce
        // loops.
        LeanTween.cancel(bubbleSprite.gameObject);

        // The duration is 0.3 divided by the speed, with speed floored at 0.1. A speed of 1 gives
        // 0.3 s per leg of the ping-pong, 2 gives 0.15 s, and 0 or a negative value gives 3 s.
        float speed = 1f / Mathf.Max(bounceSpeed, 0.1f);
        LeanTween.moveLocalY(bubbleSprite.gameObject, _bubbleInitialPos.y + bounceHeight, speed * 0.3f)
            .setEaseOutQuad()
            .setLoopPingPong();
    }

    private void HideBubble()
    {
        if (bubbleSprite == null)
        {
            return;
        }

        LeanTween.cancel(bubbleSprite.gameObject);
        // Resetting the position before deactivating means the next ShowBubble starts from rest
        // instead of mid-bounce.
        bubbleSprite.transform.localPosition = _bubbleInitialPos;
        bubbleSprite.gameObject.SetActive(false);
    }
}
