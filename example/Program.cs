using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;

namespace Example
{
    /// <summary>
    /// Does the host program's part: a debug switch, the processor version, one controller and
    /// an interlocked mode list fed from standard input.
    /// </summary>
    public static class Program
    {
        class Owner : ICPLLCOwner
        {
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: dotnet run --project example -- ADDRESS [PORT]");
                return 2;
            }

            SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(Program).Assembly, "Example", false);
            debug.onChanged = on => Console.WriteLine("Debug: " + (on ? "on" : "off"));
            debug.Start();

            Console.WriteLine("Processor version: " + SOLNOTECHomeVersion.version());

            SOLNOTECJellyFish driver = new SOLNOTECJellyFish();
            driver.setConsole(debug.Log);
            driver.onInvalidIP = () => Console.WriteLine("Invalid IP address: " + args[0]);
            driver.onError = message => Console.WriteLine("Error: " + message);
            driver.onException = (location, e) => Console.WriteLine("Exception in " + location + ": " + e.Message);
            driver.onAdd = device => Console.WriteLine("Added: " + device);
            driver.onUpdate = device => Console.WriteLine("Updated: " + device);
            driver.Link(args[0], args.Length > 1 ? int.Parse(args[1]) : SOLNOTECJellyFish.defaultPort);

            CPLLCSDKDeviceListInterlock modes = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice { Name = "Modes" }, "Mode");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                modes.setMode(line);
                Console.WriteLine("Current: " + modes.Current);
            }

            driver.Dispose();
            debug.Dispose();
            return 0;
        }
    }
}
