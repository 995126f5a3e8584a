// Stand-in of the Land Cyclops pyrometer: NOT the real instrument. It speaks the Cyclops serial protocol
// over one TCP connection at a time on 127.0.0.1, exactly as the app's CyclopsDevice.cs and BluetoothCyclopsComms.cs
// read and write it (see DESIGN.md, "Stand-in of the instrument"). Usable in-process from the tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CyclopsInstrument
{
    /// <summary>The stand-in instrument: memory, routes, keypad settings and the link to the app.</summary>
    public sealed class Instrument : IDisposable
    {
        /// <summary>Calibration date reported by RIF (dd/MM/yy).</summary>
        public const string CalibrationDate = "14/03/22";

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Dictionary<string, char> Codes = new Dictionary<string, char> {
            { "C100", 'B' }, { "C055", 'D' }, { "C390", 'J' }, { "C160", 'Q' } };

        /// <summary>A reading kept by the instrument (memory or route).</summary>
        public sealed class Reading
        {
            public double Value { get; internal set; }
            public bool UnderRange { get; internal set; }
            public double Max { get; internal set; }
            public double Average { get; internal set; }
            public double Min { get; internal set; }
            public DateTime Time { get; internal set; }
            public double Emissivity { get; internal set; }
            public double Window { get; internal set; }
            public bool WindowOn { get; internal set; }
            /// <summary>4-character location tag, ERL's tttt (spaces for memory readings).</summary>
            public string Tag { get; internal set; }
            /// <summary>Location index within the route (-1 for memory readings).</summary>
            public int Location { get; internal set; }
        }

        /// <summary>A route location as entered by ERL,r,ll,tttt,eee,w,wwww[,nnnn,I1].</summary>
        public sealed class Location
        {
            public int Index { get; internal set; }
            public string Tag { get; internal set; }
            public double Emissivity { get; internal set; }
            public bool WindowOn { get; internal set; }
            public double Window { get; internal set; }
            /// <summary>The optional nnnn field, the first 4 characters of the app's 8-character tag (null when not sent).</summary>
            public string Name { get; internal set; }
            /// <summary>The optional measurement type field, e.g. I1 (null when not sent).</summary>
            public string Type { get; internal set; }
        }

        /// <summary>A snapshot of one stored route.</summary>
        public sealed class Route
        {
            public int Number { get; internal set; }
            public string Id { get; internal set; }
            public IReadOnlyList<Location> Locations { get; internal set; }
            public IReadOnlyList<Reading> Readings { get; internal set; }
        }

        readonly object _lock = new object();
        readonly List<Reading> _memory = new List<Reading>();
        readonly List<string> _received = new List<string>();
        readonly string[] _routeIds;
        readonly List<Location>[] _routeLocations;
        readonly List<Reading>[] _routeReadings;
        readonly int _requestedPort;
        TcpListener _listener;
        Thread _acceptThread;
        TcpClient _client;
        NetworkStream _stream;
        volatile bool _running;
        double _target, _emissivity = 1.0, _window = 1.0;
        bool _windowOn;
        List<double> _held; // values sent while the app holds the trigger (DTP), null when released
        volatile bool _streaming; // the trigger is held on the instrument (stream): no heartbeats meanwhile

        /// <param name="port">TCP port on 127.0.0.1; 0 picks a free one (see <see cref="Port"/> after Start).</param>
        /// <param name="model">C100L, C055L, C390L, C160L (answer commands) or the same with B (passive).</param>
        /// <param name="version">software version reported by RIF (V&lt;version&gt;); below 2 the instrument has 4 routes, else 9.</param>
        /// <param name="unit">temperature unit: C, F, K or R.</param>
        /// <param name="temperature">target temperature for readings the app triggers.</param>
        public Instrument(int port = 0, string model = "C100L", string version = "2.30", char unit = 'C', double temperature = 850)
        {
            model = (model ?? "").Trim().ToUpperInvariant();
            if (model.Length != 5 || !Codes.ContainsKey(model.Substring(0, 4)) || (model[4] != 'L' && model[4] != 'B'))
                throw new ArgumentException("model must be C100, C055, C390 or C160 followed by L or B: " + model);
            unit = char.ToUpperInvariant(unit);
            if ("CFKR".IndexOf(unit) < 0) throw new ArgumentException("unit must be C, F, K or R: " + unit);
            double v;
            if (!double.TryParse(version, NumberStyles.Float, Inv, out v)) throw new ArgumentException("version must be a number: " + version);
            _requestedPort = port;
            Model = model;
            Code = Codes[model.Substring(0, 4)];
            AnswersCommands = model[4] == 'L';
            Version = version;
            Unit = unit;
            MaxRoutes = v >= 2 ? 9 : 4;
            _target = temperature;
            _routeIds = new string[MaxRoutes];
            _routeLocations = new List<Location>[MaxRoutes];
            _routeReadings = new List<Reading>[MaxRoutes];
            for (int i = 0; i < MaxRoutes; i++) {
                _routeIds[i] = "";
                _routeLocations[i] = new List<Location>();
                _routeReadings[i] = new List<Reading>();
            }
        }

        public int Port { get; private set; }
        public string Model { get; }
        public char Code { get; }
        public bool AnswersCommands { get; }
        public string Version { get; }
        public char Unit { get; }
        public int MaxRoutes { get; }
        /// <summary>Called with a line for each event (received command, reply sent, connection); null = quiet.</summary>
        public Action<string> Log { get; set; }

        public bool Connected { get { lock (_lock) return _client != null; } }
        public double TargetTemperature { get { lock (_lock) return _target; } }
        public double Emissivity { get { lock (_lock) return _emissivity; } }
        public double Window { get { lock (_lock) return _window; } }
        public bool WindowOn { get { lock (_lock) return _windowOn; } }
        /// <summary>The readings in memory, oldest first.</summary>
        public IReadOnlyList<Reading> Memory { get { lock (_lock) return _memory.ToArray(); } }
        /// <summary>Every line received from the app (acknowledging '*' removed), oldest first.</summary>
        public IReadOnlyList<string> Received { get { lock (_lock) return _received.ToArray(); } }

        /// <summary>Snapshot of route 1..MaxRoutes.</summary>
        public Route GetRoute(int number)
        {
            if (number < 1 || number > MaxRoutes) throw new ArgumentOutOfRangeException(nameof(number));
            lock (_lock) {
                return new Route {
                    Number = number,
                    Id = _routeIds[number - 1],
                    Locations = _routeLocations[number - 1].OrderBy(l => l.Index).ToArray(),
                    Readings = _routeReadings[number - 1].ToArray()
                };
            }
        }

        /// <summary>Starts listening on 127.0.0.1:Port.</summary>
        public void Start()
        {
            if (_running) return;
            _listener = new TcpListener(IPAddress.Loopback, _requestedPort);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _running = true;
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "Cyclops stand-in" };
            _acceptThread.Start();
        }

        /// <summary>Stops listening and cuts the link.</summary>
        public void Stop()
        {
            if (!_running) return;
            _running = false;
            try { _listener.Stop(); } catch { }
            lock (_lock) { _client?.Close(); }
            if (Thread.CurrentThread != _acceptThread) _acceptThread.Join(3000);
        }

        public void Dispose() { Stop(); }

        /// <summary>Runs one console command (what a person does on the instrument); returns what happened.</summary>
        public string Command(string line)
        {
            string[] p = (line ?? "").Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) return "";
            double t;
            string cmd = p[0].ToLowerInvariant();
            if (p.Length == 1 && Num(p[0], out t)) return Trigger(new List<double> { t }, false);
            switch (cmd) {
            case "stream": {
                var values = new List<double>();
                for (int i = 1; i < p.Length; i++) {
                    if (!Num(p[i], out t)) return "not a temperature: " + p[i];
                    values.Add(t);
                }
                if (values.Count == 0) return "usage: stream <t1> .. <tn>";
                _streaming = true;
                try {
                    for (int i = 0; i < values.Count - 1; i++) {
                        lock (_lock) SendLine(ReadingLine('C', 'I', Value6(values[i])));
                        Thread.Sleep(250);
                    }
                    return Trigger(values, false);
                } finally { _streaming = false; }
            }
            case "under":
                return Trigger(new List<double> { 0 }, true);
            case "temp":
                if (p.Length != 2 || !Num(p[1], out t)) return "usage: temp <t>";
                lock (_lock) _target = t;
                return "target " + t.ToString(Inv);
            case "emiss":
                if (p.Length != 2 || !Num(p[1], out t) || t <= 0) return "usage: emiss <e>";
                lock (_lock) {
                    _emissivity = t;
                    SendLine(ReadingLine('H', 'E', t.ToString("0.000", Inv)));
                }
                return "emissivity " + t.ToString("0.00", Inv);
            case "window":
                if (p.Length == 2 && p[1].ToLowerInvariant() == "off") {
                    lock (_lock) { _windowOn = false; SendLine(ReadingLine('H', 'T', "OFF")); }
                    return "window off";
                }
                if (p.Length != 2 || !Num(p[1], out t) || t <= 0) return "usage: window <w|off>";
                lock (_lock) { _window = t; _windowOn = true; SendLine(ReadingLine('H', 'T', t.ToString("0.000", Inv))); }
                return "window " + t.ToString("0.000", Inv);
            case "route": {
                int r;
                if (p.Length != 4 || !int.TryParse(p[1], out r) || !Num(p[3], out t)) return "usage: route <r> <location> <temp>";
                if (r < 1 || r > MaxRoutes) return "no route " + r;
                lock (_lock) {
                    int li;
                    bool byIndex = int.TryParse(p[2], out li);
                    var loc = _routeLocations[r - 1].FirstOrDefault(l => byIndex && l.Index == li)
                              ?? _routeLocations[r - 1].FirstOrDefault(l => p[2].Equals(l.Tag.Trim(), StringComparison.OrdinalIgnoreCase)
                                  || p[2].Equals(l.Name + l.Tag, StringComparison.OrdinalIgnoreCase));
                    if (loc == null) return "route " + r + " has no location " + p[2];
                    _routeReadings[r - 1].Add(new Reading {
                        Value = t, Max = t, Average = t, Min = t, Time = DateTime.Now, Emissivity = loc.Emissivity,
                        Window = loc.Window, WindowOn = loc.WindowOn, Tag = loc.Tag, Location = loc.Index });
                    return "route " + r + " location " + loc.Index + " (" + loc.Tag + "): " + t.ToString(Inv);
                }
            }
            case "drop":
                lock (_lock) {
                    if (_client == null) return "not connected";
                    _client.Close();
                }
                return "link dropped";
            case "quit":
                Stop();
                return "quit";
            default:
                return "unknown command: " + line.Trim();
            }
        }

        static bool Num(string s, out double v)
        {
            return double.TryParse(s, NumberStyles.Float, Inv, out v);
        }

        /// <summary>A trigger pull by the person: stored in memory and sent as an H line.</summary>
        string Trigger(List<double> values, bool under)
        {
            lock (_lock) {
                var r = Store(values, under);
                SendLine(ReadingLine('H', 'I', under ? "______" : Value6(r.Value)));
                return "reading " + (under ? "under range" : Value6(r.Value)) + " (memory " + _memory.Count + ")";
            }
        }

        /// <summary>Adds a reading to memory (caller holds the lock): value = last, max/average/min over values.</summary>
        Reading Store(List<double> values, bool under)
        {
            var r = new Reading {
                Value = values[values.Count - 1], UnderRange = under, Max = values.Max(), Average = values.Average(),
                Min = values.Min(), Time = DateTime.Now, Emissivity = _emissivity, Window = _window, WindowOn = _windowOn,
                Tag = "    ", Location = -1 };
            _memory.Add(r);
            return r;
        }

        /// <summary>A temperature as 6 characters: 0850.2, -020.5.</summary>
        static string Value6(double v)
        {
            v = Math.Max(-999.9, Math.Min(9999.9, v));
            return v < 0 ? "-" + (-v).ToString("000.0", Inv) : v.ToString("0000.0", Inv);
        }

        /// <summary>&lt;code&gt;&lt;mode&gt;&lt;unit&gt;&lt;type&gt; &lt;value&gt;\r\n</summary>
        string ReadingLine(char mode, char type, string value)
        {
            return "" + Code + mode + Unit + type + " " + value + "\r\n";
        }

        /// <summary>A downloaded reading: the H reading line, then the 57-character line read by position.</summary>
        string Pair(Reading r, int address)
        {
            Func<double, string> v = x => r.UnderRange ? "______" : Value6(x);
            string tag = (r.Tag ?? "").PadRight(4).Substring(0, 4);
            string line = Code + v(r.Max) + "," + v(r.Average) + "," + v(r.Min)
                + r.Time.ToString("HH:mm:ss", Inv) + r.Time.ToString("dd/MM/yy", Inv)
                + r.Emissivity.ToString("0.00", Inv) + r.Window.ToString("0.000", Inv) + (r.WindowOn ? "1" : "0")
                + tag + "," + address.ToString("00000", Inv);
            return ReadingLine('H', 'I', v(r.Value)) + line + "\r\n";
        }

        string EmissWindow()
        {
            return Math.Round(_emissivity * 100).ToString("000", Inv) + "," + (_windowOn ? "1" : "0") + ","
                + Math.Round(_window * 1000).ToString("0000", Inv);
        }

        /// <summary>Writes text in one write (caller holds the lock); nothing when not connected.</summary>
        void SendLine(string text)
        {
            if (_stream == null) return;
            try {
                byte[] bytes = Encoding.ASCII.GetBytes(text);
                _stream.Write(bytes, 0, bytes.Length);
                if (Log != null && text[1] != '0') Log("> " + text.TrimEnd().Replace("\r\n", " | "));
            } catch (Exception e) {
                Log?.Invoke("write failed: " + e.Message);
            }
        }

        void AcceptLoop()
        {
            while (_running) {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); } catch { break; }
                Serve(client);
            }
        }

        /// <summary>One connection: heartbeats every 2 s (first at once), commands read line by line.</summary>
        void Serve(TcpClient client)
        {
            client.NoDelay = true;
            var stream = client.GetStream();
            stream.WriteTimeout = 5000;
            lock (_lock) { _client = client; _stream = stream; _held = null; }
            Log?.Invoke("connected");
            new Thread(() => Heartbeats(client)) { IsBackground = true, Name = "Cyclops heartbeat" }.Start();
            var line = new StringBuilder();
            var buffer = new byte[1024];
            try {
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) {
                    for (int i = 0; i < n; i++) {
                        char c = (char)buffer[i];
                        if (c == '\n') { OnLine(line.ToString(), client); line.Clear(); }
                        else if (c != '\r') line.Append(c);
                    }
                }
            } catch { }
            lock (_lock) {
                if (_client == client) { _client = null; _stream = null; _held = null; }
            }
            client.Close();
            Log?.Invoke("disconnected");
        }

        void Heartbeats(TcpClient client)
        {
            while (true) {
                lock (_lock) {
                    if (_client != client) return;
                    if (!_streaming && _held == null) SendLine(ReadingLine('0', 'I', "0000.0"));
                }
                Thread.Sleep(2000);
            }
        }

        /// <summary>While the app holds the trigger (DTP): a C line every 250 ms until DTO.</summary>
        void Hold(TcpClient client, List<double> held)
        {
            while (true) {
                Thread.Sleep(250);
                lock (_lock) {
                    if (_client != client || _held != held) return;
                    held.Add(_target);
                    SendLine(ReadingLine('C', 'I', Value6(_target)));
                }
            }
        }

        /// <summary>A line from the app. The '*' acknowledgements and blank lines are not commands.</summary>
        void OnLine(string text, TcpClient client)
        {
            text = text.Replace("*", "").Trim();
            if (text.Length == 0) return;
            lock (_lock) _received.Add(text);
            Log?.Invoke("< " + text);
            if (!AnswersCommands) return;
            Thread.Sleep(20);
            string[] f = text.Split(',');
            lock (_lock) {
                if (_client != client) return;
                int r, a, b;
                switch (f[0]) {
                case "RIF":
                    SendLine("RIF," + Code + ",V" + Version + "," + CalibrationDate + "\r\n");
                    break;
                case "REW":
                    SendLine("REW," + EmissWindow() + "\r\n");
                    break;
                case "EEW":
                    if (f.Length == 4 && int.TryParse(f[1], out a) && int.TryParse(f[3], out b) && (f[2] == "0" || f[2] == "1")) {
                        _emissivity = a / 100.0;
                        _windowOn = f[2] == "1";
                        _window = b / 1000.0;
                        SendLine("EEW," + EmissWindow() + "\r\n");
                    } else SendLine("EEW,x\r\n");
                    break;
                case "DTR":
                    Store(new List<double> { _target }, false);
                    SendLine(ReadingLine('H', 'I', Value6(_target)));
                    SendLine("DTR,x\r\n");
                    break;
                case "DTP":
                    var held = new List<double>();
                    _held = held;
                    SendLine("DTP,1\r\n");
                    new Thread(() => Hold(client, held)) { IsBackground = true, Name = "Cyclops trigger" }.Start();
                    break;
                case "DTO":
                    var values = _held ?? new List<double>();
                    _held = null;
                    SendLine("DTO,1\r\n");
                    values.Add(_target);
                    Store(values, false);
                    SendLine(ReadingLine('H', 'I', Value6(_target)));
                    break;
                case "RLS":
                    SendLine("RLS," + _memory.Count + "\r\n");
                    break;
                case "RLR":
                    if (f.Length == 2 && int.TryParse(f[1], out a) && a >= 1 && a <= _memory.Count) {
                        SendLine(Pair(_memory[a - 1], a));
                        SendLine("RLR,e\r\n");
                    } else SendLine("RLR,x\r\n");
                    break;
                case "DME":
                    _memory.Clear();
                    SendLine("DME,e\r\n");
                    break;
                case "RRI":
                    if (RouteArg(f, 2, out r)) {
                        string id = _routeIds[r - 1];
                        SendLine("RRI," + r + "," + (id.Length > 18 ? id.Substring(0, 18) : id.PadRight(18, '.')) + "\r\n");
                    } else SendLine("RRI,x\r\n");
                    break;
                case "ERI":
                    if (f.Length >= 3 && RouteArg(f, f.Length, out r)) {
                        string id = string.Join(" ", f.Skip(2));
                        _routeIds[r - 1] = id.Length > 18 ? id.Substring(0, 18) : id;
                        SendLine("ERI," + r + "," + _routeIds[r - 1] + "\r\n");
                    } else SendLine("ERI,x\r\n");
                    break;
                case "DRE":
                    if (RouteArg(f, 2, out r)) {
                        _routeIds[r - 1] = "";
                        _routeLocations[r - 1].Clear();
                        _routeReadings[r - 1].Clear();
                        SendLine("DRE,e\r\n");
                    } else SendLine("DRE,x\r\n");
                    break;
                case "ERL":
                    if (EnterLocation(f)) SendLine(text + "\r\n");
                    else SendLine("ERL,x\r\n");
                    break;
                case "RRT":
                    if (RouteArg(f, 2, out r)) {
                        var all = new StringBuilder("RRT," + _routeReadings[r - 1].Count + "\r\n");
                        foreach (var reading in _routeReadings[r - 1]) all.Append(Pair(reading, reading.Location));
                        all.Append("RRT,x\r\n");
                        SendLine(all.ToString());
                    } else SendLine("RRT,x\r\n");
                    break;
                default:
                    Log?.Invoke("not a command: " + text);
                    break;
                }
            }
        }

        /// <summary>f[1] is a route number 1..MaxRoutes and f has the expected number of fields.</summary>
        bool RouteArg(string[] f, int fields, out int route)
        {
            route = 0;
            return f.Length == fields && int.TryParse(f[1], out route) && route >= 1 && route <= MaxRoutes;
        }

        /// <summary>ERL,r,ll,tttt,eee,w,wwww[,nnnn,I1] (caller holds the lock).</summary>
        bool EnterLocation(string[] f)
        {
            int r, index, e, w;
            if ((f.Length != 7 && f.Length != 9) || !RouteArg(f, f.Length, out r) || !int.TryParse(f[2], out index)
                || !int.TryParse(f[4], out e) || (f[5] != "0" && f[5] != "1") || !int.TryParse(f[6], out w))
                return false;
            var list = _routeLocations[r - 1];
            list.RemoveAll(l => l.Index == index);
            list.Add(new Location {
                Index = index, Tag = f[3], Emissivity = e / 100.0, WindowOn = f[5] == "1", Window = w / 1000.0,
                Name = f.Length == 9 ? f[7] : null, Type = f.Length == 9 ? f[8] : null });
            return true;
        }
    }
}
