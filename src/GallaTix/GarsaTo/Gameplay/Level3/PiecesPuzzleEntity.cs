using MoreMountains.Tools;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.Level3
{
    /// <summary>
    /// Saved state of the generator's pieces puzzle: whether it was solved and whether its boss was
    /// defeated, written and read with the scene's persistent objects.
    /// </summary>
    public class PiecesPuzzleEntity : MMPersistentBase
    {
        private PiecesPuzzleData _data;

        public bool IsPuzzleCompleted => _data.isSuccess;
        public bool IsBossDefeated => _data.isDefeated;

        public void SetBossDefeated(bool defeated)
        {
            _data.isDefeated = defeated;
        }

        public override string OnSave() => JsonUtility.ToJson(_data);

        public override void OnLoad(string data)
        {
            _data = string.IsNullOrEmpty(data) ? new PiecesPuzzleData() : JsonUtility.FromJson<PiecesPuzzleData>(data);
        }
    }
}
