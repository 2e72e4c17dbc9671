using System;

/// <summary>
/// Board layout slot of BoardPieceSettingsSO.
/// </summary>
[Serializable]
public class BoardPieceConfiguration
{
}
