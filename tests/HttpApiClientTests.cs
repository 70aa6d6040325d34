/*
 * Checks what HttpApiClient sends and how it turns answers into results or errors. Each test
 * primes the shared LoopbackServer with Respond, calls the client, then inspects the server's
 * Request and RequestBody. The server remembers only the last request, so these tests depend on
 * xUnit running the tests of one class one after another, which is its default.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Api.Client;
using Api.Errors;
using ElectronService.Common;
using Xunit;

namespace Tests
{
    public class HttpApiClientTests
    {
        /// <summary>
        /// Field initializers run in textual order, so this sets API_BASE_URL before the client
        /// below is created or used.
        /// </summary>
        private readonly LoopbackServer server = LoopbackServer.Instance;
        private readonly HttpApiClient client = new HttpApiClient();

        [Fact]
        public async Task PingPostsTheVid()
        {
            server.Respond(200, "{}");
            await client.PingAsync("v1", CancellationToken.None);

            Assert.Equal("POST /api/v1/ping", $"{server.Request.HttpMethod} {server.Request.Url.AbsolutePath}");
            // The body is the VidRequest contract, with the key named by its DataMember.
            Assert.Equal("{\"vid\":\"v1\"}", server.RequestBody);
        }

        [Fact]
        public async Task AcceptTosPostsTheAcceptedVersion()
        {
            server.Respond(204, "");
            await client.AcceptTosAsync("v1", "2.0", CancellationToken.None);

            Assert.Equal("POST /api/v1/vids/v1/tos/actions", $"{server.Request.HttpMethod} {server.Request.Url.AbsolutePath}");
            // The action is always "accepted", and the version is passed through unchanged.
            Assert.Equal("{\"action\":\"accepted\",\"tos_version\":\"2.0\"}", server.RequestBody);
        }

        [Fact]
        public async Task GetTextReturnsTheAnswersString()
        {
            // The answer is a JSON string literal holding a non-ASCII letter, so the client must
            // decode both the JSON and UTF-8.
            server.Respond(200, "\"2.0 ü\"");

            Assert.Equal("2.0 ü", await client.GetTextAsync("api/v1/vids/v1/tos", CancellationToken.None));
            Assert.Equal("GET /api/v1/vids/v1/tos", $"{server.Request.HttpMethod} {server.Request.Url.AbsolutePath}");
        }

        [Fact]
        public async Task GetTextWithTokenSendsTheUidAndThisDevice()
        {
            server.Respond(200, "\"ok\"");

            Assert.Equal("ok", await client.GetTextWithTokenAsync("api/v1/device", "u1", CancellationToken.None));
            Assert.Equal("u1", server.Request.Headers["x-uid"]);
            // x-platform carries the Base64 of the DeviceInfo JSON in UTF-8; this reverses both
            // steps.
            string json = Encoding.UTF8.GetString(Convert.FromBase64String(server.Request.Headers["x-platform"]));
            DeviceInfo device = Serializer.Deserialize<DeviceInfo>(json);
            // The reported platform name must match the OS the tests run on.
            Assert.True(OperatingSystem.IsOSPlatform(device.Platform));
            Assert.Equal(Environment.OSVersion.Version.ToString(), device.OsVersion);
        }

        /// <summary>
        /// Status-only errors come from a 429 even when it has a title, and from a 503 or a 500
        /// with an empty body. A body of "null" or text that is not JSON falls back to
        /// StatusCodeError with the status. A titled problem body picks an ApiError subclass by
        /// status and title, and a 400 with an unknown title gives a plain ApiError.
        /// </summary>
        [Theory]
        [InlineData(429, "{\"title\":\"bad_ip\"}", typeof(ClientStatusError), "429")]
        [InlineData(503, "{}", typeof(RetryableStatusError), "503")]
        [InlineData(500, "{}", typeof(StatusCodeError), "500")]
        [InlineData(400, "{\"type\":\"about:blank\",\"title\":\"network_overused\",\"detail\":\"wait\"}", typeof(TimeoutApiError), "about:blank network_overused wait")]
        [InlineData(403, "{\"title\":\"bad_ip\"}", typeof(DeniedApiError), "bad_ip")]
        [InlineData(401, "{\"title\":\"access_token_expired\"}", typeof(ServerApiError), "access_token_expired")]
        [InlineData(404, "{\"title\":\"user_not_found\"}", typeof(ServerApiError), "user_not_found")]
        [InlineData(409, "{\"title\":\"user_device_limit_exceeded\"}", typeof(ConflictApiError), "user_device_limit_exceeded")]
        [InlineData(400, "{\"title\":\"something_else\"}", typeof(ApiError), "something_else")]
        [InlineData(404, "null", typeof(StatusCodeError), "404")]
        [InlineData(400, "not json", typeof(StatusCodeError), "400")]
        public async Task FailedAnswersBecomeTypedErrors(int statusCode, string body, Type expected, string what)
        {
            server.Respond(statusCode, body);
            Exception error = await Record.ExceptionAsync(() => client.GetTextAsync("api/v1/x", CancellationToken.None));

            Assert.IsType(expected, error);
            // For an ApiError the expected text joins type, title and details with spaces and
            // trims it; with only a title, as in 403 bad_ip, the null type and details interpolate
            // as empty, so " bad_ip " trims to "bad_ip".
            Assert.Equal(what, error is ApiError api ? $"{api.Type} {api.Title} {api.Details}".Trim() : ((StatusCodeError)error).StatusCode.ToString());
        }

        [Fact]
        public async Task ASendThatFailsIsAValidationError()
        {
            // The absolute URL replaces the base, and nothing listens on that port, so the send
            // itself fails.
            await Assert.ThrowsAsync<ValidationError>(() => client.GetTextAsync($"http://127.0.0.1:{LoopbackServer.FreePort()}/", CancellationToken.None));
        }
    }
}
