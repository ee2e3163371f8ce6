// Stand-in for the processor's console, which is not served here: only the two members that the
// library calls, answered by this machine.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Runs a console command on the stand-in processor. Only "ver" is known: it answers with
        /// the model and this assembly's own version, as a processor does.
        /// </summary>
        public static bool SendControlSystemCommand(string command, ref string response)
        {
            if (command != "ver")
                return false;

            response = "PRO3 Ver " + typeof(CrestronConsole).Assembly.GetName().Version.ToString(3);
            return true;
        }
    }
}
