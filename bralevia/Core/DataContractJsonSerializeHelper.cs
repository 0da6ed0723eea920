/*
 * Converts between objects and JSON bytes with DataContractJsonSerializer, which writes UTF-8.
 * DeserializeResponse returns null instead of throwing when the decoded value is a JSON null or
 * not a T, because of the as cast.
 */
using System.Linq;
using System.IO;
using System.Runtime.Serialization.Json;

namespace bralevia.Core
{
    public static class DataContractJsonSerializeHelper
    {
        public static T DeserializeResponse<T>(this byte[] rawJson) where T : class
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream(rawJson, false))
                return serializer.ReadObject(ms) as T;
        }
        
        public static byte[] SerializeRequest<T>(T data)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, data);
                return ms.ToArray();
            }
        }
    }
}
