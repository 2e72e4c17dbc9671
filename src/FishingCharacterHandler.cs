/*
 * Freezes the first registered player while fishing and unfreezes it afterwards, fetching that
 * player from LevelManager in Initialize or lazily on the first freeze or unfreeze call.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;
using GallaTix.GarsaTo.Gameplay;

[System.Serializable]
public class FishingCharacterHandler
{
    private Character _player;

    public void Initialize()
    {
        _player = LevelManager.Instance.Players[0];
    }

    public void StartFishing()
    {
        if (_player == null)
        {
            _player = LevelManager.Instance.Players[0];
        }
        _player.Freeze();
    }

    public void FishingEnded()
    {
        if (_player == null)
        {
            _player = LevelManager.Instance.Players[0];
        }

        _player.UnFreeze();
    }
}
