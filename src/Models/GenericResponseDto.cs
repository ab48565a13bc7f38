/*
 * Defines a generic response envelope holding a payload, a status code, an optional error message
 * and optional paging, and serializes itself with System.Text.Json.
 */
using System.Text.Json;

namespace Lambda.DbTools.Models
{
    public enum ResponseStatusCode
    {
        /// <summary>
        /// Ok is the first member, so a newly constructed response reports Ok until another status
        /// is assigned.
        /// </summary>
        Ok,
        Error,
        Fail,
        NotFound,
        Reject,
        Forbidden,
        Duplicate,
        Unauthorized,
        ValidationError,
        CaptchaWrong
    }

    public class GenericResponseDto<T>
    {
        public T ResponseData { get; set; }
        public ResponseStatusCode ResponseStatusCode { get; set; }
        public string ErrorMessage { get; set; }

        public PagingDto Paging { get; set; }

        public override string ToString()
        {
            return JsonSerializer.Serialize(this);
        }
    }
}
