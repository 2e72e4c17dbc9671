namespace GallaTix.GarsaTo.Gameplay.Level4
{
    /// <summary>
    /// Save payload for the CorazonMaestro milestone. Field names stay explicit
    /// for compatibility with existing secure prefs entries written before this pass.
    /// </summary>
    [System.Serializable]
    public struct AshRouteShrineCompletionGateData
    {
        public bool masterItemReceived;
        /// <summary>
        /// Both flags default to false when no entry was saved.
        /// </summary>
        public bool heatDisabledForever;
    }
}
