/*
 * Editor-created asset that groups a board piece configuration with on, selected, background and
 * connection sprites, and the rotation angle, speed and snap limit values.
 */
using UnityEngine;


[CreateAssetMenu(fileName = "BoardPieceSettings", menuName = "ScriptableObjects/StateMachine/BoardPiecesSettings")]
public class BoardPieceSettingsSO : ScriptableObject
{
    public BoardPieceConfiguration boardPieceConfiguration;

    public Sprite turnOnSprite;
    public Sprite selectedSprite;
    public Sprite backgroundSprite;
    public Sprite initialConnectionSprite;
    public Sprite finalConnectionSprite;

    public float rotationAngle;
    public float rotationSpeed;
    public float rotationLimit;


}
