/*
 * Holds the three fields of a failed response's problem body; the JSON key "detail" maps to the
 * Details property.
 */
using System.Runtime.Serialization;

namespace Api.Core
{
    /// <summary>
    /// An RFC 7807 problem body.
    /// </summary>
    [DataContract]
    internal class ProblemDetails
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "detail")]
        public string Details { get; set; }
    }
}
