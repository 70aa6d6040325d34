using System.Runtime.Serialization;
using ElectronService.Common;

namespace Api.Client
{
    [DataContract]
    internal class VidRequest
    {
        [DataMember(Name = "vid")]
        public string Vid { get; set; }
    }

    [DataContract]
    internal class TosActionRequest
    {
        [DataMember(Name = "action")]
        public string Action { get; set; }

        [DataMember(Name = "tos_version")]
        public string TosVersion { get; set; }
    }

    /// <summary>
    /// The device profile sent, as Base64 JSON, in the x-platform header.
    /// </summary>
    [DataContract]
    internal class DeviceInfo : IDevice
    {
        [DataMember(Name = "platform")]
        public string Platform { get; set; }

        [DataMember(Name = "manufacturer")]
        public string Manufacturer { get; set; }

        [DataMember(Name = "model")]
        public string Model { get; set; }

        [DataMember(Name = "operating_system")]
        public string OperatingSystem { get; set; }

        [DataMember(Name = "os_version")]
        public string OsVersion { get; set; }
    }

    /// <summary>
    /// The answer to a ping; nothing reads a member of it.
    /// </summary>
    [DataContract]
    internal class StreamingStatus
    {
    }
}
