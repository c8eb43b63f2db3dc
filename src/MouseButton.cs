namespace Braridex.IO
{
    /// <summary>
    /// Mouse button numbers as the agent sends them in "button".
    /// </summary>
    internal enum MouseButton
    {
        Left = 0,
        Middle = 1,
        Right = 2
    }
}
