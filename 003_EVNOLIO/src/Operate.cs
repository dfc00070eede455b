/*
 * Declares the handler signature taking a sender object and OperateEventArgs.
 */
namespace EVNOLIO
{
    public delegate void OperateEventHandler(object sender, OperateEventArgs e);
}
