/*
 * Builds GenericResponseDto and TabulatorDto instances for a payload type T, with one factory per
 * status, so callers set status, message, data and paging the same way each time. Every factory
 * but ValidationErrorSync wraps its result in an already completed Task through Task.FromResult,
 * so async callers can return it directly and no asynchronous work is done. ValidationErrorSync
 * returns the bare object for synchronous code. Each response factory other than Ok sets only the
 * message and the status, leaving ResponseData at default(T) and Paging null.
 */
using Lambda.DbTools.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lambda.DbTools.Utils
{
    public static class GenericResponseGenerator<T>
    {
        /// <summary>
        /// The only response factory that fills ResponseData; paging is optional and stays null
        /// when omitted, so Ok(list) yields status Ok, the list as data and Paging null.
        /// </summary>
        public static Task<GenericResponseDto<T>> Ok(T value, PagingDto paging = null)
        {
            GenericResponseDto<T> result = new()
            {
                ErrorMessage = null,
                ResponseData = value,
                ResponseStatusCode = ResponseStatusCode.Ok,
                Paging = paging
            };

            return Task.FromResult(result);
        }

        /// <summary>
        /// Sets ErrorMessage and the Error status only; ResponseData stays default(T), for example
        /// null for a reference type or 0 for int.
        /// </summary>
        public static Task<GenericResponseDto<T>> Error(string error)
        {
            GenericResponseDto<T> result = new()
            {
                ErrorMessage = error,
                ResponseStatusCode = ResponseStatusCode.Error
            };

            return Task.FromResult(result);
        }

        public static Task<GenericResponseDto<T>> NotFound(string error)
        {
            GenericResponseDto<T> result = new()
            {
                ErrorMessage = error,
                ResponseStatusCode = ResponseStatusCode.NotFound
            };

            return Task.FromResult(result);
        }

        public static Task<GenericResponseDto<T>> Forbidden(string error)
        {
            GenericResponseDto<T> result = new()
            {
                ErrorMessage = error,
                ResponseStatusCode = ResponseStatusCode.Forbidden
            };

            return Task.FromResult(result);
        }

        public static Task<GenericResponseDto<T>> Unauthorized(string error)
        {
            GenericResponseDto<T> result = new()
            {
                ErrorMessage = error,
                ResponseStatusCode = ResponseStatusCode.Unauthorized
            };

            return Task.FromResult(result);
        }

        public static Task<GenericResponseDto<T>> Fail(string error)
        {
            GenericResponseDto<T> result = new()
            {
                ErrorMessage = error,
                ResponseStatusCode = ResponseStatusCode.Fail
            };

            return Task.FromResult(result);
        }

        public static Task<GenericResponseDto<T>> Reject(string error)
        {
            GenericResponseDto<T> result = new()
            {
                ErrorMessage = error,
                ResponseStatusCode = ResponseStatusCode.Reject
            };

            return Task.FromResult(result);
        }

        /// <summary>
        /// Lets the caller pick any status, even Ok, yet the text still goes into ErrorMessage and
        /// ResponseData is left at its default.
        /// </summary>
        public static Task<GenericResponseDto<T>> Status(ResponseStatusCode status, string message)
        {
            GenericResponseDto<T> result = new()
            {
                ErrorMessage = message,
                ResponseStatusCode = status
            };

            return Task.FromResult(result);
        }

        public static Task<GenericResponseDto<T>> Duplicate(string error)
        {
            GenericResponseDto<T> result = new()
            {
                ErrorMessage = error,
                ResponseStatusCode = ResponseStatusCode.Duplicate
            };

            return Task.FromResult(result);
        }

        public static Task<GenericResponseDto<T>> ValidationError(string error)
        {
            GenericResponseDto<T> result = new()
            {
                ErrorMessage = error,
                ResponseStatusCode = ResponseStatusCode.ValidationError
            };

            return Task.FromResult(result);
        }

        public static Task<GenericResponseDto<T>> CaptchaWrongError(string error)
        {
            GenericResponseDto<T> result = new()
            {
                ErrorMessage = error,
                ResponseStatusCode = ResponseStatusCode.CaptchaWrong
            };

            return Task.FromResult(result);
        }

        /// <summary>
        /// Gives the same result as ValidationError but returns it directly rather than inside a
        /// Task, for callers that are not async.
        /// </summary>
        public static GenericResponseDto<T> ValidationErrorSync(string error)
        {
            GenericResponseDto<T> result = new()
            {
                ErrorMessage = error,
                ResponseStatusCode = ResponseStatusCode.ValidationError,
            };

            return result;
        }

        /// <summary>
        /// Stores the list and lastPage exactly as given, without any checks, and sets Error to
        /// null for a successful page.
        /// </summary>
        public static Task<TabulatorDto<T>> Tabulator(List<T> result, int lastPage)
        {
            var tabulator = new TabulatorDto<T>
            {
                LastPage = lastPage,
                Data = result,
                Error = null
            };
            return Task.FromResult(tabulator);
        }

        /// <summary>
        /// Puts the message in Error and fixes LastPage at -1 with Data null rather than an empty
        /// list, so neither the rows nor the page number carry real values on failure.
        /// </summary>
        public static Task<TabulatorDto<T>> TabulatorError(string message)
        {
            var tabulator = new TabulatorDto<T>
            {
                LastPage = -1,
                Data = null,
                Error = message
            };
            return Task.FromResult(tabulator);
        }
    }
}
