// Stand-in for the QCM200 crystal microbalance as MelroTor's QCMInstrument and QCMFreeRun drive it
// over ECTCPLink. Commands are single letters, with or without a CR, and may arrive back to back
// ("FR", "P1P?"): I (identity), P<n> (gate index 0/1/2 = 0.1 s/1 s/10 s), P? (gate index), F
// (frequency, Hz), R (resistance, Ohm), B (status byte). Replies end in CR LF.
// The crystal sits near 5 MHz; F and R drift slowly with the clock and refresh once per gate time.
using System;

namespace Devices
{
    internal sealed class Qcm200 : Device
    {
        private static readonly double[] GateSeconds = { 0.1, 1.0, 10.0 };
        private int _gate = 1;

        public override string Name
        {
            get { return "qcm200"; }
        }

        public override void Serve(Connection c)
        {
            while (c.Receive(50))
            {
                while (Next(c))
                {
                }
            }
        }

        /// <summary>Answers the next command in the input; false when it is empty or incomplete.</summary>
        private bool Next(Connection c)
        {
            while (c.Input.Count > 0 && (c.Input[0] == 13 || c.Input[0] == 10 || c.Input[0] == ' ' || c.Input[0] == ';'))
            {
                c.Input.RemoveAt(0);
            }
            if (c.Input.Count == 0)
            {
                return false;
            }
            char command = char.ToUpperInvariant((char)c.Input[0]);
            if (command == 'P' && c.Input.Count < 2)
            {
                return false;
            }
            int used = 1;
            switch (command)
            {
                case 'I':
                    c.SendLine("QCM200");
                    break;
                case 'F':
                    c.SendLine(Reading(true));
                    break;
                case 'R':
                    c.SendLine(Reading(false));
                    break;
                case 'B':
                    c.SendLine("0");
                    break;
                case 'P':
                    char arg = (char)c.Input[1];
                    if (arg == '?')
                    {
                        c.SendLine(_gate.ToString());
                        used = 2;
                    }
                    else if (arg >= '0' && arg <= '2')
                    {
                        _gate = arg - '0';
                        used = 2;
                    }
                    break;
            }
            if (Program.Verbose)
            {
                Console.WriteLine("qcm200 < {0}", used == 2 ? command.ToString() + (char)c.Input[1] : command.ToString());
            }
            c.Input.RemoveRange(0, used);
            return true;
        }

        /// <summary>The value counted over the last finished gate: F falls slowly as mass loads, R creeps up.</summary>
        private string Reading(bool frequency)
        {
            double gate = GateSeconds[_gate];
            double t = Math.Floor(Program.Now / gate) * gate;
            double value = frequency
                ? 4999850.0 - 0.02 * t + 3.0 * Math.Sin(2 * Math.PI * t / 300.0)
                : 350.0 + 0.005 * t + 2.0 * Math.Sin(2 * Math.PI * t / 450.0);
            return value.ToString(frequency ? "F" + (_gate + 1) : "F2", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
