/*
 * Checks the FMP key tester through a stubbed HTTP handler, so nothing goes over the network. A
 * good answer reports the quote price, while a 401 or an empty array fails with a message.
 */
using System.Net;
using JalteTo.Core.Connections;

namespace JalteTo.Core.Tests.Connections;

public class ConnectionTesterTests
{
    [Fact]
    public async Task Fmp_key_test_reads_the_quote_price()
    {
        var handler = new StubHandler(HttpStatusCode.OK, "[{\"symbol\":\"AAPL\",\"price\":187.5}]");
        // The key is passed with spaces around it, and the recorded URL ends in &apikey=k1, so it
        // is trimmed before use.
        var result = await new FmpConnectionTester(new HttpClient(handler)).TestAsync(" k1 ");

        Assert.True(result.Success);
        // The JSON price 187.5 appears as 187.50 in the message.
        Assert.Contains("187.50", result.Message);
        Assert.EndsWith("&apikey=k1", handler.Urls.Single());
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "{}", "rejected")]
    [InlineData(HttpStatusCode.OK, "[]", "no quote price")]
    public async Task Fmp_key_test_fails_on_a_refused_key_or_an_empty_answer(HttpStatusCode status, string body, string message)
    {
        var result = await new FmpConnectionTester(new HttpClient(new StubHandler(status, body))).TestAsync("k1");

        Assert.False(result.Success);
        Assert.Contains(message, result.Message);
    }
}
