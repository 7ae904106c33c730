// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// The metadata reader's calls that the debugger makes.
using System.Reflection;
using System.Text;

namespace Microsoft.Samples.Debugging.CorMetadata.NativeApi
{
    public interface IMetadataImport
    {
        void GetTypeDefProps(int typeDef, StringBuilder typeName, int typeNameLength, out int typeNameRequired, out TypeAttributes flags, out int extends);

        void GetTypeRefProps(int typeRef, out int resolutionScope, StringBuilder typeName, int typeNameLength, out int typeNameRequired);
    }
}
