/// <summary>
/// Three ordered levels, with Low below Normal at zero below High.
/// </summary>
internal enum Priority
{
    Low = -1,
    Normal = 0,
    High = 1
}
