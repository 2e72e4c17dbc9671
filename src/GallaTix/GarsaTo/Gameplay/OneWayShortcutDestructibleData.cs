/*
 * Serializable save record for a one-way shortcut: an opened flag plus its remaining health.
 */
namespace GallaTix.GarsaTo.Gameplay
{
    [System.Serializable]
    public struct OneWayShortcutDestructibleData
    {
        public bool isOpened;
        public float currentHealth;
    }
}
