using System.IO;
using System.Text;
using Newtonsoft.Json;
using QuaveRen.Server.Storage;

namespace QuaveRen.Server.Serialization
{
    /// <summary>
    /// Reads and writes the content of a shared schedule template: the template data as JSON.
    /// </summary>
    public static class SharedPolicyTemplateDataSerializer
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        public static SharedPolicyTemplateData Deserialize(Stream stream)
        {
            using (var reader = new StreamReader(stream, Utf8, true, 1024, true))
            {
                return (SharedPolicyTemplateData)JsonSerializer.CreateDefault().Deserialize(reader, typeof(SharedPolicyTemplateData));
            }
        }

        /// <summary>
        /// Writes the data to the stream, which stays open.
        /// </summary>
        public static void Serialize(SharedPolicyTemplateData data, Stream stream)
        {
            using (var writer = new StreamWriter(stream, Utf8, 1024, true))
            {
                JsonSerializer.CreateDefault().Serialize(writer, data);
            }
        }
    }
}
