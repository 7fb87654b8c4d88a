/*
 * Wraps an API outcome. The data constructor sets Data and Message, the error constructor sets
 * only Error, and IsOk requires non-null Data and no Error.
 */
namespace Firestation.Shared.Models.Logic
{
    public class ApiResult<TData>
    {
        public TData Data { get; private set; }
        public string Error { get; private set; }

        public string Message { get; private set; }

        public bool IsOk => Data != null && string.IsNullOrEmpty(Error);

        public ApiResult(TData data, string message = "")
        {
            Data = data;
            Message = message;
        }

        public ApiResult(string error)
        {
            Error = error;
        }
    }
}
