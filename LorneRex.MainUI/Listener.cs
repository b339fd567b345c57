/*
 * Acts as the client end of a duplex WCF connection to IMMService: one lazily created instance
 * builds a channel factory for an HTTP or TCP address, subscribes under the machine name, and then
 * receives server callbacks. Proto must be set before SetTargetAddress, which must run before
 * Initialize, because both read Proto and Initialize uses the stored address. Each callback is
 * copied into a MessageEventArgs and raised to UI handlers through one of three events. Dispose
 * unsubscribes and closes the factory.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Windows.Forms;
using LorneRex.ServiceLibrary;
using LorneRex.Common;

namespace LorneRex.MainUI {
    /// <summary>
    /// Reentrant mode lets this callback object take calls from the service while it is itself
    /// calling out to it.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class Listener : IServerCallbackToClient,IDisposable {
        private static Listener ListenerObj = null;
        private Listener() {
            ListenerName = new Person();
            ListenerName.Name = System.Environment.MachineName;
            ReceivedMessages = new List<String>();
        }

        /// <summary>
        /// Builds the instance on first access and returns that same one on every later access.
        /// </summary>
        public static Listener ListerInstance {
            get {
                if (ListenerObj == null)
                    ListenerObj = new Listener();
                return ListenerObj;
            }    
        }


        /// <summary>
        /// Returns the live list rather than a copy, so callers see messages added after they read
        /// it.
        /// </summary>
        public List<String> Messages {
            get { return ReceivedMessages; }
        }

        private List<String> ReceivedMessages;
        private IMMService ListenerClient;
        private DuplexChannelFactory<IMMService> ListenerChannelfactory;
        private Person ListenerName;
        private string TargetAddress;

        public delegate void dlgReceivedMessage(MessageEventArgs Message);
        public event dlgReceivedMessage eventMessageRecd=null;

        public delegate void dlgUserLogged(MessageEventArgs Message);
        public event dlgUserLogged eventUserLogged;

        public delegate void dlgUserLoggedOut(MessageEventArgs Message);
        public event dlgUserLoggedOut eventUserLoggedOut;

        /// <summary>
        /// Only the ConnectionMode.HTTP value selects HTTP; any other value, including the default,
        /// leads to the TCP branch.
        /// </summary>
        public int Proto=0;
        public void SetTargetAddress(string TargetIP, int PortNumber) {
            if (Proto == (int)ConnectionMode.HTTP) {
                TargetAddress = "http://" + TargetIP + ":" + PortNumber.ToString() + "/MMeeting/";
            } else {
                TargetAddress = "net.tcp://" + TargetIP + ":" +
                    (PortNumber + 2).ToString() + "/MMeeting/";
            }
        }
        public void Initialize() {
            
            
            if (Proto == (int)ConnectionMode.HTTP) {
                WSDualHttpBinding wsDualBinding = new WSDualHttpBinding();

                // Passing this as the callback instance routes the server's calls to Receive,
                // ReceiveWhisper, UserEnter and UserLeave.
                ListenerChannelfactory = new DuplexChannelFactory<IMMService>
                                        (this, wsDualBinding, new EndpointAddress(TargetAddress));
            } else {
                
                NetTcpBinding binding = new NetTcpBinding();
               
                binding.Security.Mode = SecurityMode.None;
                ListenerChannelfactory = new DuplexChannelFactory<IMMService>(
                                this, binding, new EndpointAddress(TargetAddress));
            }
            ListenerClient = ListenerChannelfactory.CreateChannel();

            //Actual connection to the service
                
            ListenerClient.Subscribe(ListenerName);
        }

        /// <summary>
        /// Relies on Initialize having run first, since both fields are null until then.
        /// </summary>
        public void Dispose() {
            ListenerClient.Unsubscribe(ListenerName);
            ListenerChannelfactory.Close();
        }

        /// <summary>
        /// Only mind_map messages are stored in the list, but the event fires for every type, with
        /// a fresh Person built from the sender's image URL and name.
        /// </summary>
        public void Receive(Person SenderName, string MsgStr,MessageType MsgType) {
            if (MsgType == MessageType.mind_map) {
                ReceivedMessages.Add(SenderName.Name + " - :  " + MsgStr);
            }
            if (eventMessageRecd!=null) {
                MessageEventArgs args = new MessageEventArgs();
                args.person = new Person(SenderName.ImageURL,SenderName.Name);
                args.message = MsgStr;
                args.msgType = MsgType;
                eventMessageRecd(args);
            }
        }
        public void ReceiveWhisper(Person SenderName, string StrMsg) {
            if (eventMessageRecd!=null) {
                MessageEventArgs args = new MessageEventArgs();
                args.person = new Person(SenderName.ImageURL,SenderName.Name);
                args.message = StrMsg;
                // Whispers always carry the ReceiveWhisper type, whatever the sender intended.
                args.msgType = MessageType.ReceiveWhisper;
                eventMessageRecd(args);
            }
        }
        public void UserEnter(Person PersonName) { 
             
            if (eventUserLogged!=null) {
                MessageEventArgs args = new MessageEventArgs();
                args.person = new Person(PersonName.ImageURL,PersonName.Name);
                args.message = "";
                // Entry and leave both use Show_All_Users, so handlers tell them apart only by
                // which event fired.
                args.msgType = MessageType.Show_All_Users;
                eventUserLogged(args);
                
            }
        }
        public void UserLeave(Person PersonName) {
            
            if (eventUserLoggedOut!=null) {
                MessageEventArgs args = new MessageEventArgs();
                args.person = new Person(PersonName.ImageURL,PersonName.Name);
                args.message = "";
                args.msgType = MessageType.Show_All_Users;
                eventUserLoggedOut(args);
                
            }
        }
    }
}
