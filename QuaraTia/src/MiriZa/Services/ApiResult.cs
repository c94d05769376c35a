/*
 * Holds either Data with Status Ok, or a failure status with a message. NetworkFailure marks that
 * the site was never reached, and Success is true only for Ok.
 */
using System.Security.Cryptography;

namespace MiriZa.Services
{
    internal sealed class ApiResult<T>
    {
        public ApiStatus Status;
        public T Data;
        public string Error;
        public bool NetworkFailure;

        public bool Success { get { return Status == ApiStatus.Ok; } }

        public static ApiResult<T> Ok(T data)
        {
            return new ApiResult<T> { Status = ApiStatus.Ok, Data = data };
        }

        public static ApiResult<T> Fail(ApiStatus status, string error, bool networkFailure)
        {
            return new ApiResult<T> { Status = status, Error = error, NetworkFailure = networkFailure };
        }
    }
}
