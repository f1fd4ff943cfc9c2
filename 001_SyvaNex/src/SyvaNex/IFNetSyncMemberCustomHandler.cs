/*
 * Declares a contract that supplies an object to send and accepts a received one.
 */
namespace SyvaNex
{
    public interface IFNetSyncMemberCustomHandler
    {
        object GetSendDataObj();
        void OnReceiveHandleDataObj(object obj);
    }
}
