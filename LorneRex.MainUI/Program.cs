/*
 * Opens a window listing chat traffic from the shared Listener, pointed at a server given by the
 * command line or CConnectionOptions defaults.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using LorneRex.Common;

namespace LorneRex.MainUI {
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            CConnectionOptions Options = new CConnectionOptions();
            string TargetIP = args.Length > 0 ? args[0] : "localhost";
            int PortNumber = args.Length > 1 ? int.Parse(args[1]) : Options.PortNumber;
            // Arguments are positional (IP, port, mode); the mode name matches case-insensitively,
            // and an unknown name makes Enum.Parse throw.
            ConnectionMode Mode = args.Length > 2 ?
                (ConnectionMode)Enum.Parse(typeof(ConnectionMode), args[2], true) : Options.ConnectionType;

            Form Window = new Form();
            Window.Text = "MainUI - " + Environment.MachineName;
            ListBox Received = new ListBox();
            Received.Dock = DockStyle.Fill;
            Window.Controls.Add(Received);
            // Read after the Form exists, since WinForms installs its context when the first
            // control is created.
            SynchronizationContext UIContext = SynchronizationContext.Current;
            // Each line is posted to the UI context rather than added to the ListBox directly, as
            // listener events may arrive off the UI thread.
            Action<string> Show = Line => UIContext.Post(State => Received.Items.Add(Line), null);

            Listener ListenerObj = Listener.ListerInstance;
            ListenerObj.eventMessageRecd += Message => Show(Message.msgType + " from " + Message.person.Name + ": " + Message.message);
            ListenerObj.eventUserLogged += Message => Show(Message.person.Name + " entered");
            ListenerObj.eventUserLoggedOut += Message => Show(Message.person.Name + " left");
            ListenerObj.Proto = (int)Mode;
            ListenerObj.SetTargetAddress(TargetIP, PortNumber);
            // Handlers, Proto and target are all set before Initialize.
            ListenerObj.Initialize();

            Application.Run(Window);
            // Reached only after the window closes.
            ListenerObj.Dispose();
        }
    }
}
