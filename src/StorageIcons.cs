/// <summary>
/// Which storage icon to show: none, cloud or local; None is the default.
/// </summary>
public enum StorageIcons
{
    None,
    CloudIcon,
    LocalIcon
}
