/*
 * Checks BaseLinkerLogRedactor.Redact: secret values become [REDACTED], personal fields are
 * masked, and overlong text is cut with a note of how much was dropped.
 */
using MelveVo.Plugin.Misc.BaseLinker.Logger;

namespace MelveVo.Plugin.Misc.BaseLinker.Tests;

public class BaseLinkerLogRedactorTests
{
    [Theory]
    [InlineData("bl_pass=s3cret&action=OrdersGet", "bl_pass=[REDACTED]&action=OrdersGet")]
    [InlineData("X-BLToken: s3cret", "X-BLToken: [REDACTED]")]
    [InlineData("api_token = s3cret, next", "api_token = [REDACTED], next")]
    [InlineData("<SerialNumber>s3cret</SerialNumber>", "<SerialNumber>[REDACTED]</SerialNumber>")]
    public void Redact_HidesSecretValues(string text, string kept)
    {
        var redacted = BaseLinkerLogRedactor.Redact(text);

        // Only the start is compared, while the secret must be absent from the whole output.
        Assert.StartsWith(kept, redacted);
        Assert.DoesNotContain("s3cret", redacted);
    }

    [Theory]
    [InlineData("delivery_email=jan@shop.pl&x=1", "delivery_email=j**********&x=1")]
    [InlineData("<invoice_phone>123456789</invoice_phone>", "<invoice_phone>1********</invoice_phone>")]
    [InlineData("user_login: a-very-long-customer-login", "user_login: a****************")]
    public void Redact_MasksPersonalData(string text, string expected)
    {
        Assert.Equal(expected, BaseLinkerLogRedactor.Redact(text));
    }

    [Fact]
    public void Redact_TruncatesLongText()
    {
        var text = new string('a', BaseLinkerLogRedactor.MaxLoggedLength + 5);

        // Keeps MaxLoggedLength characters and names how many were cut, here 5.
        Assert.Equal(new string('a', BaseLinkerLogRedactor.MaxLoggedLength) + "...[TRUNCATED 5 chars]",
            BaseLinkerLogRedactor.Redact(text));
    }
}
