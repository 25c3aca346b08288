/*
 * Wraps either a success or a failure. The private constructor leaves only the two factories, so a
 * success carries the given value with a null Error, and a failure carries an Error with the
 * default value.
 */
namespace CommonLib.Support
{
    public class Result<T>
    {
        public bool IsSuccess { get; }
        public T Value { get; }
        public Error Error { get; }

        private Result(T? value, bool isSuccess, Error error)
        {
            Value = value;
            IsSuccess = isSuccess;
            Error = error;
        }

        public static Result<T> Success(T value) => new Result<T>(value, true, null);
        public static Result<T> Failure(Error error) => new Result<T>(default, false, error);
    }
}
