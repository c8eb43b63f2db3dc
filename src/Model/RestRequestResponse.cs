namespace Braridex.IO.Model
{
    /// <summary>
    /// Either the result of a request or its error.
    /// </summary>
    internal class RestRequestResponse<T>
    {
        public RestRequestResponse(Error error)
        {
            Error = error;
        }

        public RestRequestResponse(T result)
        {
            Result = result;
        }

        public bool IsError => Error != null;

        public Error Error { get; }

        public T Result { get; }
    }
}
