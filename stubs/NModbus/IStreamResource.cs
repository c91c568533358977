// Stand-in for the NModbus package (not served by the registry): the stream that an RTU master
// talks through. Written from the members that src/Codes/SerialPortAdapter.cs implements.
using System;

namespace NModbus.IO
{
    /// <summary>
    /// A byte stream (here a serial port) that the RTU master writes requests to and reads
    /// replies from. Read returns 0 when nothing arrived within ReadTimeout.
    /// </summary>
    public interface IStreamResource : IDisposable
    {
        int InfiniteTimeout { get; }

        int ReadTimeout { get; set; }

        int WriteTimeout { get; set; }

        void DiscardInBuffer();

        int Read(byte[] buffer, int offset, int count);

        void Write(byte[] buffer, int offset, int count);
    }
}
