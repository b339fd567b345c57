/*
 * End-to-end tests of the meeting service. A Meeting fixture starts one CMMServiceHost on three
 * consecutive free ports, and all tests in the class share it. Each Member opens a net.tcp duplex
 * channel to the third port, acts as its own callback object and records every callback as a text
 * line. Tests subscribe members through Join, call Say and Whisper, then poll for the expected
 * lines with WaitFor or Eventually, because callbacks arrive on other threads. The last test
 * drives the UI-side Listener singleton over TCP and HTTP and watches its events instead of a
 * Member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using LorneRex.Common;
using LorneRex.MainUI;
using LorneRex.MMServer;
using LorneRex.ServiceLibrary;
using Xunit;

namespace LorneRex.Tests
{
    // A member connected over net.tcp that writes down each callback it gets.
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class Member : IServerCallbackToClient, IDisposable
    {
        public readonly Person Person;
        public readonly IMMService Service;
        /// <summary>
        /// Lines come in the form "type sender: message" or "enter name". Callbacks may run at the
        /// same time (ConcurrencyMode.Multiple), so Add and Has lock the list.
        /// </summary>
        public readonly List<string> Got = new List<string>();
        readonly DuplexChannelFactory<IMMService> factory;

        public Member(string name, int port)
        {
            Meeting.Settle();
            Person = new Person(null, name);
            NetTcpBinding binding = new NetTcpBinding();
            binding.Security.Mode = SecurityMode.None;
            // The member itself receives the callbacks. The net.tcp endpoint is at port+2, the
            // host's third port (see FreePorts), with security turned off.
            factory = new DuplexChannelFactory<IMMService>(this, binding,
                new EndpointAddress("net.tcp://localhost:" + (port + 2) + "/MMeeting/"));
            // The constructor does not subscribe. Join does that, or the test calls Subscribe
            // itself when it needs the returned member list.
            Service = factory.CreateChannel();
        }

        void Add(string line) { lock (Got) Got.Add(line); }
        /// <summary>
        /// For example, Say(ann, "hello", ChatMessage) is recorded as "ChatMessage say-ann: hello".
        /// </summary>
        public void Receive(Person sender, string message, MessageType type) { Add(type + " " + sender.Name + ": " + message); }
        public void ReceiveWhisper(Person sender, string message) { Add("whisper " + sender.Name + ": " + message); }
        public void UserEnter(Person person) { Add("enter " + person.Name); }
        public void UserLeave(Person person) { Add("leave " + person.Name); }

        public bool Has(string line) { lock (Got) return Got.Contains(line); }

        public void WaitFor(string line)
        {
            // Polls for about ten seconds, and the failure message names the member and the
            // missing line.
            Assert.True(Meeting.Eventually(() => Has(line)), Person.Name + " never got: " + line);
        }

        public void Dispose()
        {
            // Unsubscribing before closing lets the other members get a "leave name" callback,
            // which the leave tests wait for.
            Service.Unsubscribe(Person);
            factory.Close();
        }
    }

    public class Meeting : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the host starts on this port.
        /// </summary>
        public readonly int Port = FreePorts();
        readonly CMMServiceHost host = new CMMServiceHost();

        public Meeting() { host.StartServer(Port); }

        public void Dispose() { host.StopServer(); }

        // A port P with P+1 and P+2 free too: http (WSDL), the stand-in's tcp, net.tcp.
        public static int FreePorts()
        {
            while (true)
            {
                // Port 0 makes the OS choose a free port. The probe is stopped at once, so the
                // port is only a candidate, and all three ports from it must then refuse
                // connections.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                // Staying below 65000 keeps port+2 inside the valid port range.
                if (port < 65000 && Enumerable.Range(0, 3).All(i => !Connects(port + i)))
                    return port;
            }
        }

        public static bool Connects(int port)
        {
            // A refused connection throws SocketException and gives false; any listener that
            // accepts gives true.
            try { using (new TcpClient("localhost", port)) return true; }
            catch (SocketException) { return false; }
        }

        // Mono's TcpChannelListener can lose a connection that arrives just as its accept loop
        // re-arms, about 100 ms after the last accept; connecting well after that avoids it.
        public static void Settle() { Thread.Sleep(300); }

        public static bool Eventually(Func<bool> done)
        {
            // Checks up to 100 times with 100 ms sleeps in between, then once more, so a condition
            // met during the last sleep still passes.
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(100);
            return done();
        }
    }

    public class MeetingTests : IClassFixture<Meeting>
    {
        readonly int port;
        /// <summary>
        /// The Meeting fixture is shared by every test in this class, so each test gives its
        /// members unique name prefixes to keep them apart.
        /// </summary>
        public MeetingTests(Meeting meeting) { port = meeting.Port; }

        Member Join(string name)
        {
            Member member = new Member(name, port);
            member.Service.Subscribe(member.Person);
            return member;
        }

        [Fact]
        public void HostServesWsdlAndStopServerClosesItsEndpoints()
        {
            // Uses its own host on fresh ports, separate from the fixture, so it can stop that
            // host.
            int own = Meeting.FreePorts();
            CMMServiceHost host = new CMMServiceHost();
            host.StartServer(own);
            using (WebClient web = new WebClient())
                Assert.Contains("IMMService", web.DownloadString("http://localhost:" + own + "/MMeeting/?wsdl"));
            Assert.True(Meeting.Connects(own + 1) && Meeting.Connects(own + 2));
            host.StopServer();
            Assert.False(Meeting.Connects(own + 1) || Meeting.Connects(own + 2));
        }

        [Fact]
        public void SubscribeReturnsMembersAndOthersSeeTheNewOne()
        {
            using (Member ann = Join("sub-ann"))
            using (Member bob = new Member("sub-bob", port))
            {
                Person[] there = bob.Service.Subscribe(bob.Person);
                Assert.Contains("sub-ann", there.Select(p => p.Name));
                ann.WaitFor("enter sub-bob");
                // A new member gets no enter callback about itself.
                Assert.False(bob.Has("enter sub-bob"));
            }
        }

        [Fact]
        public void SayChatReachesAllOtherTypesAllButTheSender()
        {
            using (Member ann = Join("say-ann"))
            using (Member bob = Join("say-bob"))
            {
                ann.Service.Say(ann.Person, "control", MessageType.Control);
                ann.Service.Say(ann.Person, "hello", MessageType.ChatMessage);
                ann.WaitFor("ChatMessage say-ann: hello");
                bob.WaitFor("ChatMessage say-ann: hello");
                bob.WaitFor("Control say-ann: control");
                // The test expects ChatMessage to reach the sender as well, while other types such
                // as Control reach everyone except the sender.
                Assert.False(ann.Has("Control say-ann: control"));
            }
        }

        [Fact]
        public void WhisperReachesOnlyTheNamedMember()
        {
            using (Member ann = Join("wh-ann"))
            using (Member bob = Join("wh-bob"))
            using (Member cat = Join("wh-cat"))
            {
                // No member is named "nobody". "WH-BOB" differs in case from wh-bob, yet the test
                // expects bob to get the whisper.
                ann.Service.Whisper("nobody", "lost");
                ann.Service.Whisper("WH-BOB", "psst");
                bob.WaitFor("whisper wh-ann: psst");
                // Waiting for cat to get this later Say gives any stray whisper time to arrive
                // before the assertions.
                ann.Service.Say(ann.Person, "after", MessageType.ChatMessage);
                cat.WaitFor("ChatMessage wh-ann: after");
                Assert.DoesNotContain(ann.Got.Concat(cat.Got), l => l.StartsWith("whisper"));
                // Bob gets exactly one whisper line, so "lost" reached no one.
                Assert.Single(bob.Got, l => l.StartsWith("whisper"));
            }
        }

        [Fact]
        public void LeaveRemovesTheMemberAndOthersSeeIt()
        {
            // Bob sits outside the using block because he is disposed partway through, so that ann
            // sees him leave.
            Member bob = Join("leave-bob");
            using (Member ann = Join("leave-ann"))
            {
                bob.Dispose();
                ann.WaitFor("leave leave-bob");
                ann.Service.Say(ann.Person, "still here", MessageType.ChatMessage);
                ann.WaitFor("ChatMessage leave-ann: still here");
            }
        }

        [Fact]
        public void SayGoesOnPastAMemberGoneWithoutLeavingAndWhileOthersJoinAndLeave()
        {
            // This MMService is created here, outside the host, and the test expects its Say calls
            // to reach members subscribed through the host.
            MMService service = new MMService();
            using (Member ann = Join("go-on-ann"))
            {
                ((ICommunicationObject)Join("go-on-gone").Service).Abort();
                Meeting.Settle();
                service.Say(ann.Person, "past the gone", MessageType.ChatMessage);
                ann.WaitFor("ChatMessage go-on-ann: past the gone");
            }

            // Bob says all the while he joins and leaves; as the sender he gets none of it himself.
            Person bob = new Person(null, "go-on-bob");
            bool done = false;
            Exception failed = null;
            // The thread calls Say in a loop while bob joins and leaves on the main thread. Any
            // exception is kept in failed and must be null at the end.
            Thread says = new Thread(() =>
            {
                try { while (!done) service.Say(bob, "while joining", MessageType.Control); }
                catch (Exception e) { failed = e; }
            });
            says.Start();
            Join(bob.Name).Dispose();
            done = true;
            says.Join();
            Assert.Null(failed);
        }

        [Theory]
        [InlineData(ConnectionMode.TCP)]
        [InlineData(ConnectionMode.HTTP)]
        public void ListenerRaisesItsEventsAndLeavesOnDispose(ConnectionMode mode)
        {
            string me = Environment.MachineName;
            List<string> seen = new List<string>();
            // The Listener is a shared singleton, so the handlers are removed in finally to stop
            // them from collecting lines in later runs.
            Listener listener = Listener.ListerInstance;
            Listener.dlgReceivedMessage onMessage = m => { lock (seen) seen.Add(m.msgType + " " + m.person.Name + ": " + m.message); };
            Listener.dlgUserLogged onEnter = m => { lock (seen) seen.Add("enter " + m.person.Name); };
            Listener.dlgUserLoggedOut onLeave = m => { lock (seen) seen.Add("leave " + m.person.Name); };
            listener.eventMessageRecd += onMessage;
            listener.eventUserLogged += onEnter;
            listener.eventUserLoggedOut += onLeave;
            try
            {
                using (Member ann = Join("ls-ann-" + mode))
                {
                    // Protocol and target address are set before Initialize, using the fixture's
                    // port.
                    listener.Proto = (int)mode;
                    listener.SetTargetAddress("localhost", port);
                    Meeting.Settle();
                    listener.Initialize();
                    // The Listener joins under the machine name.
                    ann.WaitFor("enter " + me);

                    string map = "map " + mode, chat = "chat " + mode, from = "ls-ann-" + mode + ": ";
                    ann.Service.Say(ann.Person, map, MessageType.mind_map);
                    ann.Service.Say(ann.Person, chat, MessageType.ChatMessage);
                    ann.Service.Whisper(me, "psst");
                    Func<string, bool> has = line => { lock (seen) return seen.Contains(line); };
                    // Whispers to the Listener are expected to be reported with msgType
                    // "ReceiveWhisper". On failure, the message lists every line seen.
                    Assert.True(Meeting.Eventually(() => has("mind_map " + from + map) && has("ChatMessage " + from + chat)
                        && has("ReceiveWhisper " + from + "psst")), string.Join("\n", seen));
                    Join("ls-bob-" + mode).Dispose();
                    Assert.True(Meeting.Eventually(() => has("enter ls-bob-" + mode) && has("leave ls-bob-" + mode)));
                    // The test expects Messages to hold the mind_map message but not the chat
                    // message.
                    Assert.Contains(listener.Messages, m => m.EndsWith(map));
                    Assert.DoesNotContain(listener.Messages, m => m.EndsWith(chat));

                    // Disposing the Listener makes it leave the meeting, which ann sees.
                    listener.Dispose();
                    ann.WaitFor("leave " + me);
                }
            }
            finally
            {
                listener.eventMessageRecd -= onMessage;
                listener.eventUserLogged -= onEnter;
                listener.eventUserLoggedOut -= onLeave;
            }
        }
    }
}
