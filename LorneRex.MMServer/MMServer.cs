/*
 * Keeps a WCF service running for the lifetime of a minimized Windows form that has no icon and no
 * taskbar button. The form's constructor builds the window, then creates a CMMServiceHost and
 * opens it on the given port. Dispose closes that host again. CMMServiceHost serves the IMMService
 * contract two ways: over a dual HTTP binding at the given port, and over a TCP binding with no
 * security at the port plus two. It also publishes metadata through HTTP GET.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LorneRex.ServiceLibrary;
using System.ServiceModel;

namespace LorneRex.MMServer
{
    public class MMServer : Form
    {
        private System.ComponentModel.IContainer components = null;
        private CMMServiceHost NewMMServiceHost;

        public MMServer(int PortNumber)
        {
            InitializeComponent();
            // StartServer reports failures in a message box instead of throwing, so the form is
            // still created when the service cannot open.
            NewMMServiceHost = new CMMServiceHost();
            NewMMServiceHost.StartServer(PortNumber);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The service host is stopped on every disposing call, whether or not components
            // exist.
            if (disposing)
                NewMMServiceHost.StopServer();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(158, 40);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MMServer";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "MMServer";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.ResumeLayout(false);
        }
    }

    public class CMMServiceHost
    {
 
        private ServiceHost MMServiceHost;

        public CMMServiceHost()
        {
            MMServiceHost = new ServiceHost(typeof(MMService));
        }

        public void StartServer(int PortNumber)
		{
            try
            {
                String HttpAddress = "http://localhost:" + PortNumber.ToString() + "/MMeeting/";
                // For example, port 8000 gives HTTP on 8000 and TCP on 8002.
                String TcpAddress = "net.tcp://localhost:" + (PortNumber+2).ToString() + "/MMeeting/";
                NetTcpBinding Tcp = new NetTcpBinding();
                WSDualHttpBinding WsDualHttp = new WSDualHttpBinding();
                System.ServiceModel.Description.ServiceMetadataBehavior smb = 
                    new System.ServiceModel.Description.ServiceMetadataBehavior();
                smb.HttpGetEnabled = true;
                // Metadata is served at the same address as the HTTP endpoint.
                smb.HttpGetUrl = new Uri(HttpAddress);

                Tcp.Security.Mode = SecurityMode.None;

        	    this.MMServiceHost.AddServiceEndpoint("LorneRex.ServiceLibrary.IMMService", WsDualHttp, HttpAddress);
                this.MMServiceHost.AddServiceEndpoint("LorneRex.ServiceLibrary.IMMService", Tcp, TcpAddress);
                this.MMServiceHost.Description.Behaviors.Add(smb);
                this.MMServiceHost.Open();
            }
            catch (Exception Ex)
            {
                MessageBox.Show("Error in Starting the Application -" + Ex.Message);
            }
		}

		public void StopServer()
		{
			// A host that is already closed is left alone, so a second stop does nothing.
			if (MMServiceHost.State != CommunicationState.Closed)
				MMServiceHost.Close();
		}
    }
}
