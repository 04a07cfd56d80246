using System;

namespace Owners
{
    /// <summary>
    /// The protocols of a forward or of a router row.
    /// </summary>
    [Flags]
    public enum MappingOwner
    {
        Tcp = 1,
        Udp = 2
    }
}
