/*
 * Runs an MMServer form on the chosen port until the form closes.
 */
using System;
using System.Windows.Forms;
using LorneRex.Common;

namespace LorneRex.MMServer
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // A non-numeric first argument makes int.Parse throw before any window opens.
            int PortNumber = args.Length > 0 ? int.Parse(args[0]) : new CConnectionOptions().PortNumber;
            Application.Run(new MMServer(PortNumber));
        }
    }
}
