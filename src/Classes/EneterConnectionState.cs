namespace MobileKasseReports.Classes
{
    /// <summary>
    /// Zustand der Eneter-Verbindung zum CloudServer.
    /// </summary>
    public enum EneterConnectionState
    {
        NotConnected,
        Connected,
        ConnectionRefused
    }
}
