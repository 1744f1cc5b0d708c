// Stand-in for the SR780 analyzer as ZenteNia's SR780Instrument and SR780Sweep drive it over
// ECTCPLink. Commands end in CR or LF (several may share a line, split by ';'), arguments are split
// by commas; replies end in CR LF. Setup and sweep commands are stored and their queries answer
// them. STRT starts the swept sine programmed by SSTR/SSTP (Hz), SNPS (points) and SSTY (0 linear,
// 1 logarithmic); SSFR? counts the points finished so far; DSPY? 0,i gives re,im of the load, a
// 1 kOhm resistor in series with 1 uF, at the i-th frequency once that point is finished.
using System;

namespace Devices
{
    internal sealed class Sr780 : Device
    {
        private const double Resistance = 1000.0, Capacitance = 1e-6;

        // Per-point settle and integration, the larger of time and cycles (SR780Sweep's defaults).
        private const double SettleTime = 0.0078125, SettleCycles = 1, IntegrationTime = 0.015625, IntegrationCycles = 10;

        private double _sweepStart = -1;

        public override string Name
        {
            get { return "sr780"; }
        }

        public override void Serve(Connection c)
        {
            while (c.Receive(50))
            {
                string line;
                while ((line = c.TakeLine()) != null)
                {
                    if (Program.Verbose && line.Trim().Length > 0)
                    {
                        Console.WriteLine("sr780 < {0}", line);
                    }
                    foreach (string command in line.Split(';'))
                    {
                        Execute(c, command.Trim());
                    }
                }
            }
        }

        private void Execute(Connection c, string command)
        {
            if (command.Length == 0)
            {
                return;
            }
            int space = command.IndexOf(' ');
            string name = (space < 0 ? command : command.Substring(0, space)).ToUpperInvariant();
            string[] args = space < 0 ? new string[0] : command.Substring(space + 1).Split(',');
            for (int k = 0; k < args.Length; k++)
            {
                args[k] = args[k].Trim();
            }
            switch (name)
            {
                case "*IDN?":
                    c.SendLine("STAND-IN,SR780,00000,1.00");
                    break;
                case "*RST":
                    Settings.Clear();
                    _sweepStart = -1;
                    break;
                case "*OPC?":
                    c.SendLine("1");
                    break;
                case "*ESR?":
                    c.SendLine("0");
                    break;
                case "STRT":
                    _sweepStart = Program.Now;
                    break;
                case "SSFR?":
                    c.SendLine(Finished().ToString());
                    break;
                case "DSPY?":
                    c.SendLine(Display(args));
                    break;
                case "F":
                case "R":
                case "B":
                    // The plug-in's idle poll borrows these from the QCM; the analyzer has no such commands.
                    break;
                default:
                    if (name.EndsWith("?"))
                    {
                        c.SendLine(Recall(name.TrimEnd('?'), args, "0"));
                    }
                    else
                    {
                        Store(name, args);
                    }
                    break;
            }
        }

        private double[] Frequencies()
        {
            int n = Math.Max(1, (int)Number("SNPS 2", 20));
            double start = Number("SSTR 2", 10.0);
            double stop = Number("SSTP 2", 10000.0);
            double[] table = new double[n];
            for (int k = 0; k < n; k++)
            {
                double x = n == 1 ? 0 : (double)k / (n - 1);
                table[k] = Number("SSTY 2", 1) == 1 ? start * Math.Pow(stop / start, x) : start + x * (stop - start);
            }
            return table;
        }

        private int Finished()
        {
            if (_sweepStart < 0)
            {
                return 0;
            }
            double elapsed = Program.Now - _sweepStart;
            double[] table = Frequencies();
            int done = 0;
            for (double t = 0; done < table.Length; done++)
            {
                double f = table[done];
                t += Math.Max(SettleTime, SettleCycles / f) + Math.Max(IntegrationTime, IntegrationCycles / f);
                if (t > elapsed)
                {
                    break;
                }
            }
            return done;
        }

        /// <summary>"DSPY? 0,i" gives point i; "DSPY? 0" gives all points as re,im pairs. Unfinished points read 0,0.</summary>
        private string Display(string[] args)
        {
            double[] table = Frequencies();
            int finished = Finished();
            int first = 0, last = table.Length - 1;
            if (args.Length > 1)
            {
                first = last = (int)Parse(args[1], -1);
            }
            string reply = string.Empty;
            for (int k = first; k <= last; k++)
            {
                double re = 0, im = 0;
                if (k >= 0 && k < finished)
                {
                    re = Resistance;
                    im = -1.0 / (2 * Math.PI * table[k] * Capacitance);
                }
                reply += (reply.Length > 0 ? "," : string.Empty) + Format(re) + "," + Format(im);
            }
            return reply;
        }
    }
}
