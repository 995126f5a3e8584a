// Stand-in of the Land Cyclops pyrometer: NOT the real instrument. Console program around Instrument:
// dotnet run --project stubs/CyclopsInstrument -- [--port 7001] [--model C100L] [--version 2.30] [--unit C] [--temp 850] [--every 0]
using System;
using System.Globalization;
using System.Threading;

namespace CyclopsInstrument
{
    static class Program
    {
        const string Usage = "usage: CyclopsInstrument [--port 7001] [--model C100L] [--version 2.30] [--unit C] [--temp 850] [--every 0]\n"
            + "console: <temp> | stream <t1> .. <tn> | under | temp <t> | emiss <e> | window <w|off> | route <r> <location> <temp> | drop | quit";

        static int Main(string[] args)
        {
            var inv = CultureInfo.InvariantCulture;
            int port = 7001, every = 0;
            string model = "C100L", version = "2.30", unit = "C";
            double temp = 850;
            Instrument instrument;
            try {
                for (int i = 0; i < args.Length; i++) {
                    string value = i + 1 < args.Length ? args[i + 1] : null;
                    switch (args[i]) {
                    case "--port": port = int.Parse(value, inv); break;
                    case "--model": model = value; break;
                    case "--version": version = value; break;
                    case "--unit": unit = value; break;
                    case "--temp": temp = double.Parse(value, inv); break;
                    case "--every": every = int.Parse(value, inv); break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                    }
                    i++;
                }
                if (unit == null || unit.Length != 1) throw new ArgumentException("unit must be one letter");
                instrument = new Instrument(port, model, version, unit[0], temp);
                instrument.Log = Console.WriteLine;
                instrument.Start();
            } catch (Exception e) {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }
            Console.WriteLine("Cyclops stand-in (not the real instrument) " + instrument.Model + " V" + instrument.Version
                + ", unit " + instrument.Unit + ", listening on 127.0.0.1:" + instrument.Port);
            Timer timer = null;
            if (every > 0) {
                timer = new Timer(_ => Console.WriteLine(
                    instrument.Command(instrument.TargetTemperature.ToString(inv))), null, every * 1000, every * 1000);
            }
            string line;
            while ((line = Console.ReadLine()) != null) {
                string answer = instrument.Command(line);
                if (answer.Length > 0) Console.WriteLine(answer);
                if (line.Trim().ToLowerInvariant() == "quit") {
                    timer?.Dispose();
                    return 0;
                }
            }
            // no console (standard input closed): keep serving until killed
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
