// Stand-in for the EC301 potentiostat as DorviDor's ECInstrument, its experiments, the field
// calibration tool and the host's firmware update drive it over ECTCPLink. Commands end in CR LF and
// several may share a line, split by ';'. A query (name ending in '?') gets one CR LF line back, a
// set command gets nothing. After GETBDA 1 the device streams the protocol-2 blocks that
// ECInstrument.getDataPointsProtocol_2 decodes, until GETBDA 0.
// The cell is a 1 kOhm resistor: I = E / 1 kOhm (read inverted while the sine generator runs), and in
// galvanostat mode E = I x 1 kOhm.
// *IDN? ends in the firmware release given at start (default 3.00). A burn leaves it unchanged: the
// host sends only the image, without the file's version text.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

namespace Devices
{
    internal sealed class Ec301 : Device
    {
        private const double Load = 1000.0;

        // State word bits, as the masks in ECAtomicStep.RegisterStateObservables.
        private const uint RampStatus = 0x800, RampCycle = 0x1000, FrequencyToggle = 0x4000,
            PulseStatus = 0x80000, PulseEdge = 0x100000, PulseSync = 0x200000, CellOn = 0x800000;

        // Protocol-2 framing as ECInstrument reads it: a 14-byte header and CR LF, 16-byte frames
        // (state, S-AUX, I, E), a 24-byte footer (temperature, AUX1-3, spare, checksum byte).
        private const byte FrameMarker = 0x1F, Seed = 0x13;
        private const int FrameSize = 16, FooterSize = 24, MaxFrames = 512;

        private const int CalSteps = 3;
        private static readonly string[] ErrorText = { "No error", "Unknown error", "Query Error", "Device Error", "Command Error" };

        private readonly Random _random = new Random();
        private readonly string _release;
        private Connection _c;
        private bool _cellOn;
        private string _standardRange = "4";
        private List<Segment> _program;
        private double _programStart;
        private uint _programBit;
        private double _restLevel;
        private bool _sineOn;
        private double _sineStart, _sineCycles;
        private bool _streaming;
        private double _streamStart;
        private long _framesSent;
        private int _error;
        private string _badCommand = string.Empty;
        private bool _calOpen;
        private int _calStep = -1;
        private bool _uploading;
        private long _uploaded;
        private double _lastUpload;
        // Set by $fuarm? (checksum, byte count of the image); the image is kept only when it matches.
        private long _armedSize;
        private int _armedChecksum, _imageSum;
        private bool _imageOk;

        /// <summary>A stretch of a ramp or pulse program, in program units (mV, or 1/1000 of the current range).</summary>
        private sealed class Segment
        {
            public double Start, Duration, From, To;
            public uint Bits;
        }

        public Ec301(string release)
        {
            _release = release;
            // Power-on values of what ECInstrument queries, matching its own setting defaults; a 5 A
            // booster is attached (BSTRTY), switched off.
            string[] defaults = { "IRANGE 4", "ECMODE 0", "CELIMT 1", "CELIMV 3000", "CIPERD 100", "CIOPEN 200",
                "CIDLAY 0 17", "CIDLAY 1 50", "IRTYPE 1", "EADCRG 2", "EADCFL 2", "IADCFL 2", "AVGEXP 8", "SCANEM 1",
                "BSTRTY 1", "BSTREN 0", "$CALIB rtdadc offsetcode 32868" };
            foreach (string line in defaults)
            {
                string[] parts = line.Split(' ');
                Store(parts[0], Args(parts));
            }
        }

        public override string Name
        {
            get { return "ec301"; }
        }

        public override void Serve(Connection c)
        {
            _c = c;
            _streaming = false;
            _uploading = false;
            while (c.Receive(_streaming || _uploading ? 2 : 50))
            {
                if (_uploading)
                {
                    Upload();
                    continue;
                }
                string line;
                while (!_uploading && (line = c.TakeLine()) != null)
                {
                    if (Program.Verbose && line.Trim().Length > 0)
                    {
                        Console.WriteLine("ec301 < {0}", line);
                    }
                    foreach (string command in line.Split(';'))
                    {
                        Execute(command.Trim());
                    }
                }
                if (_streaming)
                {
                    Stream();
                }
            }
        }

        private void Execute(string command)
        {
            if (command.Length == 0)
            {
                return;
            }
            string[] parts = command.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string name = parts[0].ToUpperInvariant();
            string[] args = Args(parts);
            if (!Regex.IsMatch(name, @"^[$*]?[A-Z][A-Z0-9]*\??$"))
            {
                _error = 4;
                _badCommand = command;
            }
            else if (name.EndsWith("?"))
            {
                _c.SendLine(Query(name.TrimEnd('?'), args));
            }
            else
            {
                Set(name, args);
            }
        }

        private string Query(string name, string[] args)
        {
            double now = Program.Now;
            double e, i;
            uint bits;
            int n;
            switch (name)
            {
                case "*IDN":
                    return "NORRELIX,EC301,0," + _release;
                case "FPGARV":
                    return "22";
                case "GETBDP":
                    return "2";
                case "MACADR":
                    return "02:00:7F:00:00:01";
                case "ERRLST":
                    n = _error;
                    _error = 0;
                    return n.ToString();
                case "ERRDCD":
                    n = (int)Parse(Arg(args, 0), 1);
                    return n == 4 ? ErrorText[4] + ": " + _badCommand : ErrorText[n >= 0 && n < ErrorText.Length ? n : 1];
                case "VLEVEL":
                    Measure(now, out e, out i, out bits);
                    return Format(e);
                case "ILEVEL":
                    Measure(now, out e, out i, out bits);
                    return Format(i);
                case "GETRTD":
                    return Format(Temperature(now));
                case "ANYRTD":
                    return "1";
                case "RAMPPG":
                    return Settings.ContainsKey("RAMPPT 0") ? "0" : "3";
                case "PPROGM":
                    return Settings.ContainsKey("PDATAP 0") ? "0" : "3";
                case "$FCOPN":
                    if (Number("DIAGMD", 0) != 1)
                    {
                        return "1";
                    }
                    _calOpen = true;
                    Settings["ECMODE"] = "3";
                    return "0";
                case "$FCCLO":
                    _calOpen = false;
                    _calStep = -1;
                    return "0";
                case "$FCSTP":
                    return CalSteps.ToString();
                case "$FCLPO":
                    return Parse(Arg(args, 0), -1) < CalSteps ? "2" : "0";
                case "$FCLPI":
                    return Parse(Arg(args, 0), -1) < CalSteps ? "3" : "0";
                case "$FCBEG":
                    n = (int)Parse(Arg(args, 0), -1);
                    if (!_calOpen || n < 0 || n >= CalSteps)
                    {
                        return "1";
                    }
                    _calStep = n;
                    return "0";
                case "$FCLOP":
                    if (!_calOpen || Parse(Arg(args, 0), -1) != _calStep || Math.Abs(Parse(Arg(args, 1), 9)) >= 2 || Parse(Arg(args, 2), 9) >= 3)
                    {
                        return "1";
                    }
                    Thread.Sleep(200);
                    return "0";
                case "$FCEND":
                    if (!_calOpen || Parse(Arg(args, 0), -1) != _calStep)
                    {
                        return "1";
                    }
                    _calStep = -1;
                    return "0";
                case "$FUARM":
                    // "$fuarm? protocol checksum size": the image to come is size bytes summing to checksum.
                    _armedChecksum = (int)Parse(Arg(args, 1), -1);
                    _armedSize = (long)Parse(Arg(args, 2), 0);
                    _imageOk = false;
                    return _armedSize > 0 && _armedSize % 2 == 0 && Parse(Arg(args, 0), -1) >= 0 ? "READY" : "1";
                case "$FUXFR":
                    if (_armedSize <= 0)
                    {
                        return "1";
                    }
                    _uploading = true;
                    _uploaded = 0;
                    _imageSum = 0;
                    _lastUpload = now;
                    return "GO";
                case "$FUBRN":
                    if (!_imageOk)
                    {
                        return "1";
                    }
                    for (n = 1; n <= 10; n++)
                    {
                        _c.SendLine(string.Format("Burning {0:00}/10", n));
                        Thread.Sleep(200);
                    }
                    _imageOk = false;
                    _armedSize = 0;
                    return "0";
                case "$CALIB":
                    // The RTD offset is set as a code (decimal, or hex ending in h) and read back
                    // as code - 32768, the way the host's UpgradeRTDCalibration restores it.
                    string code = Recall(name, args, "32768");
                    return code.EndsWith("h", StringComparison.OrdinalIgnoreCase)
                        ? (Convert.ToInt32(code.TrimEnd('h', 'H'), 16) - 32768).ToString()
                        : ((int)Parse(code, 32768) - 32768).ToString();
                default:
                    return Recall(name, args, "0");
            }
        }

        private void Set(string name, string[] args)
        {
            string first = Arg(args, 0);
            switch (name)
            {
                case "GETBDA":
                    _streaming = first == "1";
                    _streamStart = Program.Now;
                    _framesSent = 0;
                    break;
                case "CEENAB":
                    _cellOn = first == "1";
                    break;
                case "BSTREN":
                    // The booster has its own range, IRANGE 10 + BSTRTY; switched off, the last
                    // standard range comes back.
                    if (first == "1" && Number("IRANGE", 4) <= 10)
                    {
                        _standardRange = Recall("IRANGE", new string[0], "4");
                        Settings["IRANGE"] = (10 + (int)Number("BSTRTY", 0)).ToString();
                    }
                    else if (first == "0" && Number("IRANGE", 4) > 10)
                    {
                        Settings["IRANGE"] = _standardRange;
                    }
                    break;
                case "RAMPRS":
                    StopProgram(RampStatus);
                    Clear("RAMPPT", "RAMPDT", "RAMPRT", "RAMPCY");
                    break;
                case "RAMPEN":
                    StopProgram(RampStatus);
                    break;
                case "RAMPST":
                    StartProgram(RampProgram((int)Parse(first, 0)), RampStatus);
                    break;
                case "PLINIT":
                    StopProgram(PulseStatus);
                    Clear("PPOINT", "PDATAP", "PHOLDT", "PINCRM", "PSTEPS", "PLIMIT");
                    break;
                case "PLSTOP":
                    StopProgram(PulseStatus);
                    break;
                case "PSTART":
                    StartProgram(PulseProgram(), PulseStatus);
                    break;
                case "PINCRM":
                    // "PINCRM point increment sync": both flags are kept under "PINCRM point".
                    Settings["PINCRM " + first] = Arg(args, 1) + " " + Arg(args, 2);
                    return;
                case "EISRST":
                    _sineOn = false;
                    break;
                case "EISOUT":
                    _sineOn = first != "0";
                    _sineStart = Program.Now;
                    _sineCycles = 0;
                    break;
                case "EISFRQ":
                    // Keep the phase continuous across a frequency change.
                    _sineCycles = SineCycles(Program.Now);
                    _sineStart = Program.Now;
                    break;
                case "$MGCAL":
                    name = "MAGCAL";
                    break;
                case "$PZCAL":
                    name = "PHZCAL";
                    break;
            }
            Store(name, args);
        }

        private void Upload()
        {
            if (_c.Input.Count > 0)
            {
                // The checksum is the sum of the little-endian 16-bit words, kept to 16 bits.
                foreach (byte b in _c.Input)
                {
                    _imageSum = (_imageSum + (_uploaded++ % 2 == 0 ? b : b << 8)) & 0xFFFF;
                }
                _c.Input.Clear();
                _lastUpload = Program.Now;
            }
            // The image ends at the armed size, or short when the sender has paused for 1 s.
            if (_uploaded >= _armedSize || (_uploaded > 0 && Program.Now - _lastUpload > 1.0))
            {
                _uploading = false;
                _imageOk = _uploaded == _armedSize && _imageSum == _armedChecksum;
                Console.WriteLine("ec301: firmware image received, {0} of {1} bytes, checksum {2}", _uploaded, _armedSize, _imageOk ? "OK" : "wrong");
                _c.SendLine(_imageOk ? "0" : "1");
            }
        }

        private void Clear(params string[] names)
        {
            List<string> keys = new List<string>(Settings.Keys);
            foreach (string key in keys)
            {
                foreach (string name in names)
                {
                    if (key.Equals(name, StringComparison.OrdinalIgnoreCase) || key.StartsWith(name + " ", StringComparison.OrdinalIgnoreCase))
                    {
                        Settings.Remove(key);
                    }
                }
            }
        }

        private void StartProgram(List<Segment> program, uint bit)
        {
            bool ended;
            uint bits;
            if (program == null)
            {
                _error = 3;
                return;
            }
            _restLevel = ProgramLevel(Program.Now, out bits, out ended);
            _program = program;
            _programStart = Program.Now;
            _programBit = bit;
            _cellOn = true;
            Settings["CEENAB"] = "1";
        }

        private void StopProgram(uint bit)
        {
            bool ended;
            uint bits;
            if (_program != null && _programBit == bit)
            {
                _restLevel = ProgramLevel(Program.Now, out bits, out ended);
                _program = null;
            }
        }

        private static void Add(List<Segment> program, double from, double to, double duration, uint bits)
        {
            if (duration > 0)
            {
                double start = program.Count == 0 ? 0 : program[program.Count - 1].Start + program[program.Count - 1].Duration;
                program.Add(new Segment { Start = start, Duration = duration, From = from, To = to, Bits = bits });
            }
        }

        /// <summary>
        /// RAMPST 2 holds point 0 until stopped, RAMPST 3 holds it for RAMPDT 0; the others dwell at
        /// point 0 for RAMPDT 0, then sweep point to point at RAMPRT k (dwelling RAMPDT k+1 at each),
        /// RAMPCY more times. Dwells are in 100 us ticks; rates in 100 uV/s, or in galvanostat mode
        /// 1/2000 of the range's maximum rate per second.
        /// </summary>
        private List<Segment> RampProgram(int kind)
        {
            int count = 0;
            while (Settings.ContainsKey("RAMPPT " + count))
            {
                count++;
            }
            if (count == 0)
            {
                return null;
            }
            List<Segment> program = new List<Segment>();
            double p0 = Number("RAMPPT 0", 0);
            Add(program, p0, p0, kind == 2 ? double.PositiveInfinity : Number("RAMPDT 0", 0) * 1e-4, 0);
            if (kind == 2 || kind == 3)
            {
                return program;
            }
            int range = (int)Number("IRANGE", 4);
            double scale = Number("ECMODE", 0) != 1 ? 0.1 : (range == 1 ? 0.5 : 1.0);
            int cycles = (int)Number("RAMPCY", 0);
            for (int c = 0; c <= cycles; c++)
            {
                uint bits = (c & 1) == 1 ? RampCycle : 0;
                for (int k = 0; k + 1 < count; k++)
                {
                    double a = Number("RAMPPT " + k, 0);
                    double b = Number("RAMPPT " + (k + 1), 0);
                    double rate = Math.Abs(Number("RAMPRT " + k, 0)) * scale;
                    Add(program, a, b, rate > 0 ? Math.Abs(b - a) / rate : 0, bits);
                    Add(program, b, b, Number("RAMPDT " + (k + 1), 0) * 1e-4, bits);
                }
            }
            return program;
        }

        /// <summary>
        /// Points 0..PPOINT once (level PDATAP k held PHOLDT k ticks of 4 us), then points 1..PPOINT
        /// PLIMIT more times, a point flagged by PINCRM rising by PSTEPS on each repeat. The edge bit
        /// flips at every new level; the sync bit flips after each point whose PINCRM sync flag is set.
        /// The program ends after the sync point that brings their count above PLIMIT: a single-step
        /// program flags two points and sends PLIMIT 1 (never 0), so it runs once.
        /// </summary>
        private List<Segment> PulseProgram()
        {
            if (!Settings.ContainsKey("PDATAP 0"))
            {
                return null;
            }
            List<Segment> program = new List<Segment>();
            int last = (int)Number("PPOINT", 0);
            int repeats = (int)Number("PLIMIT", 0);
            double step = Number("PSTEPS", 0);
            int syncs = 0;
            for (int r = 0; r <= repeats; r++)
            {
                for (int k = r == 0 ? 0 : 1; k <= last; k++)
                {
                    string[] flags = Recall("PINCRM", new[] { k.ToString() }, "0 0").Split(' ');
                    double level = Number("PDATAP " + k, 0) + (flags[0] == "1" ? r * step : 0);
                    uint bits = ((program.Count & 1) == 1 ? PulseEdge : 0) | ((syncs & 1) == 1 ? PulseSync : 0);
                    Add(program, level, level, Number("PHOLDT " + k, 0) * 4e-6, bits);
                    if (flags.Length > 1 && flags[1] == "1" && ++syncs > repeats)
                    {
                        return program;
                    }
                }
            }
            return program;
        }

        /// <summary>Program level at device time t, in program units, with the state bits it sets.</summary>
        private double ProgramLevel(double t, out uint bits, out bool ended)
        {
            bits = 0;
            ended = false;
            if (_program == null || t < _programStart)
            {
                return _restLevel;
            }
            double tau = t - _programStart;
            if (_program.Count == 0)
            {
                ended = true;
                return _restLevel;
            }
            Segment last = _program[_program.Count - 1];
            if (tau >= last.Start + last.Duration)
            {
                ended = true;
                return last.To;
            }
            int lo = 0, hi = _program.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (_program[mid].Start <= tau)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            Segment s = _program[lo];
            bits = _programBit | s.Bits;
            return s.From + (s.To - s.From) * Math.Min(1.0, (tau - s.Start) / s.Duration);
        }

        /// <summary>Sine cycles elapsed since EISOUT; EISFRQ is in uHz.</summary>
        private double SineCycles(double t)
        {
            return _sineCycles + Number("EISFRQ", 0) * 1e-6 * (t - _sineStart);
        }

        /// <summary>E (V), I (A) and the state word at device time t.</summary>
        private void Measure(double t, out double e, out double i, out uint bits)
        {
            bool ended;
            double level = ProgramLevel(t, out bits, out ended);
            if (_sineOn)
            {
                double cycles = SineCycles(t);
                level = Number("EISOFS", 0) + Number("EISAMP", 0) * Math.Sin(2 * Math.PI * cycles);
                if (((long)Math.Floor(cycles) & 1) == 1)
                {
                    bits |= FrequencyToggle;
                }
            }
            // SCANEM 0 opens the cell once the program has run out.
            bool on = _cellOn && !(ended && Number("SCANEM", 1) == 0);
            double mode = Number("ECMODE", 0);
            double noise = (_random.NextDouble() - 0.5) * 2e-5;
            if (!on || mode == 2)
            {
                e = noise;
            }
            else if (mode == 1)
            {
                e = level / 1000.0 * RangeAmps() * Load + noise;
            }
            else
            {
                e = level / 1000.0 + noise;
            }
            // While the sine generator drives the cell the current channel reads inverted, which
            // ECSweepSine undoes as it stores the current.
            i = (_sineOn ? -e : e) / Load;
            if (on)
            {
                bits |= CellOn;
            }
        }

        /// <summary>Current range value of IRANGE n, as CurrentRangeConverter tables it (1 A .. 1 nA, booster 2.5/5/10 A).</summary>
        private double RangeAmps()
        {
            int n = (int)Number("IRANGE", 4);
            if (n >= 11 && n <= 13)
            {
                return 2.5 * (1 << (n - 11));
            }
            return Math.Pow(10, 1 - Math.Max(n, 1));
        }

        private static double Temperature(double t)
        {
            return 25.0 + 0.5 * Math.Sin(2 * Math.PI * t / 600.0);
        }

        /// <summary>Sends the frames due by now, 16 to 512 per block (a multiple of 16, see SendBlock).</summary>
        private void Stream()
        {
            double period = 4e-6 * Math.Pow(2, Number("AVGEXP", 8));
            long due = (long)((Program.Now - _streamStart) / period) - _framesSent;
            for (int blocks = 0; due >= 16 && blocks < 64; blocks++)
            {
                int n = (int)Math.Min(MaxFrames, due - due % 16);
                SendBlock(n, period);
                due -= n;
            }
        }

        private void SendBlock(int n, double period)
        {
            byte[] block = new byte[16 + n * FrameSize + FooterSize];
            block[0] = FrameMarker;
            block[1] = 2;
            BitConverter.GetBytes(n * FrameSize).CopyTo(block, 4);
            // The reader uses only the marker, the length and the checksum of the header. With n a
            // multiple of 16 the length bytes stay below 0x80, and three spare bytes bring the
            // checksum to 0x40, so the header line survives any byte-to-char decoding.
            int sum = Seed;
            for (int k = 0; k < 10; k++)
            {
                sum += block[k];
            }
            int pad = (0x40 - sum) & 0xFF;
            for (int k = 10; k < 13; k++)
            {
                block[k] = (byte)Math.Min(pad, 127);
                pad -= block[k];
                sum += block[k];
            }
            block[13] = (byte)sum;
            block[14] = 13;
            block[15] = 10;

            int o = 16;
            double t = 0;
            for (int k = 0; k < n; k++, o += FrameSize)
            {
                double e, i;
                uint bits;
                t = _streamStart + (_framesSent + k) * period;
                Measure(t, out e, out i, out bits);
                BitConverter.GetBytes(bits).CopyTo(block, o);
                BitConverter.GetBytes((float)i).CopyTo(block, o + 8);
                BitConverter.GetBytes((float)e).CopyTo(block, o + 12);
            }
            BitConverter.GetBytes((float)Temperature(t)).CopyTo(block, o);

            // Seed, the 14 header bytes, CR, LF and every data byte but the last, which holds the sum.
            int check = Seed + 13 + 10;
            for (int k = 0; k < block.Length - 1; k++)
            {
                if (k != 14 && k != 15)
                {
                    check += block[k];
                }
            }
            block[block.Length - 1] = (byte)check;
            _framesSent += n;
            _c.Send(block);
        }
    }
}
