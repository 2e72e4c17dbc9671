/*
 * Drives the exit dialog's text and buttons and reports presses through three delegates. The save
 * button shows the saving message and hides the buttons before raising OnExit. Cancel raises
 * OnCancel until TryAgain switches the dialog to its retry state, after which the same button
 * raises OnExitWithoutCloudSave.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ExitView : MonoBehaviour
{
    public Action OnExit;
    public Action OnCancel;
    public Action OnExitWithoutCloudSave;

    [SerializeField] private Text titleText;
    [SerializeField] private Transform buttons;

    private Text[] textButtons;


    private bool inTryAgain;
    private const string savingText = "Guardando... no cierres el juego.";
    private const string closeWebGlText =
        "El guardado ha terminado. Puedes cerrar la pestaña";

    private const string tryTitleText =
        "No se pudo completar el guardado en la nube. " +
        "Tu progreso sí se guardó localmente. " +
        "¿Deseas reintentar?";

    private const string tryButtonSave = "Reintentar y salir";
    private const string tryButtonExitWithNoSaving = "Salir sin guardar en nube";

    private void Awake()
    {
        // Includes inactive children; TryAgain relabels the first two texts found, so the buttons
        // object needs at least two.
        textButtons = buttons.GetComponentsInChildren<Text>(true);
    }

    public void EditorExitAndSaveButtonPressed()
    {
        // The view switches to the saving message and hides the buttons before notifying
        // listeners, so a save that fails at once can still show the retry buttons.
        titleText.text = savingText;
        buttons.gameObject.SetActive(false);

        OnExit?.Invoke();
    }

    public void EditorCancelButtonPressed()
    {
        // inTryAgain is never cleared, so once a retry has been offered, Cancel always means
        // leaving without a cloud save.
        if (!inTryAgain)
        {
            SetEnable(false);
            OnCancel?.Invoke();
        }
        else
        {
            OnExitWithoutCloudSave?.Invoke();
        }
    }

    public void SetWebGlCloseMode()
    {
        titleText.text = closeWebGlText;
    }

    public void SetEnable(bool enable)
    {
        gameObject.SetActive(enable);
    }

    public void TryAgain()
    {
        inTryAgain = true;
        buttons.gameObject.SetActive(true);
        titleText.text = tryTitleText;
        textButtons[0].text = tryButtonSave;
        textButtons[1].text = tryButtonExitWithNoSaving;
    }
}
