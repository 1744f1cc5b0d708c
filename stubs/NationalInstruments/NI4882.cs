// Stand-in for the NI-488.2 .NET driver (NationalInstruments.NI4882): only the members this program calls;
// there is no GPIB hardware here, so opening a device fails.
using System;

namespace NationalInstruments.NI4882
{
    /// <summary>
    /// Imitates the NI-488.2 device types, but the Device constructor and its Clear, Write,
    /// ReadByteArray and SerialPoll always throw InvalidOperationException, so no device ever
    /// opens.
    /// </summary>
    public enum TimeoutValue
    {
        None,
        T1ms,
        T10ms,
        T100ms,
        T1s,
        T10s,
        T100s,
        T1000s
    }

    [Flags]
    public enum SerialPollFlags
    {
        None = 0
    }

    public class Device : IDisposable
    {
        public Device(int boardNumber, byte primaryAddress, byte secondaryAddress)
        {
            throw NoHardware();
        }

        public bool TerminateReadOnEndOfString { get; set; }

        public TimeoutValue IOTimeout { get; set; }

        public int DefaultBufferSize { get; set; }

        public void Clear()
        {
            throw NoHardware();
        }

        public byte[] ReadByteArray(int count)
        {
            throw NoHardware();
        }

        public SerialPollFlags SerialPoll()
        {
            throw NoHardware();
        }

        public void Write(string data)
        {
            throw NoHardware();
        }

        public void Dispose()
        {
        }

        internal static Exception NoHardware()
        {
            return new InvalidOperationException("No GPIB hardware is present (NI-488.2 stand-in).");
        }
    }
}
