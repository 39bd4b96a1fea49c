/*
 * Checks that log output is masked before it is written. A Serilog event that carries a phone and
 * an email is rendered by ScrubbingTextFormatter. LogScrubber.ScrubString is then run on one case
 * for each pattern it masks.
 */
using Serilog.Events;
using Serilog.Parsing;
using SysaVan.Booth.Services.Logging;

namespace SysaVan.Booth.UnitTests;

public class LogTests
{
    [Test]
    public void LogLine_IsWrittenWithoutPhonesOrEmails()
    {
        // The Phone and Email tokens take their values from the properties below, so the rendered
        // line would hold both raw values unless the formatter masks them.
        var template = new MessageTemplateParser().Parse("SMS to {Phone} and mail to {Email}");
        var line = new LogEvent(DateTimeOffset.UtcNow, LogEventLevel.Information, null, template,
        [
            new LogEventProperty("Phone", new ScalarValue("+15551234567")),
            new LogEventProperty("Email", new ScalarValue("guest@example.com")),
        ]);
        using var output = new StringWriter();
        ScrubbingTextFormatter.Default().Format(line, output);

        Assert.That(output.ToString(), Does.Not.Contain("5551234567").And.Not.Contain("guest@").And.Contain("g***@example.com"));
    }

    /// <summary>
    /// The eight-digit order number is left as it is. The signed URL loses its whole query, and the
    /// phone number inside that query goes with it.
    /// </summary>
    [TestCase("call (555) 123-4567 now", "call (***) ***-**67 now")]
    [TestCase("to +447911123456", "to +**********56")]
    [TestCase("ab@example.com", "a*@example.com")]
    [TestCase("order 12345678 shipped", "order 12345678 shipped")]
    [TestCase("https://s3.example/a.jpg?X-Amz-Signature=abc&x=+15551234567", "https://s3.example/a.jpg?[signed]")]
    public void Scrubber_MasksEachPattern(string text, string scrubbed) =>
        Assert.That(LogScrubber.ScrubString(text), Is.EqualTo(scrubbed));
}
