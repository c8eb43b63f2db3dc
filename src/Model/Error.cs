namespace Braridex.IO.Model
{
    /// <summary>
    /// A failed request: a transport failure or the server's JSON error body.
    /// </summary>
    internal class Error
    {
        public string Message { get; set; }

        public string Type { get; set; }

        public string Url { get; set; }
    }
}
