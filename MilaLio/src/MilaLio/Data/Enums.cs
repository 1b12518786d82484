namespace MilaLio.Data
{
    public enum AuthState
    {
        NotAuthorizable,
        NotAuthorized,
        Authorized,
    }

    public enum PresenceType
    {
        HW,
        SW,
        Edited,
        Block,
    }

    /// <summary>
    /// Authorization of one clock event: NotToAuthorize when no worktime change created it.
    /// </summary>
    public enum AuthorizationState
    {
        NotEvaluated,
        NotToAuthorize,
        NotAuthorized,
        Authorized,
    }
}

namespace MilaLio.Modules
{
    /// <summary>How a begin or end of an edited presence is given.</summary>
    public enum ValueType
    {
        UnsetValue,
        Now,
        Nearest,
        Custom,
    }
}
