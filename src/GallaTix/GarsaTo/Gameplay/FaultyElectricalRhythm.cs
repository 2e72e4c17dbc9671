/*
 * Six pulse patterns for faulty electrics; SlowPulse is the default value.
 */
namespace GallaTix.GarsaTo.Gameplay
{
    public enum FaultyElectricalRhythm
    {
        SlowPulse,
        Regular,
        DoublePulse,
        Syncopated,
        RapidTriple,
        Unstable
    }
}
