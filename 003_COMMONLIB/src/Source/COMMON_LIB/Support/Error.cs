/*
 * Immutable pair of a numeric error code and its message text.
 */
namespace CommonLib.Support
{
    public class Error
    {
        public int Code { get; }
        public string Message { get;  }

        public Error(int code, string message)
        {
            Code = code;
            Message = message;
        }
    }
}
