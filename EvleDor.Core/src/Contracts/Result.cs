namespace EvleDor.Core.Contracts
{
    /// <summary>
    /// The outcome of an operation: a value on success, otherwise an error code with the
    /// Hebrew text the user sees and an optional technical detail.
    /// </summary>
    public sealed class Result<T>
    {
        private Result(bool ok, T value, string errorCode, string userMessageHe, string detail)
        {
            Ok = ok;
            Value = value;
            ErrorCode = errorCode;
            UserMessageHe = userMessageHe;
            Detail = detail;
        }

        public bool Ok { get; }
        /// <summary>Default when the result is a failure.</summary>
        public T Value { get; }
        /// <summary>Empty on success.</summary>
        public string ErrorCode { get; }
        public string UserMessageHe { get; }
        /// <summary>Technical detail for logs; null when none was given.</summary>
        public string Detail { get; }

        public static Result<T> Success(T value) => new Result<T>(true, value, "", "", null);

        public static Result<T> Failure(string errorCode, string userMessageHe = "", string detail = null)
            => new Result<T>(false, default(T), errorCode ?? "", userMessageHe ?? "", detail);
    }

    /// <summary>The value-less companion: results of operations that return nothing.</summary>
    public static class Result
    {
        public static Result<Unit> Success() => Result<Unit>.Success(Unit.Value);

        public static Result<Unit> Failure(string errorCode, string userMessageHe = "", string detail = null)
            => Result<Unit>.Failure(errorCode, userMessageHe, detail);
    }

    /// <summary>The single value of an operation that returns nothing.</summary>
    public struct Unit
    {
        public static readonly Unit Value = default(Unit);
    }
}
