/*
 * Saves and restores the world positions of a configured set of transforms. Names and
 * SerializableVector3 positions are stored as two parallel lists serialized with JsonUtility.
 * Loading pairs the lists by index into a name-keyed dictionary and moves each configured
 * transform whose name is found. It mirrors ElementActiveStateSaver with positions in place of
 * active flags, and SetElementsState is virtual so subclasses can change how a position is
 * applied.
 */
using System.Collections.Generic;
using MoreMountains.Tools;
using UnityEngine;

public class ElementPositionSaver : MMPersistentBase
{
    [Header("ElementsToSave")]
    [SerializeField] protected Transform[] elementsToSaveState;
    
    public override string OnSave()
    {
        ElementPositionData compressedData = new ElementPositionData();
        compressedData.elementsStateList = new SerializableList<SerializableVector3>();
        compressedData.elementsStateNames = new SerializableList<string>();
        
        List<string> elementsStateNames = new List<string>();
        List<SerializableVector3> elementsStatePosition = new List<SerializableVector3>();
        
        foreach (Transform element in elementsToSaveState)
        {
            if (element != null)
            {
                // The world-space position, not the local one, is copied into a
                // SerializableVector3 for the serialized list.
                SerializableVector3 objectPosition = new SerializableVector3();
                objectPosition.SetVector3(element.position);
                string objectName = element.name;
                
                elementsStatePosition.Add(objectPosition);
                elementsStateNames.Add(objectName);
                
                compressedData.elementsStateList.AddToList(objectPosition);
                compressedData.elementsStateNames.AddToList(objectName);
            }
        }
        return JsonUtility.ToJson(compressedData);
    }

    public override void OnLoad(string data)
    {
        // A null string means nothing was saved for this object, so every transform stays where it
        // is.
        if (data == null)
        {
            return;
        }

        var compressedTempData = JsonUtility.FromJson<ElementPositionData>(data);

        Dictionary<string, SerializableVector3> dataElements = new Dictionary<string, SerializableVector3>();
        
        List<string> elementsStateNames = new List<string>();
        List<SerializableVector3> elementsStatePosition = new List<SerializableVector3>();
        
        foreach (SerializableVector3 element in compressedTempData.elementsStateList.GetList())
        {
            elementsStatePosition.Add(element);
        }
        
        foreach (string name in compressedTempData.elementsStateNames.GetList())
        {
            elementsStateNames.Add(name);
        }

        // The i-th name gets the i-th position, and a repeated name keeps the first position
        // stored for it.
        for (int i = 0; i < elementsStateNames.Count; i++)
        {
            string name = elementsStateNames[i];
            SerializableVector3 activeState = elementsStatePosition[i];
            if (!dataElements.ContainsKey(name))
                dataElements.Add(name, activeState); 
        }
      
        SetElementsState(dataElements);
    }

    protected virtual void SetElementsState(Dictionary<string, SerializableVector3> states)
    {
        foreach (Transform element in elementsToSaveState)
        {
            if (element == null)
                continue;
            if (states.TryGetValue(element.name, out var state))
            {
                // Sets the world position directly; a transform with no saved entry does not move.
                element.position = state.GetVector3();
            }
        }
    }
}
