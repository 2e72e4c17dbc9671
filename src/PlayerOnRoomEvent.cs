using MoreMountains.Tools;

/// <summary>
/// Tells the player's lamp and shadow whether the player is inside a room (indoors).
/// </summary>
public struct PlayerOnRoomEvent
{
    public bool playerOnRoom;

    static PlayerOnRoomEvent e;

    public static void Trigger(bool playerOnRoom)
    {
        e.playerOnRoom = playerOnRoom;
        MMEventManager.TriggerEvent(e);
    }
}
