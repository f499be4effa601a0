// Stand-in program for the Roborock cloud, its MQTT broker and the vacuums:
//   dotnet run --project stubs/RoborockStandIn -- [cloud port] [mqtt port] [setup json]
using System;
using System.IO;

namespace RoborockStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int cloudPort = args.Length > 0 ? int.Parse(args[0]) : 8765;
            int mqttPort = args.Length > 1 ? int.Parse(args[1]) : 1883;
            string setup = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "standin.json");
            using (StandIn standIn = StandIn.load(setup, cloudPort, mqttPort))
            {
                standIn.start();
                Console.WriteLine(StandIn.help);
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit") standIn.command(line);
            }
        }
    }
}
