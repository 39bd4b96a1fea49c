/*
 * Checks update offers against a feed whose answer is fixed. Each check runs one
 * UpdateCheckService pass and gets an offer or null. The tests also compare ReleaseVersion values
 * directly.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using SysaVan.Booth.Services.Updates;

namespace SysaVan.Booth.UnitTests;

public class UpdateTests
{
    /// <summary>Answers every feed with the given JSON.</summary>
    private sealed class Feed(string json) : HttpMessageHandler, IHttpClientFactory
    {
        /// <summary>
        /// The handler is shared by every client this makes, so disposing a client must not dispose
        /// it.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
    }

    /// <summary>
    /// Runs a single check with the booth at version current against a feed that always answers
    /// with the given JSON.
    /// </summary>
    private static Task<UpdateOffer?> CheckAsync(string current, string feed) =>
        new UpdateCheckService(new Feed(feed), null!, TimeProvider.System, NullLogger<UpdateCheckService>.Instance, current)
            .CheckOnceAsync(CancellationToken.None);

    [Test]
    public async Task Feed_WithANewerVersion_IsOffered()
    {
        var offer = await CheckAsync("2.4.0", """{"version":"2.5.0","notes":["Faster prints"]}""");
        Assert.That(offer, Is.Not.Null);
        Assert.That(offer!.Version, Is.EqualTo("2.5.0"));
    }

    /// <summary>
    /// The first case is an equal version. The second is 2.10.0 against 2.9.9, which is newer only
    /// when compared by number. The third has a version that won't parse, so nothing is offered.
    /// </summary>
    [TestCase("2.4.0", "2.4.0")]
    [TestCase("2.10.0", "2.9.9")]
    [TestCase("2.4.0", "not a version")]
    public async Task Feed_NotNewer_OrUnreadable_OffersNothing(string current, string feedVersion) =>
        Assert.That(await CheckAsync(current, $$"""{"version":"{{feedVersion}}"}"""), Is.Null);

    [Test]
    public void Versions_CompareByNumber_AndAReleaseBeatsItsPreRelease()
    {
        // A literal that fails to parse throws, so a typo in the test fails loudly instead of
        // comparing a default.
        static ReleaseVersion V(string text) => ReleaseVersion.TryParse(text, out var v) ? v : throw new FormatException(text);
        Assert.Multiple(() =>
        {
            Assert.That(V("2.10.0").IsNewerThan(V("2.9.0")), Is.True);
            // The same numbers with a pre-release tag count as older, so the release is newer and
            // not the other way round.
            Assert.That(V("2.10.0").IsNewerThan(V("2.10.0-beta.1")), Is.True);
            Assert.That(V("2.10.0-beta.1").IsNewerThan(V("2.10.0")), Is.False);
        });
    }
}
