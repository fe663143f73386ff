/*
 * Declares the four connection states in the core namespace and, in the mapper namespace, the
 * door-state enum.
 */
using System.Text.Json;
using brimeVel.Client.Core;

namespace brimeVel.Client.Core
{
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Error
    }
}

namespace brimeVel.Client.Mapper
{
    /// <summary>Door state on a room exit.</summary>
    public enum DoorState { None, Open, Closed, Locked, Hidden }
}
