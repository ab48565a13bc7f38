/*
 * Checks GenericResponseGenerator without a database: the JSON that a response's ToString gives,
 * the status each error helper sets while keeping its message, and the property names a Tabulator
 * result carries under Newtonsoft.
 */
using Lambda.DbTools.Models;
using Lambda.DbTools.Utils;
using Newtonsoft.Json;
using Xunit;

namespace Lambda.DbTools.Tests;

public class ResponseTests
{
    [Fact]
    public async Task GenericResponseToStringIsJson()
    {
        var ok = await GenericResponseGenerator<List<int>>.Ok([1, 2], new PagingDto { CurrentPage = 1, PageSize = 2, PageCount = 3, TotalItems = 5 });
        // Ok is status 0, and the paging fields come out as CurrentPage, TotalItems, PageSize,
        // PageCount, not in the order the initializer sets them.
        Assert.Equal("{\"ResponseData\":[1,2],\"ResponseStatusCode\":0,\"ErrorMessage\":null," +
                     "\"Paging\":{\"CurrentPage\":1,\"TotalItems\":5,\"PageSize\":2,\"PageCount\":3}}", ok.ToString());
    }

    [Fact]
    public async Task EachHelperSetsItsStatus()
    {
        // Each entry pairs a helper that takes a message with the status it must set. Status and
        // the synchronous ValidationErrorSync are wrapped in lambdas so they fit the same
        // Func<string, Task<...>> shape. CaptchaWrongError maps to CaptchaWrong, whose name
        // differs.
        var helpers = new (Func<string, Task<GenericResponseDto<int>>> make, ResponseStatusCode status)[]
        {
            (GenericResponseGenerator<int>.Error, ResponseStatusCode.Error),
            (GenericResponseGenerator<int>.NotFound, ResponseStatusCode.NotFound),
            (GenericResponseGenerator<int>.Forbidden, ResponseStatusCode.Forbidden),
            (GenericResponseGenerator<int>.Unauthorized, ResponseStatusCode.Unauthorized),
            (GenericResponseGenerator<int>.Fail, ResponseStatusCode.Fail),
            (GenericResponseGenerator<int>.Reject, ResponseStatusCode.Reject),
            (GenericResponseGenerator<int>.Duplicate, ResponseStatusCode.Duplicate),
            (GenericResponseGenerator<int>.ValidationError, ResponseStatusCode.ValidationError),
            (GenericResponseGenerator<int>.CaptchaWrongError, ResponseStatusCode.CaptchaWrong),
            (m => GenericResponseGenerator<int>.Status(ResponseStatusCode.Reject, m), ResponseStatusCode.Reject),
            (m => Task.FromResult(GenericResponseGenerator<int>.ValidationErrorSync(m)), ResponseStatusCode.ValidationError),
        };
        foreach (var (make, status) in helpers)
        {
            // Every helper gets the same message, which must be kept as ErrorMessage.
            var result = await make("why");
            Assert.Equal(status, result.ResponseStatusCode);
            Assert.Equal("why", result.ErrorMessage);
        }
    }

    [Fact]
    public async Task TabulatorJsonNamesUnderNewtonsoft()
    {
        // data and last_page are written in lowercase while Error keeps its property name.
        Assert.Equal("{\"data\":[\"a\"],\"last_page\":3,\"Error\":null}",
            JsonConvert.SerializeObject(await GenericResponseGenerator<string>.Tabulator(["a"], 3)));
        // The error form carries null data and last_page -1.
        Assert.Equal("{\"data\":null,\"last_page\":-1,\"Error\":\"bad\"}",
            JsonConvert.SerializeObject(await GenericResponseGenerator<string>.TabulatorError("bad")));
    }
}
