/*
 * Runs a real session against a stub HTTP handler that answers every request with 404 and a JSON
 * message. The stub records each path it is asked for. The test then checks that activation fails
 * while the trial and the refusal message stay visible through the session.
 */
using System.Net;
using System.Text;
using Ixnotor.Core.Licensing;
using Ixnotor.Platform.Licensing;
using Ixnotor.Platform.Session;
using Xunit;

namespace Ixnotor.Tests.Platform;

// The licence server refusing: the session stays unlicensed in its trial and says why.
public sealed class LicenseTests : IDisposable
{
    /// <summary>
    /// A fresh data folder, so the trial starts on this run.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("ixnotor-license-").FullName;

    public void Dispose() => Directory.Delete(_data, recursive: true);

    // The licence dialog's own message: "activated", or "activation failed: " and the server's words.
    private static string Message(Exception? error) =>
        error is null ? "许可证已激活。" : "许可证激活失败：" + error.Message;

    [Fact]
    public async Task A_refused_key_leaves_the_trial_running_with_the_servers_message()
    {
        var handler = new Refusing();
        // The handler goes into the licence service, so the session's activation calls reach the
        // stub.
        using var session = new IxnotorSession(new SessionPaths(_data, SessionTests.Presets),
            licenses: new DodoLicenseService(new HttpClient(handler)));

        // A blank key is rejected before any request is sent.
        Assert.False(await session.ActivateAsync("  ", Message));
        Assert.Empty(handler.Requests);

        Assert.False(await session.ActivateAsync("IXN-0000-0000-DEAD", Message));

        // The real key makes exactly one call, to the activation endpoint.
        Assert.EndsWith("licenses/activate", Assert.Single(handler.Requests));
        Assert.False(session.IsLicensed);
        Assert.True(session.IsTrialRunning);
        // The failed activation leaves the full fourteen trial days.
        Assert.Equal(14, session.TrialDaysRemaining);
        Assert.Equal(LicenseStatus.Invalid, session.License.Status);
        // The server's JSON message is passed as the exception's message to the callback, and the
        // callback's text is stored.
        Assert.Equal("许可证激活失败：license key not found", session.License.Message);
        // No key is shown after a refused activation.
        Assert.Null(session.LicenseKeyDisplay);
    }

    private sealed class Refusing : HttpMessageHandler
    {
        public List<string> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The path is recorded before the refusal is sent back, so the test can count
            // requests.
            Requests.Add(request.RequestUri!.AbsolutePath);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound)
            {
                Content = new StringContent("""{"message":"license key not found"}""", Encoding.UTF8, "application/json")
            });
        }
    }
}
