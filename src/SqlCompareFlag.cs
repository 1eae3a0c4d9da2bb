/*
 * A single comparison option, IgnoreComments, valued 1; zero matches no named member here.
 */
namespace Quest.QP5
{
    public enum SqlCompareFlag
    {
        IgnoreComments = 1
    }
}
