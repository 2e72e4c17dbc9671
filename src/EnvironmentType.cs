/// <summary>
/// Four environments, Dev, Qa, Prod and Local, numbered 0 to 3.
/// </summary>
public enum EnvironmentType
{
    Dev = 0,
    Qa = 1,
    Prod = 2,
    Local = 3,
}
