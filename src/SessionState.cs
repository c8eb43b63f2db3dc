namespace Braridex.IO
{
    /// <summary>
    /// Life cycle of a session, in order; the server sends it lowercase in "state".
    /// </summary>
    public enum SessionState
    {
        Idle,
        Pending,
        Authorizing,
        Active,
        Ended
    }
}
