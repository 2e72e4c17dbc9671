/// <summary>
/// Target platform choice: PC, Mobile or WebGL; PC is value 0.
/// </summary>
public enum PlatformSelection
{
    PC,
    Mobile,
    WebGL
}
