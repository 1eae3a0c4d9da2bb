/*
 * Item value kinds whose codes are not contiguous (0 to 4, then 11 to 13); TypeUnknown is zero, so
 * a default-initialized field reads as unknown.
 */
namespace Quest.QP5
{
    public enum PiItemValueType
    {
        TypeAttribute = 11,
        TypeBool = 3,
        TypeElement = 12,
        TypeFloat = 2,
        TypeInt = 1,
        TypeText = 4,
        TypeUnknown = 0,
        TypeXPathRoot = 13
    }
}
