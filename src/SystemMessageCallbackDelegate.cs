/*
 * Callback signature taking a message, its caption and an integer type code, and returning
 * nothing.
 */
namespace Quest.QP5
{
    public delegate void SystemMessageCallbackDelegate(string msg, string caption, int type);
}
