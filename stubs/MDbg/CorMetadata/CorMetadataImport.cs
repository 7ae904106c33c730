// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// The metadata of a module: its types come from reflection, its raw tables from Mono.Cecil.
using System.IO;
using System.Text;
using Microsoft.Samples.Debugging.CorDebug;
using Microsoft.Samples.Debugging.CorMetadata.NativeApi;
using Mono.Cecil;

namespace Microsoft.Samples.Debugging.CorMetadata
{
    public class CorMetadataImport : IMetadataImport
    {
        private readonly CorModule module;
        private ModuleDefinition definition;

        internal CorMetadataImport(CorModule module)
        {
            this.module = module;
        }

        /// <summary>
        /// Gets the object that reads the metadata tables.
        /// </summary>
        public object RawCOMObject => this;

        private ModuleDefinition Definition
        {
            get
            {
                lock (this)
                {
                    return definition ?? (definition = module.Image != null
                        ? ModuleDefinition.ReadModule(new MemoryStream(module.Image))
                        : ModuleDefinition.ReadModule(module.Assembly.Location));
                }
            }
        }

        public System.Type GetType(int token)
        {
            return new MetadataType(module.Assembly.ManifestModule.ResolveType(token), this);
        }

        void IMetadataImport.GetTypeDefProps(int typeDef, StringBuilder typeName, int typeNameLength, out int typeNameRequired, out System.Reflection.TypeAttributes flags, out int extends)
        {
            var type = (TypeDefinition)Definition.LookupToken(typeDef);
            // Cecil's FullName includes the namespace and, for a nested type, its enclosing types
            // as Outer/Inner; GetTypeDefProps of the metadata API gives a nested type's own name
            // only.
            Write(type.FullName, typeName, typeNameLength, out typeNameRequired);
            flags = (System.Reflection.TypeAttributes)type.Attributes;
            extends = type.BaseType?.MetadataToken.ToInt32() ?? 0;
        }

        void IMetadataImport.GetTypeRefProps(int typeRef, out int resolutionScope, StringBuilder typeName, int typeNameLength, out int typeNameRequired)
        {
            var type = (TypeReference)Definition.LookupToken(typeRef);
            resolutionScope = type.Scope.MetadataToken.ToInt32();
            Write(type.FullName, typeName, typeNameLength, out typeNameRequired);
        }

        private static void Write(string value, StringBuilder buffer, int length, out int required)
        {
            required = value.Length + 1;
            if (buffer != null && length > 0)
            {
                buffer.Append(value, 0, System.Math.Min(value.Length, length - 1));
            }
        }
    }
}
