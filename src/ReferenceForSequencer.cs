/// <summary>
/// Sequencer layer reference: Background, which is value 0 and the default, or Foreground.
/// </summary>
public enum ReferenceForSequencer
{
    Background,
    Foreground
}
