/*
 * Lists the service request types, covering terminal activation, opening and closing the day,
 * contact and transmit requests, login, logoff and status queries.
 */
namespace RALSALIA.OPI.Message
{
    public enum ServiceRequestType
    {
        StartMenu,
        ActivateTerminal,
        DeactivateTerminal,
        OpenDay,
        CloseDay,
        ContactTMS,
        ContactTMSTonight,
        RestartTerminal,
        TransmitTrx,
        ContactAcq,
        TestConnections,
        GetInfo,
        Reconciliation,
        GetCardCircuit,
        AbortRequest,
        Login,
        Logoff,
        GetStatus,
        OnlineAgent
    }
}
