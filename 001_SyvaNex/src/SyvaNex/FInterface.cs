/*
 * Declares two IDisposable extensions: one exposes disposal state, the other adds an OnAwake
 * method.
 */
using System;

namespace SyvaNex
{
    //any disposeable class interface
    public interface IDisposableEx : IDisposable
    {
        bool IsDisposed { get; }
    }

    public interface IObjPoolInst : IDisposable
    {
        void OnAwake();
    }
}
