// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// A metadata token: its table in the high byte, its row in the rest.
namespace Microsoft.Samples.Debugging.CorMetadata
{
    public enum MetadataTokenType
    {
        mdtModule = 0x00000000,
        mdtTypeRef = 0x01000000,
        mdtTypeDef = 0x02000000
    }

    public struct MetadataToken
    {
        public MetadataToken(int value)
        {
            Value = value;
        }

        public int Value { get; }

        public int Index => Value & 0x00FFFFFF;

        public static explicit operator int(MetadataToken token) => token.Value;

        public bool IsOfType(MetadataTokenType type) => (Value & unchecked((int)0xFF000000)) == (int)type;
    }
}
