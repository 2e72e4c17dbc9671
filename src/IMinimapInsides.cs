/// <summary>
/// Contract with one method, SetActiveInside, which takes an active flag.
/// </summary>
public interface IMinimapInsides
{
    void SetActiveInside(bool isActive);
}
