/*
 * Sends HTTP requests through an HttpClient supplied by the derived class and turns every failure
 * into a typed exception. Callers pass a builder that fills in the request; Send transmits it,
 * ProcessResponse checks it, and only a success status lets the generic overload decode the body
 * with the shared Serializer. Error mapping runs in two stages: status codes first, then a
 * problem-details body whose Title picks the exception type.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Api.Core;
using Api.Errors;
using ElectronService.Common;

namespace Api.Client
{
    internal abstract partial class ApiClientBase 
    {
        /// <summary>
        /// Every request in this class goes through this client, so its base address and default
        /// headers apply to all of them.
        /// </summary>
        protected abstract HttpClient HttpClient { get; }

        /// <summary>
        /// Builds a new DeviceInfo on each read by querying the ClientEnvironment singleton;
        /// nothing is cached here.
        /// </summary>
        protected DeviceInfo Profile 
        {
            get
            {
                return new DeviceInfo {
                    Platform = ClientEnvironment.GetInstance().Platform(),
                    Manufacturer = ClientEnvironment.GetInstance().Manufacturer(),
                    Model = ClientEnvironment.GetInstance().Model(),
                    OperatingSystem = ClientEnvironment.GetInstance().OperatingSystem(),
                    OsVersion = ClientEnvironment.GetInstance().OsVersion()
                };
            }
        }

        /// <summary>
        /// The builder runs before sending so it can attach content and headers; request and
        /// response are disposed on return, and a successful body is ignored.
        /// </summary>
        protected async Task SendRequestAsync(HttpMethod method, string url, CancellationToken cancellationToken, Action<HttpRequestMessage> builder)
        {
            using(HttpRequestMessage requestMessage = new HttpRequestMessage(method, url))
            {
                builder(requestMessage);
                using(HttpResponseMessage responseMessage = await Send(requestMessage, cancellationToken))
                {
                    await ProcessResponse(responseMessage);
                }
            }
        }

        /// <summary>
        /// As SendRequestAsync, then the body of a successful response is decoded as T.
        /// </summary>
        protected async Task<T> SendRequestAsync<T>(HttpMethod method, string url, CancellationToken cancellationToken, Action<HttpRequestMessage> builder)
        {
            using(HttpRequestMessage requestMessage = new HttpRequestMessage(method, url))
            {
                builder(requestMessage);
                using(HttpResponseMessage responseMessage = await Send(requestMessage, cancellationToken))
                {
                    await ProcessResponse(responseMessage);
                    return await Decode<T>(responseMessage.Content);
                }
            }
        }

        /// <summary>
        /// Only HttpRequestException is rewrapped as ValidationError; cancellation and timeout
        /// exceptions from SendAsync propagate unchanged.
        /// </summary>
        private async Task<HttpResponseMessage> Send(HttpRequestMessage requestMessage, CancellationToken cancellationToken)
        {
            try 
            {
                return await HttpClient.SendAsync(requestMessage, cancellationToken);
            }
            catch (HttpRequestException e) 
            {
                throw new ValidationError("Send failed", e);
            }
        }

        /// <summary>
        /// Throws for three status cases and returns otherwise, leaving ParseError to read the
        /// body. Example: 429 gives ClientStatusError, 503 gives RetryableStatusError because it is
        /// tested before the 5xx range, 502 gives StatusCodeError, and 404 falls through.
        /// </summary>
        private void DecodeErrorResponse(HttpResponseMessage responseMessage)
        {
            int statusCode = (int)responseMessage.StatusCode;
            if (statusCode == (int)HttpStatusCode.TooManyRequests)
            {
                throw new ClientStatusError(statusCode);
            } else if (statusCode == (int)HttpStatusCode.ServiceUnavailable) {
                throw new RetryableStatusError(statusCode);
            } else if (statusCode >= 500 && statusCode <= 599) {
                throw new StatusCodeError(statusCode);
            }
        }

        /// <summary>
        /// Serialization errors surface as ProtocolError inside the request builder, before
        /// anything is sent.
        /// </summary>
        protected HttpContent CreateJsonContent<T>(T value) {
            try {
                return new StringContent(Serializer.Serialize(value)) {
                    Headers = { 
                        ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") 
                    }
                };
            } catch (Exception e) {
                throw new ProtocolError("Encode failed", e);
            }
        }
        
        /// <summary>
        /// The whole body is read as a string first, and a failure in reading or decoding becomes
        /// GenericServiceFailure. With T as string the body still goes through the serializer
        /// rather than being returned as raw text.
        /// </summary>
        private async Task<T> Decode<T>(HttpContent content) {
            try {
                return Serializer.Deserialize<T>(await content.ReadAsStringAsync());
            } catch (Exception e) {
                throw new GenericServiceFailure("Decode failed", e);
            }

        }

        /// <summary>
        /// Returns only for success statuses; otherwise it always throws, since ParseError never
        /// returns normally.
        /// </summary>
        private async Task ProcessResponse(HttpResponseMessage responseMessage) 
        {
            if (!responseMessage.IsSuccessStatusCode) 
            {
                try 
                {
                    DecodeErrorResponse(responseMessage);
                    await ParseError(responseMessage);
                } catch (ServiceFailure) 
                {
                    // A ServiceFailure from either step is replaced with StatusCodeError carrying
                    // the response's status code; other exception types pass through.
                    throw new StatusCodeError((int)responseMessage.StatusCode);
                }
            }
        }

        /// <summary>
        /// A null decode result gives GenericServiceFailure; otherwise Title selects the type, so
        /// "bad_ip" yields DeniedApiError and any unlisted title yields the base ApiError, each
        /// carrying Type, Title and Details.
        /// </summary>
        private async Task ParseError(HttpResponseMessage responseMessage)
        {
            ProblemDetails problem = await Decode<ProblemDetails>(responseMessage.Content);
            if (problem == null)
            {
                throw new GenericServiceFailure();
            }
            if (problem.Title == "network_overused")
            {
                throw new TimeoutApiError(problem.Type, problem.Title, problem.Details);
            }
            if (problem.Title == "bad_ip")
            {
                throw new DeniedApiError(problem.Type, problem.Title, problem.Details);
            }
            if (problem.Title == "access_token_expired" || problem.Title == "user_not_found")
            {
                throw new ServerApiError(problem.Type, problem.Title, problem.Details);
            }
            if (problem.Title == "user_device_limit_exceeded")
            {
                throw new ConflictApiError(problem.Type, problem.Title, problem.Details);
            }
            throw new ApiError(problem.Type, problem.Title, problem.Details);
        }
        
        public abstract Task PingAsync(string ping_key, CancellationToken cancellationToken);
        public abstract Task AcceptTosAsync(string vid, string tosVersion, CancellationToken cancellationToken);
        public abstract Task<string> GetTextAsync(string url, CancellationToken cancellationToken);
        public abstract Task<string> GetTextWithTokenAsync(string url, string token, CancellationToken cancellationToken);
    }
}
