/*
 * Two version values, each written in hex equal to its name's number, so 0x20 is 32 and 0x21 is
 * 33.
 */
namespace Quest.QP5
{
    public enum ParseInfoVersion
    {
        v32 = 0x20,
        v33 = 0x21
    }
}
