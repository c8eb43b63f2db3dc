namespace Braridex.IO
{
    /// <summary>
    /// State of the agent's remote control; the server sends it lowercase in "remote_control".
    /// </summary>
    public enum RemoteControlState
    {
        On,
        Requested,
        Rejected
    }
}
