namespace EldeTra.ViewModel
{
    /// <summary>
    /// Foreign server details handed to VPN.init; no caller reads a member, so it holds none.
    /// </summary>
    public class ForeginServerInfo
    {
    }
}
