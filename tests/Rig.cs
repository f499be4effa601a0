/*
 * Starts one standIn per test from standin.json and builds SOLNOTECRoborock drivers whose
 * callbacks record into public lists that tests assert on. connect wires a driver, and signIn runs
 * the two-step code login through code(). waitFor polls for work done on other threads. Dispose
 * closes every driver, then the standIn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using RoborockStandIn;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace RoborockTests
{
    /// <summary>The stand-in started for one test, and the drivers the test makes against it.</summary>
    public sealed class Rig : IDisposable
    {
        public const string email = "owner@example.com";
        public readonly StandIn standIn;
        public readonly List<string> printed = new List<string>(), errors = new List<string>(), codesSentTo = new List<string>(), alerts = new List<string>();
        public readonly List<SOLNOTECBaseDevice> added = new List<SOLNOTECBaseDevice>();
        public int invalidLogins;
        public string saved = string.Empty;
        private readonly List<SOLNOTECRoborock> drivers = new List<SOLNOTECRoborock>();

        static Rig()
        {
            // The stand-in shares this process's thread pool here, as it would not in use.
            ThreadPool.SetMinThreads(32, 32);
        }

        public Rig()
        {
            standIn = StandIn.load(Path.Combine(AppContext.BaseDirectory, "standin.json"), 18765, 18883);
            // print is where the standIn's lines, such as mailed codes, arrive. code() reads them
            // back under the same lock.
            standIn.print = line => { lock (printed) printed.Add(line); };
            standIn.start();
        }

        public SOLNOTECRoborock connect(int pollingSeconds = 60)
        {
            SOLNOTECRoborock driver = new SOLNOTECRoborock { cloudAddress = standIn.cloudAddress, pollingSeconds = pollingSeconds };
            // Every driver of this Rig overwrites saved, so it holds the session text handed over
            // most recently.
            driver.onToken = token => saved = token;
            driver.onError = text => { lock (errors) errors.Add(text); };
            driver.onCodeSent = to => codesSentTo.Add(to);
            driver.onInvalidLogin = () => invalidLogins++;
            driver.onAlert = (vacuum, text) => { lock (alerts) alerts.Add(vacuum.ID + " " + text); };
            driver.onAdd = device => { lock (added) added.Add(device); };
            drivers.Add(driver);
            return driver;
        }

        /// <summary>The code the stand-in mailed last.</summary>
        public string code()
        {
            // Takes the last line starting with "Code for " and its final six digits. Last throws
            // when no such line has been printed yet.
            lock (printed) return Regex.Match(printed.Last(line => line.StartsWith("Code for ")), "\\d{6}$").Value;
        }

        /// <summary>Signs a driver in by the emailed code, as the host does.</summary>
        public SOLNOTECRoborock signIn(int pollingSeconds = 60)
        {
            SOLNOTECRoborock driver = connect(pollingSeconds);
            driver.Link(email, string.Empty);
            // The arguments are evaluated after the first Link has run, so code() finds the line
            // that Link caused to be printed.
            Assert.True(driver.Link(email, code(), saved));
            return driver;
        }

        public Vacuum vacuum(string duid)
        {
            return standIn.vacuums.Find(v => v.duid == duid);
        }

        public static void waitFor(Func<bool> done, int seconds = 10)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < deadline) Thread.Sleep(50);
            // A last check after the deadline lets a condition met at the final moment pass, and
            // otherwise fails the test.
            Assert.True(done());
        }

        /// <summary>The saved session with its MQTT address pointed at another broker.</summary>
        public string savedWithBroker(TcpListener broker)
        {
            JObject session = JObject.Parse(saved);
            // A listener bound to port 0 shows its real port in LocalEndpoint once started. Only
            // the mqtt entry is replaced.
            session["mqtt"] = "tcp://127.0.0.1:" + ((IPEndPoint)broker.LocalEndpoint).Port;
            return session.ToString();
        }

        public bool wasAdded(string duid)
        {
            lock (added) return added.Any(d => d.ID == duid);
        }

        public void Dispose()
        {
            foreach (SOLNOTECRoborock driver in drivers) driver.Dispose();
            standIn.Dispose();
        }
    }
}
