/*
 * Disposable serial port contract: open it, read bytes into a buffer, set DTR and RTS, and report
 * errors as text.
 */
using System;

namespace IxriRia.DebugViewer
{
    internal interface IDebugSerialPort : IDisposable
    {
        event Action<string> Error;
        void Open();
        int Read(byte[] buffer, int offset, int count);
        bool DtrEnable { set; }
        bool RtsEnable { set; }
    }
}
