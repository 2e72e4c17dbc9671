/*
 * Wipes all PlayerPrefs on Awake, even in the editor, then removes itself.
 */
using UnityEngine;

[ExecuteInEditMode]
public class DeleteSaveData : MonoBehaviour
{
  void Awake()
  {
     PlayerPrefs.DeleteAll();
     Debug.Log("PrefsDeleted");
     DestroyImmediate(this);
  }
}
