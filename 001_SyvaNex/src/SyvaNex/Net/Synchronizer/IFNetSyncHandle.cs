/*
 * Declares an empty public class with no members.
 */
namespace SyvaNex.Net.Synchronizer
{
    public class IFNetSyncHandle { }
}
