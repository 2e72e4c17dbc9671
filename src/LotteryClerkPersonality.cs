/// <summary>
/// Lottery clerk personality: Human, which is the default, or Orc.
/// </summary>
public enum LotteryClerkPersonality
{
    Human,
    Orc
}
