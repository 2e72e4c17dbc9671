/// <summary>
/// Contract with generic Save and Load methods, each taking data of type T.
/// </summary>
public interface IElementSaver
{
    void Save<T>(T data);

    void Load<T>(T data);
}
