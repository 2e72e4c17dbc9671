/// <summary>
/// Tutorial step contract: Execute, plus settable IsComplete and IsClosed flags.
/// </summary>
public interface ITutorialStep
{
    void Execute();

    bool IsComplete { get; set; }

    bool IsClosed { get; set; }
}
