/*
 * Turns a JSON package manifest into a Manifest object through its data contract. LoadFromString
 * encodes the text as UTF-8 and reads it with DataContractJsonSerializer. It throws rather than
 * returning null, so a caller gets either an object or an exception.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace melritec
{
    [DataContract]
    public sealed class Manifest
    {
        [DataMember(Name = "version")] public string Version { get; set; } = "";
        [DataMember(Name = "zipUrl")] public string ZipUrl { get; set; } = "";
        [DataMember(Name = "sha256")] public string Sha256 { get; set; } = "";
        /// <summary>Expected package size in bytes. 0 = unknown (skip the size check).</summary>
        [DataMember(Name = "size")] public long Size { get; set; } = 0;
        [DataMember(Name = "releaseDate")] public string ReleaseDate { get; set; } = "";
    }

    public static class ManifestLoader
    {
        public static Manifest LoadFromString(string json)
        {
            // Null, empty or whitespace-only text such as "  " fails with InvalidDataException
            // before any parsing.
            if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException("Empty manifest.");
            var ser = new DataContractJsonSerializer(typeof(Manifest));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                // The as-cast yields null when the serializer produces nothing usable, and that
                // case is raised instead of returned.
                var manifest = ser.ReadObject(ms) as Manifest;
                if (manifest == null) throw new SerializationException("Failed to parse manifest.");
                return manifest;
            }
        }
    }
}
