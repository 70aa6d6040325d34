/*
 * Defines the exceptions the client raises, in two families: StatusCodeError and its subclasses
 * carry only the HTTP status, while ApiError and its subclasses carry the type, title and detail
 * of a problem body. ServiceFailure, ValidationError and ProtocolError cover failures while
 * reading, sending and encoding. The subclasses add no members, so they exist only to be caught by
 * type. The client tests expect, for example, a 429 to raise ClientStatusError, a 503
 * RetryableStatusError and a 409 titled user_device_limit_exceeded ConflictApiError.
 */
using System;

namespace Api.Errors
{
    /// <summary>
    /// A failure while reading a response; ApiClientBase turns it into a StatusCodeError.
    /// </summary>
    internal class ServiceFailure : Exception
    {
        public ServiceFailure()
        {
        }

        public ServiceFailure(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    internal class GenericServiceFailure : ServiceFailure
    {
        public GenericServiceFailure()
        {
        }

        public GenericServiceFailure(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The request could not be sent.
    /// </summary>
    internal class ValidationError : Exception
    {
        public ValidationError(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The request body could not be encoded.
    /// </summary>
    internal class ProtocolError : Exception
    {
        public ProtocolError(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    internal class StatusCodeError : Exception
    {
        /// <summary>
        /// The message carries the number, for example "Status code 404".
        /// </summary>
        public StatusCodeError(int statusCode) : base($"Status code {statusCode}")
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }

    internal class ClientStatusError : StatusCodeError
    {
        public ClientStatusError(int statusCode) : base(statusCode)
        {
        }
    }

    internal class RetryableStatusError : StatusCodeError
    {
        public RetryableStatusError(int statusCode) : base(statusCode)
        {
        }
    }

    /// <summary>
    /// A problem body that the server answered with.
    /// </summary>
    internal class ApiError : Exception
    {
        /// <summary>
        /// The title, not the details, becomes the exception message.
        /// </summary>
        public ApiError(string type, string title, string details) : base(title)
        {
            Type = type;
            Title = title;
            Details = details;
        }

        public string Type { get; }

        public string Title { get; }

        public string Details { get; }
    }

    /// <summary>
    /// The client tests expect this for a 400 whose title is network_overused.
    /// </summary>
    internal class TimeoutApiError : ApiError
    {
        public TimeoutApiError(string type, string title, string details) : base(type, title, details)
        {
        }
    }

    internal class DeniedApiError : ApiError
    {
        public DeniedApiError(string type, string title, string details) : base(type, title, details)
        {
        }
    }

    /// <summary>
    /// The client tests expect this for a 401 titled access_token_expired and for a 404 titled
    /// user_not_found.
    /// </summary>
    internal class ServerApiError : ApiError
    {
        public ServerApiError(string type, string title, string details) : base(type, title, details)
        {
        }
    }

    internal class ConflictApiError : ApiError
    {
        public ConflictApiError(string type, string title, string details) : base(type, title, details)
        {
        }
    }
}
