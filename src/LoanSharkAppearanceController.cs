/*
 * Shows the loan shark only after the player owns a property that is not owned by default or holds
 * an investment that is not ignored. Both stores are polled on a timer. Awake chooses how to hide:
 * a separate root object is switched with SetActive, while a root that is this object keeps the
 * object active and toggles its cached renderers, 2D colliders and URP 2D lights, because
 * deactivating its own object would stop Update and the polling with it. The shark starts hidden
 * in Awake, Start forces a first check, and Update rechecks every refreshInterval seconds, with a
 * floor of 0.1.
 */
using UnityEngine;

public class LoanSharkAppearanceController : MonoBehaviour
{
    [SerializeField] private GameObject loanSharkRoot;
    [SerializeField] private InvestmentsStorage investmentsStorage;
    [SerializeField] private PropertiesStorage propertiesStorage;
    [SerializeField] private float refreshInterval = 1f;
    [SerializeField] private bool ignoreDefaultOwnedProperties = true;
    [SerializeField] private string[] ignoredPropertyIds = { "granja_solaria", "Granja Solaria" };
    [SerializeField] private bool ignoreStarterInvestments;
    [SerializeField] private string[] ignoredInvestmentNpcNames = { "Farm" };
    [SerializeField] private bool logDebugState;

    /// <summary>
    /// Starts at 0, so the first Update always polls.
    /// </summary>
    private float _nextRefreshTime;
    private bool _lastVisible;
    /// <summary>
    /// When true, visibility is set on the cached components and not on the object's active flag.
    /// </summary>
    private bool _usesSelfAsRoot;
    private Renderer[] _selfRenderers;
    private Collider2D[] _selfColliders;
    private UnityEngine.Rendering.Universal.Light2D[] _selfLights;

    private void Awake()
    {
        if (loanSharkRoot == null)
        {
            loanSharkRoot = gameObject;
        }

        _usesSelfAsRoot = loanSharkRoot == gameObject;
        if (_usesSelfAsRoot)
        {
            // Passing true also collects components on children that are inactive at Awake. The
            // arrays are taken once, so components added later are never toggled.
            _selfRenderers = GetComponentsInChildren<Renderer>(true);
            _selfColliders = GetComponentsInChildren<Collider2D>(true);
            _selfLights = GetComponentsInChildren<UnityEngine.Rendering.Universal.Light2D>(true);
        }

        ResolveDependencies();
        // The shark is hidden before Start so that no frame shows it before ownership has been
        // checked.
        SetVisible(false);
        _lastVisible = false;
    }

    private void Start()
    {
        RefreshVisibility(force: true);
    }

    private void Update()
    {
        if (Time.time < _nextRefreshTime)
        {
            return;
        }

        // For example, a refreshInterval of 0 polls every 0.1 seconds, and a refreshInterval of 2
        // polls every 2 seconds.
        _nextRefreshTime = Time.time + Mathf.Max(0.1f, refreshInterval);
        RefreshVisibility(force: false);
    }

    private void ResolveDependencies()
    {
        if (propertiesStorage == null)
        {
            propertiesStorage = PropertiesStorage.GetOrCreate();
        }

        if (investmentsStorage == null)
        {
            investmentsStorage = FindObjectOfType<InvestmentsStorage>();
        }
    }

    private void RefreshVisibility(bool force)
    {
        // Dependencies are resolved again on every poll, so a storage that appears later is picked
        // up. The lookups run only while a field is still null.
        ResolveDependencies();

        bool visible = HasOwnedProperty() || HasOwnedInvestment();
        // The sync check catches changes made elsewhere. If the decision is unchanged but another
        // script has re-enabled a renderer, the check fails and SetVisible applies the state
        // again.
        if (!force && visible == _lastVisible && IsRootVisibilitySynced(visible))
        {
            return;
        }

        _lastVisible = visible;
        SetVisible(visible);
    }

    private bool IsRootVisibilitySynced(bool visible)
    {
        if (loanSharkRoot == null)
        {
            // With no root there is nothing to compare, so the state counts as synced and no write
            // follows.
            return true;
        }

        if (!_usesSelfAsRoot)
        {
            return loanSharkRoot.activeSelf == visible;
        }

        return AreSelfVisibilityComponentsSynced(visible);
    }

    private bool AreSelfVisibilityComponentsSynced(bool visible)
    {
        if (_selfRenderers != null)
        {
            for (int i = 0; i < _selfRenderers.Length; i++)
            {
                // Destroyed or null entries are skipped here and in SetVisible alike.
                if (_selfRenderers[i] != null && _selfRenderers[i].enabled != visible)
                {
                    return false;
                }
            }
        }

        if (_selfColliders != null)
        {
            for (int i = 0; i < _selfColliders.Length; i++)
            {
                if (_selfColliders[i] != null && _selfColliders[i].enabled != visible)
                {
                    return false;
                }
            }
        }

        if (_selfLights != null)
        {
            for (int i = 0; i < _selfLights.Length; i++)
            {
                if (_selfLights[i] != null && _selfLights[i].enabled != visible)
                {
                    return false;
                }
            }
        }

        return true;
    }

    private void SetVisible(bool visible)
    {
        if (loanSharkRoot == null)
        {
            return;
        }

        if (!_usesSelfAsRoot)
        {
            loanSharkRoot.SetActive(visible);
            return;
        }

        if (_selfRenderers != null)
        {
            for (int i = 0; i < _selfRenderers.Length; i++)
            {
                if (_selfRenderers[i] != null)
                {
                    _selfRenderers[i].enabled = visible;
                }
            }
        }

        if (_selfColliders != null)
        {
            for (int i = 0; i < _selfColliders.Length; i++)
            {
                if (_selfColliders[i] != null)
                {
                    _selfColliders[i].enabled = visible;
                }
            }
        }

        if (_selfLights != null)
        {
            for (int i = 0; i < _selfLights.Length; i++)
            {
                if (_selfLights[i] != null)
                {
                    _selfLights[i].enabled = visible;
                }
            }
        }
    }

    private bool HasOwnedProperty()
    {
        if (propertiesStorage == null)
        {
            return false;
        }

        if (!ignoreDefaultOwnedProperties)
        {
            // Without the filter, the storage's own ownership check decides.
            return propertiesStorage.HasOwnedProperty();
        }

        // An entry counts only when it is marked owned, is not ignored, and has settings that are
        // not owned by default.
        var owned = propertiesStorage.GetOwnedProperties();
        for (int i = 0; i < owned.Count; i++)
        {
            var save = owned[i];
            if (save == null || save.state == null || !save.state.isOwned)
            {
                continue;
            }

            FarmSettingsSO settings = propertiesStorage.GetSettings(save.propertyId);
            // IsIgnoredProperty also returns true for default-owned settings and for a missing
            // settings asset, so such properties never reveal the shark.
            if (IsIgnoredProperty(save.propertyId, settings))
            {
                continue;
            }

            if (settings != null && !settings.ownedByDefault)
            {
                return true;
            }
        }

        return false;
    }

    private bool HasOwnedInvestment()
    {
        if (HasOwnedInvestment(investmentsStorage))
        {
            return true;
        }

        // When the known storage has nothing that qualifies, every InvestmentsStorage in the scene
        // is scanned. The first one with a qualifying investment replaces the field, so the next
        // poll checks it first.
        InvestmentsStorage[] storages = FindObjectsOfType<InvestmentsStorage>();
        for (int i = 0; i < storages.Length; i++)
        {
            InvestmentsStorage candidate = storages[i];
            if (candidate == null || candidate == investmentsStorage || !HasOwnedInvestment(candidate))
            {
                continue;
            }

            investmentsStorage = candidate;
            return true;
        }

        return false;
    }

    private bool HasOwnedInvestment(InvestmentsStorage storage)
    {
        if (storage == null)
        {
            return false;
        }

        // The first investment that is not ignored ends the scan with true.
        var investments = storage.DisplayCurrentInvestments();
        for (int i = 0; i < investments.Count; i++)
        {
            InvestData investment = investments[i];
            if (investment != null && !IsIgnoredInvestment(investment))
            {
                if (logDebugState)
                {
                    string npcName = investment.npc != null ? investment.npc.npcName : "null";
                    Debug.Log("[LoanSharkAppearanceController] Unlocking from investment npc=" + npcName + " storage=" + storage.name + " root=" + (loanSharkRoot != null ? loanSharkRoot.name : "null") + ".", this);
                }

                return true;
            }
        }

        if (logDebugState)
        {
            Debug.Log($"[{nameof(LoanSharkAppearanceController)}] No qualifying investments in storage={storage.name} count={investments.Count}.", this);
        }

        return false;
    }

    private bool IsIgnoredProperty(string propertyId, FarmSettingsSO settings)
    {
        if (MatchesAny(propertyId, ignoredPropertyIds))
        {
            return true;
        }

        if (settings != null)
        {
            if (settings.ownedByDefault)
            {
                return true;
            }

            if (MatchesAny(settings.farmName, ignoredPropertyIds))
            {
                return true;
            }
        }

        // A property with no settings counts as ignored. For example, an id that matches no entry
        // and has null settings returns true here.
        return settings == null;
    }

    private bool IsIgnoredInvestment(InvestData investment)
    {
        if (investment == null)
        {
            return true;
        }

        // ignoreStarterInvestments defaults to false, so starter investments count unless the flag
        // is set.
        if (ignoreStarterInvestments && investment.IsStarterInvestment)
        {
            return true;
        }

        string npcName = investment.npc != null ? investment.npc.npcName : null;
        // An investment with no npc passes a null name, which MatchesAny never matches, so such an
        // investment always qualifies.
        return MatchesAny(npcName, ignoredInvestmentNpcNames);
    }

    private bool MatchesAny(string value, string[] ignoredValues)
    {
        // Blank values never match. The comparison is ordinal and ignores case, so "farm" matches
        // "Farm".
        if (string.IsNullOrWhiteSpace(value) || ignoredValues == null)
        {
            return false;
        }

        for (int i = 0; i < ignoredValues.Length; i++)
        {
            if (string.Equals(value, ignoredValues[i], System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
