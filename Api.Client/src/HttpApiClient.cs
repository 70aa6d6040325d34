/*
 * Implements the API calls over one HttpClient set up once in the constructor with a base address,
 * a one-minute timeout and default headers. Each call names a method and path and hands the base
 * class a builder that adds a JSON body or per-request identity headers.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ElectronService.Common;

namespace Api.Client
{
    /*
     * API Version: v1
     */
    internal partial class HttpApiClient : ApiClientBase
    {
        private readonly HttpClient _httpClient = new HttpClient();
        private readonly TimeSpan _timeout = TimeSpan.FromMinutes(1);

        public HttpApiClient()
        {
            // Relative paths such as api/v1/ping resolve against this base address, while
            // GetTextAsync callers may also pass absolute URLs.
            _httpClient.BaseAddress = new Uri(ApiConfig.api_base_url());
            _httpClient.Timeout = _timeout;
            // The User-Agent gets two entries: the platform name with this assembly's version,
            // then a parenthesized comment describing the OS and runtime.
            _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(ApiConfig.platform_name(), Assembly.GetExecutingAssembly().GetName().Version.ToString()));
            _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue($"({RuntimeInformation.OSDescription}; {RuntimeInformation.FrameworkDescription})"));
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            _httpClient.DefaultRequestHeaders.Add("X-Api-Request","true");
        }

        protected override HttpClient HttpClient
        {
            get { return _httpClient; }
        }

        /// <summary>
        /// The token goes into x-uid unchanged, while the device info is serialized to JSON,
        /// encoded as UTF-8 and Base64 encoded into x-platform.
        /// </summary>
        private void PatchRequestHeaders(HttpRequestMessage requestMessage, string uid, DeviceInfo info)
        {
            string json = Serializer.Serialize(info);
            string base64Info = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
            requestMessage.Headers.Add("x-uid", uid);
            requestMessage.Headers.Add("x-platform", base64Info);
        }

        public override Task PingAsync(string ping_key, CancellationToken cancellationToken)
        {
            VidRequest query = new VidRequest { Vid = ping_key };
            // The reply is decoded as StreamingStatus but not returned, so an undecodable body
            // still fails the ping.
            return SendRequestAsync<StreamingStatus>(HttpMethod.Post, $"api/v1/ping", cancellationToken, 
                requestMessage => { requestMessage.Content = CreateJsonContent(query); });
        }

        public override Task AcceptTosAsync(string vid, string tosVersion, CancellationToken cancellationToken)
        {
            // The action is always "accepted".
            TosActionRequest query = new TosActionRequest { Action = "accepted", TosVersion = tosVersion };
            return SendRequestAsync(HttpMethod.Post, $"api/v1/vids/{vid}/tos/actions", cancellationToken,
                requestMessage => 
                {
                    requestMessage.Content = CreateJsonContent(query);
                });
        }

        public override Task<string> GetTextAsync(string url, CancellationToken cancellationToken)
        {
            // The builder adds nothing, so only the client's default headers go out.
            return SendRequestAsync<string>(HttpMethod.Get, url, cancellationToken, requestMessage => { });
        }

        public override Task<string> GetTextWithTokenAsync(string url, string token, CancellationToken cancellationToken)
        {
            // Profile is read when the builder runs, so each request carries device info gathered
            // at that moment.
            return SendRequestAsync<string>(HttpMethod.Get, url, cancellationToken,
                requestMessage => PatchRequestHeaders(requestMessage, token, Profile));
        }
    }
}
