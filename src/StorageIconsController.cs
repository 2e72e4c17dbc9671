using System;
using UnityEngine;

/// <summary>
/// Shows which storage a save just reached: savers raise SetStorageIcons, and the enabled
/// controller shows the matching HUD icon for a few seconds.
/// </summary>
public class StorageIconsController : MonoBehaviour
{
    public static Action<StorageIcons> SetStorageIcons;

    [SerializeField] private GameObject cloudIcon;
    [SerializeField] private GameObject localIcon;
    [SerializeField] private float visibleSeconds = 2f;

    private float _hideAt;

    public StorageIcons CurrentIcon { get; private set; }

    private void OnEnable()
    {
        SetStorageIcons += ShowIcon;
        ShowIcon(StorageIcons.None);
    }

    private void OnDisable()
    {
        SetStorageIcons -= ShowIcon;
    }

    private void Update()
    {
        // Unscaled time, so the icon still hides while the game is paused or frozen for a save.
        if (CurrentIcon != StorageIcons.None && Time.unscaledTime >= _hideAt)
        {
            ShowIcon(StorageIcons.None);
        }
    }

    private void ShowIcon(StorageIcons icon)
    {
        CurrentIcon = icon;
        _hideAt = Time.unscaledTime + visibleSeconds;
        if (cloudIcon != null) cloudIcon.SetActive(icon == StorageIcons.CloudIcon);
        if (localIcon != null) localIcon.SetActive(icon == StorageIcons.LocalIcon);
    }
}
