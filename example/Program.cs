// The host's part, and no more: creates the driver and an interlock list as the SOLNOTEC controller
// would, hands them its callbacks, and drives them from typed commands.
//   dotnet run --project example -- http://127.0.0.1:8765 owner@example.com
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;

namespace RoborockExample
{
    public class Program : ICPLLCOwner
    {
        const string sessionFile = "roborock-session.json";
        const string consoleFile = "roborock-console.log";
        const string help = "commands: code <code> | list | program <n> <name> | start <n> | stop <n> | command <n> <id> | mode <n> <id> <choice> | interlock [<mode>] | quit";

        public static void Main(string[] args)
        {
            if (args.Length < 2) { Console.WriteLine("usage: RoborockExample <cloud address> <email>"); return; }
            string email = args[1];
            string saved = File.Exists(sessionFile) ? File.ReadAllText(sessionFile) : string.Empty;

            SOLNOTECRoborock driver = new SOLNOTECRoborock { cloudAddress = args[0], pollingSeconds = 30 };
            object log = new object();
            // File.AppendAllText does not serialize callers by itself, so the lock keeps lines
            // from interleaving or colliding on the file if the driver logs from more than one
            // thread. Each line gets a local-time stamp such as "14:03:07.125 ".
            driver.setConsole(line => { lock (log) File.AppendAllText(consoleFile, DateTime.Now.ToString("HH:mm:ss.fff ") + line + Environment.NewLine); });
            driver.onAdd = device => Console.WriteLine("added " + device.ID + " " + device.Name + " at " + device.Address);
            // The casts assume every device the driver reports is a RoborockVacuum; any other type
            // would throw InvalidCastException here.
            driver.onUpdate = device => Console.WriteLine("update " + device.Name + ": " + ((RoborockVacuum)device).status + " " + ((RoborockVacuum)device).statusText);
            driver.onError = text => Console.WriteLine("error: " + text);
            driver.onAlert = (vacuum, text) => Console.WriteLine("ALERT " + vacuum.Name + ": " + text);
            driver.onCodeSent = to => Console.WriteLine("a code was mailed to " + to + "; type: code <code>");
            // The token goes both into saved, which later code commands pass to Link, and into
            // sessionFile, which the next run reads back.
            driver.onToken = token => { saved = token; File.WriteAllText(sessionFile, token); Console.WriteLine("session saved to " + sessionFile); };

            CPLLCSDKDeviceListInterlock modes = new CPLLCSDKDeviceListInterlock(new Program(), new SOLNOTECListButtonsDevice { ID = "modes", Name = "Cleaning modes" }, "mode", 4);
            modes.onConsole = Console.WriteLine;

            // The first Link passes an empty code. The code command repeats the call with the same
            // email and the typed code, plus whatever token saved holds by then.
            Console.WriteLine("linked: " + driver.Link(email, string.Empty, saved));
            Console.WriteLine(help);
            string line;
            // ReadLine gives null at the end of input, for example a redirected file running out.
            // That ends the loop the same way quit does, so Dispose still runs.
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                if (w[0] == "quit") break;
                // The list is rebuilt and sorted by ID for every command. The numbers shown by
                // list stay valid only while the driver's set of devices stays the same.
                List<RoborockVacuum> vacuums = driver.Devices.Values.OrderBy(v => v.ID).ToList();
                int n;
                // Numbers are 1-based, so "start 2" picks vacuums[1]. A missing, non-numeric or
                // out-of-range number gives null.
                RoborockVacuum vacuum = w.Length > 1 && int.TryParse(w[1], out n) && n >= 1 && n <= vacuums.Count ? vacuums[n - 1] : null;
                // The tests run in order. The null-vacuum check comes before every per-vacuum
                // command, so none of them runs on null. program joins all words after the number,
                // so "program 1 Kitchen and hall" sets "Kitchen and hall". A wrong word count
                // falls through to the unknown-command line.
                if (w[0] == "code" && w.Length == 2) Console.WriteLine("linked: " + driver.Link(email, w[1], saved));
                else if (w[0] == "list") for (int i = 0; i < vacuums.Count; i++) show(i + 1, vacuums[i]);
                else if (w[0] == "interlock")
                {
                    // Without an argument, only the current mode is printed.
                    if (w.Length > 1) modes.setMode(w[1]);
                    Console.WriteLine("interlock mode: " + modes.Current);
                }
                else if (vacuum == null && new[] { "program", "start", "stop", "command", "mode" }.Contains(w[0])) Console.WriteLine("no vacuum with that number; type list");
                else if (w[0] == "program" && w.Length > 2) vacuum.setProgram(string.Join(" ", w.Skip(2)));
                else if (w[0] == "start") vacuum.setStart();
                else if (w[0] == "stop") vacuum.setStop();
                else if (w[0] == "command" && w.Length == 3) vacuum.setCommand(w[2]);
                else if (w[0] == "mode" && w.Length == 4) vacuum.setMode(w[2], w[3]);
                else Console.WriteLine("unknown command; " + help);
            }
            // Reached on quit or at the end of input, but not if an exception escapes the loop.
            driver.Dispose();
        }

        /// <summary>
        /// n is the same 1-based number that start, stop, program, command and mode take.
        /// </summary>
        static void show(int n, RoborockVacuum v)
        {
            Console.WriteLine(string.Format("[{0}] {1} ({2}, {3}) at {4}: {5} {6}, battery {7}%, program {8}", n, v.Name, v.ID, v.Model, v.Address, v.status, v.statusText, v.battery, v.program));
            Console.WriteLine("    programs: " + string.Join(" | ", v.programs));
            // Disabled commands are still listed, marked " (off)".
            Console.WriteLine("    commands: " + string.Join(" | ", v.commands.Select(c => c.id + (c.enabled ? "" : " (off)"))));
            // The mode ids and choices printed here are the words that "mode <n> <id> <choice>"
            // passes to setMode.
            foreach (SOLNOTECApplianceMode m in v.modes) Console.WriteLine("    mode " + m.id + " = " + m.value + ": " + string.Join(" | ", m.choices));
            Console.WriteLine("    details: " + string.Join(" | ", v.details));
        }
    }
}
