/*
 * Extends the element active-state saver for a door. After the base class restores the element
 * states, a helper parses the same JSON again and toggles the door once when the first saved state
 * is false. The helper is created on the first load and reused after that, and its Save does
 * nothing.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;

public class DoorElementActiveStateSaver : ElementActiveStateSaver
{
    [Header("Dependencies")]
    [SerializeField] protected DungeonDoor dungeonDoor;

    protected IElementSaver _storageDoor;
    
    void Awake()
    {
    }
    
    public override void OnLoad(string data)
    {
        base.OnLoad(data);
        if (_storageDoor == null)
        {
            // Built on the first load from the serialized dungeonDoor reference.
            _storageDoor = new DoorInterfaceElementSaver(dungeonDoor);
        }
        
        _storageDoor.Load(data);

    }
}

public class DoorInterfaceElementSaver: IElementSaver{

    private DungeonDoor _dungeonDoor;

    public DoorInterfaceElementSaver(DungeonDoor data)
    {
        _dungeonDoor = data;
    }
    
    public void Save<T>(T data) 
    { 
 
    }

    public void Load<T>(T data)
    {
        string dataString = data as string;
            
        var compressedData = new ElementActivateStateData();
        compressedData.elementsStateList = new SerializableList<bool>();
        
        compressedData = JsonUtility.FromJson<ElementActivateStateData>(dataString);
        
        // Open/Close gate to respect the gates state
        var states = compressedData.elementsStateList.GetList();
        // Only the first recorded state is read, and an empty list leaves the door alone;
        // ToggleDoor is called once, so the result depends on the door's state before loading.
        if (states.Count > 0 && states[0] == false)
        {
            _dungeonDoor.ToggleDoor();
        }
    }
}
