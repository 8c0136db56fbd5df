/*
 * Describes a pack's manifest for DataContract serialization: a top-level record with a schema
 * number, pack id and entry array, each entry naming a character and its model, settings and
 * optional outfits files.
 */
using System.Runtime.Serialization;

// Declaration of an unpacked avatar pack, read as a DataContract.
namespace LocalValheimFixes.Packages
{
    [DataContract]
    internal sealed class AvatarPackManifest
    {
        /// <summary>
        /// IsRequired makes deserialization throw when the key is absent; the value itself is not
        /// range-checked here.
        /// </summary>
        [DataMember(Name = "schemaVersion", IsRequired = true)]
        public int SchemaVersion { get; set; }

        [DataMember(Name = "packId", IsRequired = true)]
        public string PackId { get; set; }

        [DataMember(Name = "avatars", IsRequired = true)]
        public AvatarPackEntry[] Avatars { get; set; }
    }

    [DataContract]
    internal sealed class AvatarPackEntry
    {
        [DataMember(Name = "character", IsRequired = true)]
        public string Character { get; set; }

        [DataMember(Name = "model", IsRequired = true)]
        public string Model { get; set; }

        [DataMember(Name = "settings", IsRequired = true)]
        public string Settings { get; set; }

        // Optional; not written when null.
        [DataMember(Name = "outfits", EmitDefaultValue = false)]
        public string Outfits { get; set; }
    }
}
