using System;

/// <summary>
/// Board layout slot of BoardPieceSettingsSO; nothing in the game reads it yet.
/// </summary>
[Serializable]
public class BoardPieceConfiguration
{
}
