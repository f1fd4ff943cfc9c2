/*
 * Declares an event-dispatcher contract keyed by enum values, whose handlers take an FEventParams,
 * with options for one-time use and a byte level, removal at three scopes, and sync and async
 * dispatch; plus a pooled, disposable params contract carrying a block flag.
 */
using System;

namespace SyvaNex
{
    public interface IFEvent : IDisposableEx
    {
        void AddEvent(Enum type, Callback<FEventParams> handler, bool isUseOnce = false, byte level = 0);
        int RemoveEvent(Enum type, Callback<FEventParams> handler);
        int RemoveEvent(Enum type);
        int RemoveEvent();
        FEventParams DispatchEvent(Enum type, FEventParams args);
        FEventParams DispatchAsyncEvent(Enum type, FEventParams args);
        bool ContainEvent(Enum type, Callback<FEventParams> handler);
        bool ContainEvent(Enum type);
    }

    //event params tools
    public interface IFEventParams : IObjPoolInst
    {
        bool IsBlockEvent { get; set; }
    }
}
