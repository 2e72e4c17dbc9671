/*
 * Saves and restores the active flag of a configured set of transforms as two parallel serialized
 * lists, one of flags and one of object names, encoded with JsonUtility. On load the lists are
 * paired by index into a name-to-flag dictionary, and each configured transform whose name matches
 * is activated or deactivated. Matching is by GameObject name, so transforms that share a name all
 * receive the same stored flag. SetElementsState is virtual so subclasses can change how the
 * states are applied.
 */
using System.Collections.Generic;
using MoreMountains.Tools;
using UnityEngine;

public class ElementActiveStateSaver : MMPersistentBase
{
    [Header("ElementsToSave")]
    [SerializeField] protected Transform[] elementsToSaveState;
    
    public override string OnSave()
    {
        ElementActivateStateData compressedData = new ElementActivateStateData();
        compressedData.elementsStateList = new SerializableList<bool>();
        compressedData.elementsStateNames = new SerializableList<string>();
        
       
        List<string> elementsStateNames = new List<string>();
        List<bool> elementsActiveState = new List<bool>();
        
        // Null array entries are skipped, so the saved lists hold only present elements and stay
        // the same length as each other.
        foreach (Transform element in elementsToSaveState)
        {
            if (element != null)
            {
                bool objectActiveState = element.gameObject.activeSelf;
                string objectName = element.name;
                
                elementsActiveState.Add(objectActiveState);
                elementsStateNames.Add(objectName);
                
                compressedData.elementsStateList.AddToList(objectActiveState);
                compressedData.elementsStateNames.AddToList(objectName);
            }
        }
        return JsonUtility.ToJson(compressedData);
    }

    public override void OnLoad(string data)
    {
        // A null string means this object has no saved data, so the current scene state is left as
        // it is.
        if (data == null)
        {
            return;
        }

        var compressedTempData = JsonUtility.FromJson<ElementActivateStateData>(data);

        Dictionary<string, bool> dataElements = new Dictionary<string, bool>();
        
        List<string> elementsStateNames = new List<string>();
        List<bool> elementsActiveState = new List<bool>();
        
        foreach (var element in compressedTempData.elementsStateList.GetList())
        {
            elementsActiveState.Add(element);
        }
        
        foreach (var name in compressedTempData.elementsStateNames.GetList())
        {
            elementsStateNames.Add(name);
        }

        // Names and flags are paired by position; for names [A, B, A] with flags [true, false,
        // false] the result is A→true and B→false, because the first occurrence of a repeated name
        // wins.
        for (int i = 0; i < elementsStateNames.Count; i++)
        {
            bool activeState = elementsActiveState[i];
            string name = elementsStateNames[i];
            if (!dataElements.ContainsKey(name))
            {
                dataElements.Add(name, activeState); 
            }
            
        }
      
        SetElementsState(dataElements);
    }

    protected virtual void SetElementsState(Dictionary<string, bool> states)
    {
        foreach (Transform element in elementsToSaveState)
        {
            // Transforms with no stored entry keep their current active state.
            if (element != null && states.TryGetValue(element.name, out var state))
            {
                element.gameObject.SetActive(state);
            }
        }
    }
}
