/*
 * Lists sixteen numeric kinds: unsigned and signed at 8, 16, 32 and 64 bits, each in a plain and a
 * Fixed form.
 */
namespace PriraRen.Parameters
{
    public enum NumericParameterType
    {
        Unsigned8Bit,
        Unsigned16Bit,
        Unsigned32Bit,
        Unsigned64Bit,
        Signed8Bit,
        Signed16Bit,
        Signed32Bit,
        Signed64Bit,
        UnsignedFixed8Bit,
        UnsignedFixed16Bit,
        UnsignedFixed32Bit,
        UnsignedFixed64Bit,
        SignedFixed8Bit,
        SignedFixed16Bit,
        SignedFixed32Bit,
        SignedFixed64Bit,
    }
}
