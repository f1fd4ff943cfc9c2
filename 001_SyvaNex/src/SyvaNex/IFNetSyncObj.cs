/*
 * Declares a disposable object contract exposing a settable unsigned Uid.
 */
namespace SyvaNex
{
    public interface IFNetSyncObj : IDisposableEx
    {
        uint Uid
        {
            get;
            set;
        }
    }
}
