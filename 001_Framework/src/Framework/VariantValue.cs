using System.Runtime.InteropServices;

namespace Framework
{
    /// <summary>Valor do VariantTable: long, int e float dividem os mesmos bytes; objeto a parte.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct VariantValue
    {
        [FieldOffset(0)] public long lValue;
        [FieldOffset(0)] public int iValue;
        [FieldOffset(0)] public float fValue;
        [FieldOffset(8)] public object oValue;
    }
}
