namespace Entries
{
    /// <summary>
    /// The state of one of this program's forwards: Inactive until a scan maps it, Pending while
    /// a scan tries, Active once the router holds it.
    /// </summary>
    public enum EntryStatus
    {
        Pending,
        Active,
        Inactive
    }
}
