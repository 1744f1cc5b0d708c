// Stand-in for the NI-VISA .NET driver (NationalInstruments.VisaNS): only the members this program calls;
// there is no VISA hardware here, so opening a resource fails.
using System;

namespace NationalInstruments.VisaNS
{
    public class ResourceManager
    {
        private static readonly ResourceManager local = new ResourceManager();

        public static ResourceManager GetLocalManager()
        {
            return local;
        }

        public Session Open(string resourceName)
        {
            throw new InvalidOperationException("No VISA hardware is present: cannot open " + resourceName + " (NI-VISA stand-in).");
        }
    }

    public abstract class Session
    {
    }

    public class MessageBasedSession : Session
    {
        public bool SynchronizeCallbacks { get; set; }

        public int DefaultBufferSize { get; set; }

        public void Clear()
        {
            throw NoHardware();
        }

        public void Write(string data)
        {
            throw NoHardware();
        }

        public byte[] ReadByteArray(int count)
        {
            throw NoHardware();
        }

        private static Exception NoHardware()
        {
            return new InvalidOperationException("No VISA hardware is present (NI-VISA stand-in).");
        }
    }
}
