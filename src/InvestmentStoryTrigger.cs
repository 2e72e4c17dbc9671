/// <summary>
/// Four story trigger kinds, QuestSuccess through GeneratorCleared, numbered 0 to 3.
/// </summary>
public enum InvestmentStoryTrigger
{
    QuestSuccess = 0,
    QuestEntrySuccess = 1,
    DialogueVariable = 2,
    GeneratorCleared = 3,
}
