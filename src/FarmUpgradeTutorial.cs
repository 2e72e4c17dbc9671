/*
 * Shows a five-page text tutorial about property upgrades once, when the player can first use
 * them. Update runs every frame, but it re-checks the show conditions only every half second of
 * unscaled time. It shows the tutorial only when the panel is idle, the tutorial is unseen, no
 * other modal, upgrade canvas, dialogue or pause is active, the first player is in Normal
 * condition and some upgradeable property is owned. After a successful show it marks the tutorial
 * seen and takes the modal gameplay lock. It keeps that lock alive each frame while the panel
 * still displays this tutorial id, and releases it when the panel moves on or the component is
 * disabled.
 */
using GallaTix.GarsaTo.Gameplay;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class FarmUpgradeTutorial : MonoBehaviour
{
    /// <summary>
    /// This id is used both as the seen-flag key and to match panel.CurrentTutorialId, which tells
    /// Update whether this tutorial is still on screen.
    /// </summary>
    public const string TutorialId = "COMMON_FarmUpgrades";
    private static readonly string[] Pages =
    {
        "<b>Abre las mejoras</b>\n\nAcércate al punto de mejoras de tu propiedad. Cuando aparezca el aviso, usa el botón de interacción para abrir el menú.",
        "<b>Conoce tu propiedad</b>\n\nEl resumen muestra su nivel, valor y rendimiento. Selecciona una mejora de la lista para consultar qué aporta a la propiedad.",
        "<b>Revisa antes de gastar</b>\n\nComprueba el costo, los materiales y los requisitos. Algunas mejoras necesitan otras tareas completadas antes de estar disponibles.",
        "<b>Pon la mejora en marcha</b>\n\nElige <b>Activar</b> y confirma el gasto. Algunas tareas son inmediatas; otras avanzan al pasar las noches. Vuelve al menú para revisar su estado.",
        "<b>Mejora a tu ritmo</b>\n\nSi aparece <b>Financiar</b>, revisa los intereses y las cuotas antes de aceptar. Cierra el menú para volver a explorar; podrás abrirlo de nuevo en el mismo punto."
    };
    private TutorialPanelController panel;
    /// <summary>
    /// Unscaled time before which show conditions are not evaluated again; it starts at 0, so the
    /// first Update checks right away.
    /// </summary>
    private float nextCheck;
    /// <summary>
    /// Set only after a successful show; while it is true, Update just maintains or releases the
    /// lock and does no new show checks.
    /// </summary>
    private bool ownsModal;

    private void Awake()
    {
        panel = GetComponent<TutorialPanelController>();
    }

    private void Update()
    {
        // This runs every frame, before the throttle, so the player lock is refreshed continuously
        // and is released on the first frame the panel hides or shows another tutorial.
        if (ownsModal)
        {
            if (panel != null && panel.isActiveAndEnabled && panel.CurrentTutorialId == TutorialId)
            {
                ModalGameplayUI.MaintainPlayerLock();
                return;
            }
            ReleaseModal();
        }

        // Unscaled time keeps the throttle working while timeScale is 0; for example, a check at
        // 10.0 s schedules the next one for 10.5 s.
        if (Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 0.5f;

        if (panel == null || !panel.isActiveAndEnabled || panel.IsShowing ||
            TutorialPanelSeenState.HasSeen(TutorialId) || ModalGameplayUI.IsActive ||
            FarmInvestCanvasController.IsAnyCanvasOpen || Time.timeScale <= 0f ||
            PixelCrushers.DialogueSystem.DialogueManager.isConversationActive ||
            !MMSingleton<LevelManager>.HasInstance ||
            LevelManager.Instance.Players == null || LevelManager.Instance.Players.Count == 0)
            return;

        Character player = LevelManager.Instance.Players[0];
        // HasUnlockedUpgrades runs last because it searches the scene for every interaction point.
        if (player == null || player.ConditionState.CurrentState != CharacterStates.CharacterConditions.Normal || !HasUnlockedUpgrades())
            return;

        // The tutorial is marked seen only when the panel accepts the show, so a refused attempt
        // is retried on the next half-second check.
        if (panel.ShowTextTutorial(TutorialId, "Mejoras de propiedades", Pages))
        {
            TutorialPanelSeenState.MarkSeen(TutorialId);
            ownsModal = true;
            ModalGameplayUI.Acquire(this);
        }
    }

    /// <summary>
    /// Returns true when the player owns a property that counts. It first checks active upgrade
    /// points in the scene whose manager is owned, has settings, and either matches the named
    /// property id (case-insensitive) or is not owned by default. It then checks stored owned
    /// properties whose settings are not owned by default. The named id exception applies only in
    /// the scene pass.
    /// </summary>
    private static bool HasUnlockedUpgrades()
    {
        FarmInvestInteractable[] points = Object.FindObjectsByType<FarmInvestInteractable>(FindObjectsSortMode.None);
        for (int index = 0; index < points.Length; index++)
        {
            FarmInvestInteractable point = points[index];
            FarmUpgradeManager manager = point.FarmManager;
            if (point.isActiveAndEnabled && manager != null && manager.IsOwned && manager.Settings != null &&
                (string.Equals(manager.PropertyId, "granja_solaria", System.StringComparison.OrdinalIgnoreCase) || !manager.Settings.ownedByDefault))
                return true;
        }

        // This fallback covers owned properties that have no active interaction point in the
        // current scene.
        PropertiesStorage propertiesStorage = PropertiesStorage.Instance;
        if (propertiesStorage == null) return false;

        var owned = propertiesStorage.GetOwnedProperties();
        for (int index = 0; index < owned.Count; index++)
        {
            FarmSettingsSO settings = propertiesStorage.GetSettings(owned[index].propertyId);
            if (settings != null && !settings.ownedByDefault)
                return true;
        }

        return false;
    }

    private void OnDisable()
    {
        // Releasing here keeps the player lock from outliving this component.
        ReleaseModal();
    }

    private void ReleaseModal()
    {
        ModalGameplayUI.Release(this);
        ownsModal = false;
    }
}
