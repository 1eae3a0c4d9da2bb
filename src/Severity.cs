/*
 * Severity levels numbered Error 1, Warning 2, Info 3, with None as zero and therefore the default
 * value.
 */
namespace Quest.QP5
{
    public enum Severity
    {
        Error = 1,
        Info = 3,
        None = 0,
        Warning = 2
    }
}
