namespace Veldevik.Common
{
    /// <summary>
    /// Represents the outcome of an operation: a success, or a failure with its error message.
    /// </summary>
    public class Result
    {
        /// <summary>
        /// A null message means success. Every other value, empty included, means failure.
        /// </summary>
        protected Result(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Gets the error message of a failure; <c>null</c> on success.
        /// </summary>
        public string ErrorMessage { get; }

        /// <summary>
        /// Gets a value indicating whether the operation succeeded.
        /// </summary>
        public bool IsSuccess => ErrorMessage == null;

        /// <summary>
        /// Gets a value indicating whether the operation failed.
        /// </summary>
        public bool IsFailure => !IsSuccess;

        public static Result Ok() => new Result(null);

        /// <summary>
        /// Null becomes empty, so a failure created without a message still counts as a failure.
        /// </summary>
        public static Result Fail(string errorMessage) => new Result(errorMessage ?? string.Empty);

        public static Result<T> Ok<T>(T value) => new Result<T>(value, null);

        /// <summary>
        /// Value is left at default(T) on failure.
        /// </summary>
        public static Result<T> Fail<T>(string errorMessage) => new Result<T>(default, errorMessage ?? string.Empty);
    }

    /// <summary>
    /// Represents the outcome of an operation that gives a value on success.
    /// </summary>
    /// <typeparam name="T">The type of the value.</typeparam>
    public class Result<T> : Result
    {
        internal Result(T value, string errorMessage)
            : base(errorMessage)
        {
            Value = value;
        }

        /// <summary>
        /// Gets the value of a successful operation.
        /// </summary>
        public T Value { get; }
    }
}
