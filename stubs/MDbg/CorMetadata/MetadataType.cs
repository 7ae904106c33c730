// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// A type read from a module's metadata, which knows the importer it came from.
using System.Reflection;
using Microsoft.Samples.Debugging.CorMetadata.NativeApi;

namespace Microsoft.Samples.Debugging.CorMetadata
{
    public class MetadataType : TypeDelegator
    {
        internal MetadataType(System.Type type, IMetadataImport importer)
            : base(type)
        {
            Importer = importer;
        }

        public IMetadataImport Importer { get; }

        public override int MetadataToken => typeImpl.MetadataToken;

        public override string ToString() => typeImpl.ToString();
    }
}
