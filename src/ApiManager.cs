using System.Collections; 
using System.Collections.Generic; 
using UnityEngine; 
using UnityEngine.Networking; 
using System; 
 
public class ApiManager : MonoBehaviour 
{       
    public string refreshToken;
    private const string LegacyPropertyTelemetryName = "Property";
    [Header("Persistence Keys")] 
    private const string TokenKey = "BearerToken";
	private const string RefreshTokenKey = "RefreshToken";
    private const string RequestQueueKey = "RequestQueueOffline";
    private const string DeadLetterQueueKey = "RequestQueueDeadLetter";
    private const string UnknownUserQueueKey = "unknown";
    private const string WalletTelemetryTraceKey = "QA_WalletTelemetryTrace";
    private const int MaxDeadLetterEntries = 256;
    private const int MaxDiagnosticTextLength = 1000;
    private const int DefaultMaxRetryAttemptsPerItem = 8;
    private const string LegacyTrickChestActionType = "TrickChest";

    [Header("Behavior")]
    [Tooltip("Legacy escape hatch. If true, permanent client errors are removed without being saved to the dead-letter queue.")]
    [SerializeField] private bool treatClientErrorAsDelivered = false;

    public EnviromentSO enviroment; 
    [Header("Testing")] 
    [SerializeField] public bool isTesting = false; 
 
    // --- STUFF FOR RE-RUNNING REQUEST --- 

    public string bearerToken = "YOUR_BEARER_TOKEN"; 

    // ---------------- Retry/Backoff ---------------- 
    [Header("Retry/Backoff")] 
    [SerializeField] private float initialBackoffSeconds = 1f; 
    [SerializeField] private float maxBackoffSeconds = 30f; 
    [SerializeField] private int maxRefreshAttemptsPerItem = 1;
    [SerializeField, Min(1)] private int maxRetryAttemptsPerItem = DefaultMaxRetryAttemptsPerItem;

    // ---------------- Queue Coalescing ---------------- 
    [Header("Coalescing")] 
    [SerializeField] private float coalesceWindowSeconds = 0.85f; 
    private readonly Dictionary<string, float> _lastEnqueueTimeByKey = new Dictionary<string, float>(); 
    private string _lastEnqueueKey; 
    private int _lastEnqueueFrame = -1;
    private readonly Dictionary<string, int> _lastLedgerBalanceByScope = new Dictionary<string, int>();
 
    // ---------------- Queue / Pump ---------------- 
    private readonly List<RequestData> _queue = new List<RequestData>(); 
    private bool _pumpRunning; 
    private float _currentBackoff;
    private System.Random _rng; 

    private bool _queueDirty;
    private bool _persistCoroutineRunning;
    private string _queuePrefsKey;
    private int _queueGeneration;
    private bool _sessionExpiredNotified;
    public static string UserId { get; private set; } = null;

    // ---------------- Public singleton ---------------- 
    public static ApiManager Instance { get; private set; } 

    public event Action SessionExpired;

    private void Awake() 
    { 
        if (Instance == null) 
        { 
            Instance = this; 
            DontDestroyOnLoad(gameObject); 
        } 
        else 
        { 
            Destroy(gameObject);
            return;
        }

        _rng = new System.Random(); 
        _currentBackoff = initialBackoffSeconds; 
 
        // Load any saved auth 
        if (!isTesting) 
        { 
            LoadBearerToken(); 
            DeleteLegacyGlobalQueue();
            LoadQueueOnce(); 
 
            // Resume sending 
            if (_queue.Count > 0) 
                StartPumpIfNeeded(); 
        }
    } 
 
    private void OnApplicationPause(bool pause) 
    { 
        if (pause && !isTesting)
            PersistQueue();
    } 
 
    private void OnApplicationQuit() 
    { 
        if (!isTesting)
            PersistQueue(); 
    } 
 

 
    private void LoadBearerToken() 
    { 
        if (isTesting) return; 
 
        if (PlayerPrefs.HasKey(TokenKey)) 
        { 
            bearerToken = PlayerPrefs.GetString(TokenKey); 
        } 
#if !UNITY_IOS
        if (PlayerPrefs.HasKey(RefreshTokenKey)) 
        { 
            refreshToken = PlayerPrefs.GetString(RefreshTokenKey); 
        } 		
#endif
    } 
 
    private void LoadQueueOnce() 
    { 
        if (isTesting) return; 
 
        string queueKey = GetCurrentQueuePrefsKey();
        _queuePrefsKey = queueKey;
        if (!PlayerPrefs.HasKey(queueKey)) return; 
 
        string raw = PlayerPrefs.GetString(queueKey); 
        RequestQueueWrapper wrapper = JsonUtility.FromJson<RequestQueueWrapper>(raw); 
        List<RequestData> loaded = (wrapper != null && wrapper.Requests != null) ? wrapper.Requests : new List<RequestData>(); 
 
        _queue.Clear(); 
        _queue.AddRange(loaded); 
        if (MigrateLoadedRequestsForBackend() > 0)
            PersistQueue();
    } 

    private void PersistQueue()
    {
        if (isTesting) return;
        _queueDirty = false;
        RequestQueueWrapper wrapper = new RequestQueueWrapper { Requests = _queue };
        string json = JsonUtility.ToJson(wrapper);
        PlayerPrefs.SetString(GetActiveQueuePrefsKey(), json);
        PlayerPrefs.Save();
    }

    private void MarkQueueDirty()
    {
        if (isTesting) return;
        _queueDirty = true;
        if (!_persistCoroutineRunning)
        {
            _persistCoroutineRunning = true;
            StartCoroutine(DebouncedPersistCoroutine());
        }
    }

    private IEnumerator DebouncedPersistCoroutine()
    {
        yield return new WaitForSecondsRealtime(0.5f);
        if (_queueDirty) PersistQueue();
        _persistCoroutineRunning = false;
    }
    /// <summary>Saves bearer token from a successful Firebase sign-in and switches telemetry to that user's queue.</summary>
    public void SaveBearerToken(string token,string refreshToken)
    {
        if(isTesting) return;

        this.bearerToken = token;
        this.refreshToken = refreshToken;
        _sessionExpiredNotified = false;
        // Switched after the new tokens are set: the switch starts sending the user's queue at once.
        SwitchQueueToCurrentUser();
        PlayerPrefs.SetString(TokenKey, token);
#if !UNITY_IOS
        PlayerPrefs.SetString(RefreshTokenKey, refreshToken);
#endif
        PlayerPrefs.Save();

        if (_queue.Count > 0)
            StartPumpIfNeeded();
    }

    public static void SetUserId(string userId)
    {
        UserId = userId;
    }
    
    // ---------------- Flush / Wait ---------------- 
    [Header("Flush")] 
    [SerializeField] private float defaultQueueDrainTimeoutSeconds = 4f; 

    public int PendingRequestCount => _queue.Count;
 
    public void PersistQueueNow() 
    { 
        PersistQueue(); 
    }
    
    public void SwitchQueueToCurrentUser()
    {
        if (isTesting) return;
        
        string currentQueueKey = GetCurrentQueuePrefsKey();
        if (_queuePrefsKey == currentQueueKey)
            return;

        if (!string.IsNullOrEmpty(_queuePrefsKey) && _queue.Count > 0)
            PersistQueue();

        _queueGeneration++;
        _queue.Clear();
        _lastEnqueueTimeByKey.Clear();
        _lastEnqueueKey = null;
        _lastEnqueueFrame = -1;
        _currentBackoff = initialBackoffSeconds;
        _queueDirty = false;
        _persistCoroutineRunning = false;
        _pumpRunning = false;

        _queuePrefsKey = currentQueueKey;
        if (PlayerPrefs.HasKey(currentQueueKey))
        {
            RequestQueueWrapper wrapper = JsonUtility.FromJson<RequestQueueWrapper>(PlayerPrefs.GetString(currentQueueKey));
            List<RequestData> loaded = wrapper != null && wrapper.Requests != null ? wrapper.Requests : new List<RequestData>();
            _queue.AddRange(loaded);
        }
        if (MigrateLoadedRequestsForBackend() > 0)
            PersistQueue();
        if (_queue.Count > 0)
            StartPumpIfNeeded();
    }

    [ContextMenu("QA/Clear Current User Telemetry Queue")]
    public void ClearCurrentUserTelemetryQueueForQA()
    {
        if (isTesting) return;

        string currentQueueKey = GetActiveQueuePrefsKey();
        _queueGeneration++;
        _queue.Clear();
        _lastEnqueueTimeByKey.Clear();
        _lastEnqueueKey = null;
        _lastEnqueueFrame = -1;
        _lastLedgerBalanceByScope.Clear();
        InventoryEventListener.ClearReportedWalletBalanceCacheForQA();
        _currentBackoff = initialBackoffSeconds;
        _queueDirty = false;
        _persistCoroutineRunning = false;
        _pumpRunning = false;

        if (PlayerPrefs.HasKey(currentQueueKey))
            PlayerPrefs.DeleteKey(currentQueueKey);
        PlayerPrefs.Save();

        Debug.LogWarning($"QA cleared API telemetry queue for current user key '{currentQueueKey}'.");
    }

    [ContextMenu("QA/Enable Wallet Telemetry Trace")]
    public void EnableWalletTelemetryTraceForQA()
    {
        PlayerPrefs.SetInt(WalletTelemetryTraceKey, 1);
        PlayerPrefs.Save();
        Debug.LogWarning("QA wallet telemetry trace enabled.");
    }

    [ContextMenu("QA/Disable Wallet Telemetry Trace")]
    public void DisableWalletTelemetryTraceForQA()
    {
        PlayerPrefs.DeleteKey(WalletTelemetryTraceKey);
        PlayerPrefs.Save();
        Debug.LogWarning("QA wallet telemetry trace disabled.");
    }

    public static bool WalletTelemetryTraceEnabled => PlayerPrefs.GetInt(WalletTelemetryTraceKey, 0) == 1;

    public static void TraceWalletTelemetry(string message)
    {
        if (!WalletTelemetryTraceEnabled)
            return;
        Debug.Log($"[WalletTelemetryTrace] frame={Time.frameCount} t={Time.unscaledTime:F2} scene={UnityEngine.SceneManagement.SceneManager.GetActiveScene().name} {message}");
    }
 
    public void DrainQueueBeforeExit(Action<bool> onDone) 
    { 
        DrainQueueBeforeExit(defaultQueueDrainTimeoutSeconds, onDone); 
    } 
 
    public void DrainQueueBeforeExit(float timeoutSeconds, Action<bool> onDone) 
    { 
        if (isTesting) 
        { 
            onDone?.Invoke(true); 
            return; 
        } 
 
        StartCoroutine(DrainQueueCoroutine(Mathf.Max(0f, timeoutSeconds), onDone)); 
    } 
    
    // --- REQUEST HANDLING
    
    public void PostRequest(string endpoint, string jsonData, Action<string> callback, bool isEpCandidate = true) 
    { 
        var req = new RequestData("POST", endpoint, jsonData, callback, isEpCandidate); 
        EnqueueRequest(req); 
        StartPumpIfNeeded(); 
    } 

    public void DeleteRequest(string endpoint, Action<string> callback, bool isEpCandidate = true) 
    { 
        var req = new RequestData("DELETE", endpoint, null, callback, isEpCandidate); 
        EnqueueRequest(req); 
        StartPumpIfNeeded(); 
    } 
    
    // --- COALESCING & QUEUE HANDLING
 
    private static string BuildRequestKey(RequestData r) 
    { 
        string jsonPart = string.IsNullOrEmpty(r.JsonData) ? "" : r.JsonData; 
        return r.Method + "|" + r.Endpoint + "|" + jsonPart; 
    } 
 
    private void EnqueueRequest(RequestData requestData) 
    { 
NormalizeLegacyActionRequestForBackend(requestData); 
        NormalizeLedgerRequestForBackend(requestData);
        string key = BuildRequestKey(requestData); 
        float now = Time.unscaledTime; 

        bool isLedgerEndpoint = IsLedgerEndpoint(requestData.Endpoint);
        if (isLedgerEndpoint && !ShouldEnqueueLedgerRequest(requestData))
        {
            TraceWalletTelemetry($"ApiManager skipped ledger enqueue endpoint={requestData.Endpoint} json={requestData.JsonData}");
            return;
        }

        if (isLedgerEndpoint && IsRequestAlreadyQueued(key))
        {
            TraceWalletTelemetry($"ApiManager skipped already queued ledger endpoint={requestData.Endpoint} key={key}");
            return;
        }

        int tailIndex = _queue.Count - 1; 
 
        // Same request enqueued again in the same frame replaces the tail. 
        if (_lastEnqueueKey == key && Time.frameCount == _lastEnqueueFrame && tailIndex >= 0) 
        { 
            _queue[tailIndex] = requestData; 
            PersistQueueChange(requestData);
            return; 
        } 
 
        // replace last if equivalent
        if (tailIndex >= 0 && _lastEnqueueTimeByKey.TryGetValue(key, out float lastTime)) 
        { 
            if (now - lastTime < coalesceWindowSeconds) 
            { 
                RequestData tail = _queue[tailIndex]; 
                string tailKey = BuildRequestKey(tail); 
                if (tailKey == key) 
                { 
                    _queue[tailIndex] = requestData; 
                    _lastEnqueueTimeByKey[key] = now; 
                    _lastEnqueueKey = key; 
                    _lastEnqueueFrame = Time.frameCount; 
                    PersistQueueChange(requestData);
                    return; 
                } 
            } 
        } 
 
        _queue.Add(requestData); 
        _lastEnqueueTimeByKey[key] = now; 
        _lastEnqueueKey = key; 
        _lastEnqueueFrame = Time.frameCount; 
 
        if (IsLedgerEndpoint(requestData.Endpoint))
            TraceWalletTelemetry($"ApiManager enqueued ledger endpoint={requestData.Endpoint} pending={_queue.Count} json={requestData.JsonData}");

        PersistQueueChange(requestData); 
    } 

    private bool IsRequestAlreadyQueued(string key)
    {
        for (int i = 0; i < _queue.Count; i++)
        {
            if (BuildRequestKey(_queue[i]) == key)
                return true;
        }
        return false;
    }

    private bool ShouldEnqueueLedgerRequest(RequestData requestData)
    {
        if (!TryGetLedgerBalanceScope(requestData, out string scope, out int balance))
            return true;

        if (_lastLedgerBalanceByScope.TryGetValue(scope, out int lastBalance) && lastBalance == balance)
        {
            Debug.LogWarning($"Skipped duplicate ledger telemetry for '{scope}' with unchanged balance {balance}.");
            return false;
        }

        _lastLedgerBalanceByScope[scope] = balance;
        return true;
    }

    private bool TryGetLedgerBalanceScope(RequestData requestData, out string scope, out int balance)
    {
        scope = null;
        balance = 0;

        if (requestData == null || string.IsNullOrEmpty(requestData.JsonData))
            return false;

        string saveId;
        string currencyType;
        if (requestData.Endpoint == "transactions")
        {
            TransactionData transaction = JsonUtility.FromJson<TransactionData>(requestData.JsonData);
            if (transaction == null)
                return false;
            saveId = transaction.save_id;
            currencyType = transaction.currency_type;
            balance = transaction.balance;
        }
        else if (requestData.Endpoint == "banks")
        {
            BankData bank = JsonUtility.FromJson<BankData>(requestData.JsonData);
            if (bank == null)
                return false;
            saveId = bank.save_id;
            currencyType = bank.currency_type;
            balance = bank.balance;
        }
        else
        {
            return false;
        }

        scope = $"{requestData.Endpoint}:{NormalizeUserKey(UserId)}:{saveId}:{currencyType}";
        return true;
    }

    private void NormalizeLedgerRequestForBackend(RequestData requestData)
    {
        if (requestData == null || requestData.Endpoint != "transactions" || string.IsNullOrEmpty(requestData.JsonData))
            return;

        TransactionData transaction = JsonUtility.FromJson<TransactionData>(requestData.JsonData);
        if (transaction == null)
            return;

        bool changed = false;
        if (transaction.type == LegacyPropertyTelemetryName)
        {
            transaction.type = TransactionTypes.Pickup.ToString();
            changed = true;
        }
        if (transaction.entity == LegacyPropertyTelemetryName)
        {
            transaction.entity = TransactionEntity.Other.ToString();
            changed = true;
        }

        if (changed)
        {
            requestData.JsonData = JsonUtility.ToJson(transaction);
            TraceWalletTelemetry($"ApiManager normalized property ledger payload for backend json={requestData.JsonData}");
        }
    }

    private static bool NormalizeLegacyActionRequestForBackend(RequestData requestData)
    {
        if (requestData == null || requestData.Endpoint != "actions" || string.IsNullOrEmpty(requestData.JsonData))
            return false;

        ActionData action = JsonUtility.FromJson<ActionData>(requestData.JsonData);
        if (action == null || action.type != LegacyTrickChestActionType)
            return false;

        string oldAction = action.action;
        action.type = Types.Chest.ToString();
        action.action = Actions.Open.ToString();
        requestData.JsonData = JsonUtility.ToJson(action);

        Debug.LogWarning($"Migrated persisted unsupported action telemetry '{LegacyTrickChestActionType}/{oldAction}' to '{action.type}/{action.action}' for save '{action.save_id}'.");
        return true;
    }

    private int MigrateLoadedRequestsForBackend()
    {
        int changed = 0;
        for (int i = 0; i < _queue.Count; i++)
        {
            if (NormalizeLegacyActionRequestForBackend(_queue[i]))
                changed++;
            NormalizeLedgerRequestForBackend(_queue[i]);
        }
        return changed;
    }

    private void PersistQueueChange(RequestData requestData)
    {
        if (IsLedgerEndpoint(requestData.Endpoint))
            PersistQueue();
        else
            MarkQueueDirty();
    } 

    private static bool IsLedgerEndpoint(string endpoint)
    {
        return endpoint == "transactions" || endpoint == "banks";
    }
    
    // --- QUEUE HANDLING

    private void StartPumpIfNeeded() 
    { 
        if (_pumpRunning) return; 
        _pumpRunning = true; 
        StartCoroutine(QueuePumpCoroutine(_queueGeneration)); 
    } 
 
    private IEnumerator QueuePumpCoroutine(int generation) 
    { 
        while (true)
        {
            if (generation != _queueGeneration)
                yield break;
            if (_queue.Count == 0) break; 

            RequestData head = _queue[0]; 

            RequestAttemptResult attemptResult = RequestAttemptResult.Retryable(0L, null, "Request did not complete."); 
            bool completed = false;
            yield return SendOnceWithOptionalRefresh(head, r => { attemptResult = r; completed = true; }); 
            if (generation != _queueGeneration)
                yield break;

            if (attemptResult.Outcome == RequestAttemptOutcome.AuthenticationBlocked)
            {
                PersistQueue();
                _pumpRunning = false;
                yield break;
            }

            if (attemptResult.Outcome == RequestAttemptOutcome.Delivered) 
            { 
                if (IsLedgerEndpoint(head.Endpoint))
                    TraceWalletTelemetry($"ApiManager delivered ledger endpoint={head.Endpoint} pendingBeforeRemove={_queue.Count} json={head.JsonData}");
                _queue.RemoveAt(0); 
                PersistQueue(); 
                _currentBackoff = initialBackoffSeconds; 
                head.Callback?.Invoke(attemptResult.ResponseBody); 
                continue; 
            } 

            if (attemptResult.Outcome == RequestAttemptOutcome.PermanentFailure && treatClientErrorAsDelivered) 
            {
                _queue.RemoveAt(0); 
                PersistQueue();
                _currentBackoff = initialBackoffSeconds;
                continue; 
            }

            if (!completed || attemptResult.ResponseCode != 0)
                head.RetryCount++;
            bool reachedRetryLimit = head.RetryCount >= GetMaxRetryAttemptsPerItem();
            if (attemptResult.Outcome == RequestAttemptOutcome.PermanentFailure || reachedRetryLimit)
            {
                string deadLetterReason = attemptResult.Outcome == RequestAttemptOutcome.PermanentFailure
                    ? "permanent-http-failure"
                    : "retry-limit-exhausted";
                DeadLetterHeadRequest(head, attemptResult, deadLetterReason);
                _queue.RemoveAt(0);
                PersistQueue();
                _currentBackoff = initialBackoffSeconds;
                continue;
            }

            // Retryable failures stay at the head to preserve request order. The per-item limit prevents
            // a poison request from blocking telemetry/sync indefinitely; a request sent without getting any
            // response (offline) is not counted against it, so it waits for the connection instead.
            PersistQueue();
            Debug.LogWarning($"API telemetry request will retry endpoint={head.Endpoint} method={head.Method} " +
                $"attempt={head.RetryCount}/{GetMaxRetryAttemptsPerItem()} responseCode={attemptResult.ResponseCode} " +
                $"error={TruncateDiagnosticText(attemptResult.Error)}");
            
            // jittered backoff
            float jitter = ((float)_rng.NextDouble() * 0.2f) + 0.9f; // 0.9x..1.1x 
            _currentBackoff = Mathf.Min(maxBackoffSeconds, _currentBackoff * 2f) * jitter; 
 
            yield return new WaitForSecondsRealtime(_currentBackoff); 
        } 
 
        _pumpRunning = false; 
    }

    private string GetActiveQueuePrefsKey()
    {
        if (string.IsNullOrEmpty(_queuePrefsKey))
            _queuePrefsKey = GetCurrentQueuePrefsKey();
        return _queuePrefsKey;
    }

    private static string GetCurrentQueuePrefsKey()
    {
        string userEmail = PlayerPrefs.GetString("UserEmail", string.Empty);
        return RequestQueueKey + "_" + NormalizeUserKey(userEmail);
    }

    private static string NormalizeUserKey(string userEmail)
    {
        if (string.IsNullOrWhiteSpace(userEmail))
            return UnknownUserQueueKey;

        return userEmail.Trim()
            .ToLowerInvariant()
            .Replace("@", "_at_")
            .Replace(".", "_dot_");
    }

    private static void DeleteLegacyGlobalQueue()
    {
        if (PlayerPrefs.HasKey(RequestQueueKey))
        {
            PlayerPrefs.DeleteKey(RequestQueueKey);
            PlayerPrefs.Save();
            Debug.LogWarning("Deleted legacy global API telemetry queue to prevent cross-user replay.");
        }
    }
    
    // --- FLUSH & WAIT
    
    private IEnumerator DrainQueueCoroutine(float timeoutSeconds, Action<bool> onDone) 
    { 
        PersistQueue(); 
 
        // Ensure a pump is running 
        StartPumpIfNeeded(); 
 
        float deadline = Time.realtimeSinceStartup + timeoutSeconds; 
 
        while (_queue.Count > 0 && Time.realtimeSinceStartup < deadline) 
        { 
            // Let the pump work 
            yield return null; 
        } 
 
        PersistQueue(); 
 
        onDone?.Invoke(_queue.Count == 0); 
    } 
    
    
    // --- SENDING & REQUEST FORMAT
    
    private IEnumerator SendOnceWithOptionalRefresh(RequestData req, Action<RequestAttemptResult> onDone) 
    {
        NormalizeLegacyActionRequestForBackend(req);
        NormalizeLedgerRequestForBackend(req);
        UnityWebRequest wr = BuildUnityWebRequest(req); 
        yield return wr.SendWebRequest(); 
 
        bool success = wr.responseCode >= 200 && wr.responseCode <= 299; 
        bool isClientError = wr.responseCode >= 400 && wr.responseCode <= 499; 
        bool isAuthError = wr.responseCode == 401 || wr.responseCode == 403; 
        bool isNetworkOrServerError =
            wr.result == UnityWebRequest.Result.ConnectionError ||
            wr.result == UnityWebRequest.Result.DataProcessingError ||
            (wr.result == UnityWebRequest.Result.ProtocolError && wr.responseCode >= 500);
 
        if (success) 
        {
            TraceRequestAttempt(req, wr, "delivered");
            onDone?.Invoke(RequestAttemptResult.Delivered(wr.responseCode, wr.downloadHandler.text));
            yield break;
        }

        // Token refresh path.
        // Important: we refresh only when the server explicitly tells us our Bearer is invalid.
        if (isAuthError && maxRefreshAttemptsPerItem > 0)
        {
            TraceRequestAttempt(req, wr, "auth-failed-refreshing");
            bool refreshed = false;
            yield return RefreshTokenCoroutine(
                onSuccess: () => refreshed = true,
                onFailure: () => refreshed = false
            );

            if (refreshed)
            {
                // Build a new request (fresh headers with updated bearer token)
                UnityWebRequest wr2 = BuildUnityWebRequest(req);
                yield return wr2.SendWebRequest();

                bool success2 = wr2.responseCode >= 200 && wr2.responseCode <= 299;
                bool isClientError2 = wr2.responseCode >= 400 && wr2.responseCode <= 499;
                if (success2)
                {
                    TraceRequestAttempt(req, wr2, "delivered-after-refresh");
                    onDone?.Invoke(RequestAttemptResult.Delivered(wr2.responseCode, wr2.downloadHandler.text));
                }
                else if (wr2.responseCode == 401 || wr2.responseCode == 403)
                {
                    TraceRequestAttempt(req, wr2, "auth-failed-after-refresh");
                    NotifySessionExpired();
                    onDone?.Invoke(RequestAttemptResult.AuthenticationBlocked(wr2.responseCode, GetResponseBody(wr2), wr2.error));
                }
                else if (isClientError2 && !IsRetryableResponseCode(wr2.responseCode))
                {
                    TraceRequestAttempt(req, wr2, "client-error-after-refresh");
                    onDone?.Invoke(RequestAttemptResult.Permanent(wr2.responseCode, GetResponseBody(wr2), wr2.error));
                }
                else
                {
                    TraceRequestAttempt(req, wr2, "retryable-error-after-refresh");
                    onDone?.Invoke(RequestAttemptResult.Retryable(wr2.responseCode, GetResponseBody(wr2), wr2.error));
                }
            }
            else
            {
                TraceWalletTelemetry($"ApiManager refresh failed endpoint={req.Endpoint} method={req.Method}");
                onDone?.Invoke(RequestAttemptResult.AuthenticationBlocked(
                    wr.responseCode, GetResponseBody(wr), "Token refresh failed."));
            }

            yield break;
        }

        if (isClientError && !IsRetryableResponseCode(wr.responseCode))
        {
            TraceRequestAttempt(req, wr, "client-error");
            onDone?.Invoke(RequestAttemptResult.Permanent(
                wr.responseCode, GetResponseBody(wr), wr.error));
            yield break;
        }
        
        if (isNetworkOrServerError)
        {
            TraceRequestAttempt(req, wr, "retryable-network-or-server-error");
            onDone?.Invoke(RequestAttemptResult.Retryable(
                wr.responseCode, GetResponseBody(wr), wr.error));
            yield break;
        }

        TraceRequestAttempt(req, wr, "retryable-other-error");
        onDone?.Invoke(RequestAttemptResult.Retryable(
            wr.responseCode, GetResponseBody(wr), wr.error));
    }

    private static void TraceRequestAttempt(RequestData req, UnityWebRequest wr, string status)
    {
        if (!WalletTelemetryTraceEnabled || req == null)
            return;

        string response = wr.downloadHandler != null ? wr.downloadHandler.text : string.Empty;
        TraceWalletTelemetry(
            $"ApiManager send attempt status={status} endpoint={req.Endpoint} method={req.Method} " +
            $"responseCode={wr.responseCode} result={wr.result} error={wr.error} response={response} json={req.JsonData}");
    }

    private static bool IsRetryableResponseCode(long responseCode)
    {
        return responseCode == 0 ||
               responseCode == 408 ||
               responseCode == 425 ||
               responseCode == 429 ||
               responseCode >= 500;
    }

    private int GetMaxRetryAttemptsPerItem()
    {
        return maxRetryAttemptsPerItem > 0 ? maxRetryAttemptsPerItem : DefaultMaxRetryAttemptsPerItem;
    }

    private static string GetResponseBody(UnityWebRequest request)
    {
        return request != null && request.downloadHandler != null ? request.downloadHandler.text : string.Empty;
    }

    private void DeadLetterHeadRequest(
        RequestData request,
        RequestAttemptResult attemptResult,
        string reason)
    {
        string key = GetCurrentDeadLetterPrefsKey();
        DeadLetterQueueWrapper wrapper = null;
        if (PlayerPrefs.HasKey(key))
            wrapper = JsonUtility.FromJson<DeadLetterQueueWrapper>(PlayerPrefs.GetString(key));
        if (wrapper == null)
            wrapper = new DeadLetterQueueWrapper();
        if (wrapper.Requests == null)
            wrapper.Requests = new List<DeadLetterRequestData>();

        wrapper.Requests.Add(new DeadLetterRequestData
        {
            Request = request,
            Reason = reason,
            ResponseCode = attemptResult.ResponseCode,
            ResponseBody = TruncateDiagnosticText(attemptResult.ResponseBody),
            Error = TruncateDiagnosticText(attemptResult.Error),
            FailedAtUtc = DateTime.UtcNow.ToString("O")
        });

        while (wrapper.Requests.Count > MaxDeadLetterEntries)
            wrapper.Requests.RemoveAt(0);

        PlayerPrefs.SetString(key, JsonUtility.ToJson(wrapper));
        PlayerPrefs.Save();

        Debug.LogError($"API telemetry request moved to dead letter endpoint={request.Endpoint} method={request.Method} " +
            $"reason={reason} attempts={request.RetryCount} responseCode={attemptResult.ResponseCode} " +
            $"error={TruncateDiagnosticText(attemptResult.Error)} response={TruncateDiagnosticText(attemptResult.ResponseBody)}");
    }

    private static string GetCurrentDeadLetterPrefsKey()
    {
        string userEmail = PlayerPrefs.GetString("UserEmail", string.Empty);
        return DeadLetterQueueKey + "_" + NormalizeUserKey(userEmail);
    }

    private static string TruncateDiagnosticText(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= MaxDiagnosticTextLength)
            return value ?? string.Empty;
        return value.Substring(0, MaxDiagnosticTextLength);
    }
 
    private UnityWebRequest BuildUnityWebRequest(RequestData requestData) 
    { 
        string url = enviroment.CurrentServerUrl + "/" + requestData.Endpoint; 
 
        if (requestData.Method == "POST") 
        { 
            UnityWebRequest request = new UnityWebRequest(url, "POST"); 
            byte[] bodyRaw = new System.Text.UTF8Encoding().GetBytes(requestData.JsonData ?? ""); 
            request.uploadHandler = new UploadHandlerRaw(bodyRaw); 
            request.downloadHandler = new DownloadHandlerBuffer(); 
            request.SetRequestHeader("Content-Type", "application/json"); 
            request.SetRequestHeader("Authorization", "Bearer " + bearerToken); 
            return request; 
        } 
 
        if (requestData.Method == "DELETE") 
        { 
            UnityWebRequest request = UnityWebRequest.Delete(url); 
            request.downloadHandler = new DownloadHandlerBuffer(); 
            request.SetRequestHeader("Authorization", "Bearer " + bearerToken); 
            return request; 
        } 

        throw new NotSupportedException("HTTP method not supported: " + requestData.Method); 
    } 
 
    
    // --- TOKEN ---
    
    private IEnumerator RefreshTokenCoroutine(Action onSuccess, Action onFailure) 
    { 
        if (string.IsNullOrEmpty(refreshToken)) 
        { 
            NotifySessionExpired();
            onFailure?.Invoke(); 
            yield break; 
        } 
 
        string url = enviroment.CurrentSecureTokenUrl + "/v1/token?key=" + enviroment.CurrentFirebaseApiKey; 
        WWWForm form = new WWWForm(); 
        form.AddField("grant_type", "refresh_token"); 
        form.AddField("refresh_token", refreshToken); 
        UnityWebRequest www = UnityWebRequest.Post(url, form); 
        www.downloadHandler = new DownloadHandlerBuffer(); 
        www.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded"); 
        yield return www.SendWebRequest(); 
 
        if (www.result != UnityWebRequest.Result.Success) 
        { 
            Debug.Log("Error refreshing token: " + www.error); 
            if (www.result == UnityWebRequest.Result.ProtocolError &&
                www.responseCode >= 400 && www.responseCode <= 499)
            {
                NotifySessionExpired();
            }
            onFailure?.Invoke(); 
        } 
        else 
        { 
            RefreshTokenResponse response = JsonUtility.FromJson<RefreshTokenResponse>(www.downloadHandler.text); 

            if (!string.IsNullOrEmpty(response.id_token))
            {
                bearerToken = response.id_token;
                refreshToken = response.refresh_token;

                PlayerPrefs.SetString(TokenKey, bearerToken);
#if !UNITY_IOS
                PlayerPrefs.SetString(RefreshTokenKey, refreshToken);
#endif

                PlayerPrefs.Save();
                onSuccess?.Invoke();
            }
            else
            {
                NotifySessionExpired();
                onFailure?.Invoke();
            }
        }
    }

    private void NotifySessionExpired()
    {
        if (_sessionExpiredNotified)
            return;
        _sessionExpiredNotified = true;
        SessionExpired?.Invoke();
    }
    
    [System.Serializable]
    private class RequestQueueWrapper
    {
        public List<RequestData> Requests;
    }

    [Serializable]
    private class DeadLetterQueueWrapper
    {
        public List<DeadLetterRequestData> Requests;
    }

    [Serializable]
    private class DeadLetterRequestData
    {
        public RequestData Request;
        public string Reason;
        public long ResponseCode;
        public string ResponseBody;
        public string Error;
        public string FailedAtUtc;
    }
    
    [Serializable]
    private class RefreshTokenResponse
    {
        public string access_token;
        public string expires_in;
        public string token_type;
        public string refresh_token;
        public string id_token;
        public string user_id;
        public string project_id;
    }

    private enum RequestAttemptOutcome
    {
        Delivered,
        PermanentFailure,
        RetryableFailure,
        AuthenticationBlocked
    }

    private readonly struct RequestAttemptResult
    {
        public RequestAttemptOutcome Outcome { get; }
        public long ResponseCode { get; }
        public string ResponseBody { get; }
        public string Error { get; }

        private RequestAttemptResult(
            RequestAttemptOutcome outcome,
            long responseCode,
            string responseBody,
            string error)
        {
            Outcome = outcome;
            ResponseCode = responseCode;
            ResponseBody = responseBody;
            Error = error;
        }

        public static RequestAttemptResult Delivered(long responseCode, string responseBody)
        {
            return new RequestAttemptResult(RequestAttemptOutcome.Delivered, responseCode, responseBody, string.Empty);
        }

        public static RequestAttemptResult Permanent(long responseCode, string responseBody, string error)
        {
            return new RequestAttemptResult(RequestAttemptOutcome.PermanentFailure, responseCode, responseBody, error);
        }

        public static RequestAttemptResult Retryable(long responseCode, string responseBody, string error)
        {
            return new RequestAttemptResult(RequestAttemptOutcome.RetryableFailure, responseCode, responseBody, error);
        }

        public static RequestAttemptResult AuthenticationBlocked(long responseCode, string responseBody, string error)
        {
            return new RequestAttemptResult(RequestAttemptOutcome.AuthenticationBlocked, responseCode, responseBody, error);
        }
    }
    
}
