/*
 * Unit tests for ConnectorRequest, built either from a plain dictionary plus a client address or
 * from ASP.NET Core form and query collections. They check how the two sources merge and how
 * GetArray rebuilds an array from bracketed field names or from JSON text.
 */
using MelveVo.Plugin.Misc.BaseLinker.Api;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace MelveVo.Plugin.Misc.BaseLinker.Tests;

public class ConnectorRequestTests
{
    private static ConnectorRequest Request(params (string Key, string Value)[] values) =>
        new(values.ToDictionary(v => v.Key, v => v.Value), "127.0.0.1");

    [Fact]
    public void FromHttp_FormWinsOverQuery_RouteIsDropped()
    {
        var form = new FormCollection(new Dictionary<string, StringValues> { ["action"] = "OrdersGet", ["bl_pass"] = "secret" });
        var query = new QueryCollection(new Dictionary<string, StringValues> { ["ACTION"] = "FileVersion", ["route"] = "x", ["page"] = "2" });

        // Form values take precedence, query-only keys such as page still come through, and the
        // route key is discarded.
        var request = ConnectorRequest.FromHttp(form, query, "1.2.3.4");

        Assert.Equal("OrdersGet", request.Action);
        Assert.Equal("secret", request.Password);
        Assert.Equal(2, request.GetInt("page"));
        Assert.Null(request.Get("route"));
    }

    [Fact]
    public void GetArray_RebuildsBracketNotationInIndexOrder()
    {
        // The indices arrive out of order and are sorted as numbers, so 2 comes before 10 even
        // though "10" sorts first as a string. The nested brackets become a nested object, and the
        // other[...] keys are left out.
        var request = Request(("products[10][id]", "b"), ("products[2][id]", "a"),
            ("products[2][text_fields][name]", "A"), ("other[0]", "x"));

        var array = request.GetArray("products");

        Assert.Equal(2, array.Count);
        Assert.Equal("a", (string)array[0]["id"]);
        Assert.Equal("A", (string)array[0]["text_fields"]["name"]);
        Assert.Equal("b", (string)array[1]["id"]);
        Assert.Empty(request.GetArray("missing"));
    }

    [Theory]
    [InlineData("[1,2]")]
    [InlineData("{\"a\":1,\"b\":2}")]
    public void GetArray_ReadsJsonArrayOrObjectValues(string json)
    {
        // For a JSON object, only its values are used, in their order; the keys are dropped.
        Assert.Equal([1, 2], Request(("ids", json)).GetArray("ids").Select(token => (int)token));
    }

    [Theory]
    [InlineData("[1,", "not a valid JSON")]
    [InlineData("5", "not an array")]
    public void GetArray_RejectsBadJson(string json, string error)
    {
        // Malformed JSON and a JSON scalar both raise a ConnectorException with the generic Error
        // code, and only the text tells the two apart.
        var exception = Assert.Throws<ConnectorException>(() => Request(("ids", json)).GetArray("ids"));

        Assert.Equal(ConnectorErrorCodes.Error, exception.ErrorCode);
        Assert.Contains(error, exception.ErrorText);
    }
}
