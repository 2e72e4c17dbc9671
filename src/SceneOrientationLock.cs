using System.Collections;
using UnityEngine;

public class SceneOrientationLock : MonoBehaviour
{
    [SerializeField] private ScreenOrientation targetOrientation = ScreenOrientation.LandscapeLeft;
    [SerializeField] private bool applyOnEnable = true;
    [SerializeField] private bool reapplyAfterFirstFrame = true;

    [Header("Editor Testing")]
    [SerializeField] private bool applyInEditor;

    void Awake()
    {
        ApplyOrientation();
    }

    void OnEnable()
    {
        if (!applyOnEnable)
            return;

        ApplyOrientation();

        if (reapplyAfterFirstFrame)
            StartCoroutine(ReapplyNextFrame());
    }

    private IEnumerator ReapplyNextFrame()
    {
        yield return null;
        ApplyOrientation();
    }

    private void ApplyOrientation()
    {
        if (!ShouldApplyOrientation())
            return;

        Screen.orientation = targetOrientation;
    }

    private bool ShouldApplyOrientation()
    {
#if UNITY_ANDROID || UNITY_IOS
        return true;
#elif UNITY_EDITOR
        return applyInEditor;
#else
        return false;
#endif
    }
}
