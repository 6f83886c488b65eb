/*
 * Declares a generic delegate whose single argument is an out parameter and which returns a
 * result.
 */
namespace Ixvera.ctlrsvc.Persist.Utility
{
    public delegate TResult FuncO<TOut, out TResult>(out TOut arg);
}
