using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ElectronService.Common
{
    public static class Serializer
    {
        public static T Deserialize<T>(Stream stream)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));

            return (T)serializer.ReadObject(stream);
        }

        /// <summary>
        /// For some reason Deserialize from string doesn't work unless the string was explicitly encoded like this
        /// </summary>
        public static T Deserialize<T>(string text)
        {
            // DataContractJsonSerializer detects UTF-16 from the bytes, so Unicode encoding keeps
            // any string readable whatever characters it holds.
            using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(text)))
            {
                var serializer = new DataContractJsonSerializer(typeof(T));

                return (T)serializer.ReadObject(stream);
            }
        }

        public static void Serialize<T>(Stream stream, T value)
        {
            // Writes no "__type" hints, so the output is plain JSON; reading it back needs
            // the exact T, not a base type.
            var settings = new DataContractJsonSerializerSettings()
            {
                EmitTypeInformation = EmitTypeInformation.Never
            };

            var serializer = new DataContractJsonSerializer(typeof(T), settings);

            serializer.WriteObject(stream, value);
        }

        public static string Serialize<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                var settings = new DataContractJsonSerializerSettings()
                {
                    EmitTypeInformation = EmitTypeInformation.Never
                };

                var serializer = new DataContractJsonSerializer(typeof(T), settings);

                serializer.WriteObject(stream, value);

                var buffer = stream.ToArray();

                // The serializer writes UTF-8 by default, so the bytes are decoded with the same
                // encoding.
                return Encoding.UTF8.GetString(buffer, 0, buffer.Length);
            }
        }
    }
}
