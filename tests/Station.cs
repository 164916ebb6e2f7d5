/*
 * Runs the main window on its own STA thread, as the application does, and stands in for the
 * pedestal with a UDP socket on a free local port. Tests use it to send messages to the view, read
 * the commands it sends back and drive its controls. Construction blocks until the window is
 * shown, and control access goes through Invoke onto that thread. Dispose closes the window, waits
 * for the thread to end and then closes the socket.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BridaFen;
using BridaFen.Properties;
using gdGCS;

namespace BridaFen.Tests
{
    /// <summary>
    /// A MainView run as Program.Main runs it, on its own UI thread, with a UDP socket that plays
    /// the pedestal.
    /// </summary>
    sealed class Station : IDisposable
    {
        public MainView View;
        /// <summary>
        /// Port 0 lets the system choose any free port.
        /// </summary>
        public readonly UdpClient Pedestal = new UdpClient(0);
        private readonly Thread ui;

        public Station()
        {
            // Waiting for Shown ensures View is assigned and its handle exists before any Invoke
            // is made from the test thread.
            var shown = new ManualResetEvent(false);
            ui = new Thread(() =>
            {
                View = new MainView();
                View.Shown += (s, e) => shown.Set();
                Application.Run(View);
            });
            // Windows Forms needs a single-threaded apartment, and it has to be set before Start.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            shown.WaitOne();
        }

        public LorlarelWidget Widget
        {
            get { return (LorlarelWidget)Find("LorlarelWidget"); }
        }

        public T On<T>(Func<T> f)
        {
            // Invoke blocks until f has run on the UI thread and returns its result. Called from
            // the UI thread itself, it runs f directly, which is why Text can call Find inside On.
            return (T)View.Invoke(f);
        }

        public void Do(Action a)
        {
            View.Invoke(a);
        }

        public Control Find(string name)
        {
            // The search includes nested children, and indexing the empty result throws when no
            // control has that name.
            return On(() => View.Controls.Find(name, true)[0]);
        }

        public string Text(string name)
        {
            return On(() => Find(name).Text);
        }

        /// <summary>Raises a control's event through its protected On... method, on the UI thread.</summary>
        public void Raise(Control c, string evt, EventArgs e)
        {
            // Reflection reaches the protected On-prefixed method whose single parameter type is
            // exactly the runtime type of e.
            Do(() => c.GetType().GetMethod("On" + evt, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null).Invoke(c, new object[] { e }));
        }

        public void Send(LorlarelMessage m)
        {
            byte[] b = m.Serialize();
            Pedestal.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, Settings.Default.PortListen));
        }

        /// <summary>The next command that reaches the pedestal, or null when none comes in time.</summary>
        public LorlarelMessage Next(int timeoutMs = 3000)
        {
            // The timeout is set again on every call. When it expires, Receive throws a
            // SocketException, which is returned as null.
            Pedestal.Client.ReceiveTimeout = timeoutMs;
            try
            {
                IPEndPoint from = null;
                return LorlarelMessage.Parse(Pedestal.Receive(ref from));
            }
            catch (SocketException)
            {
                return null;
            }
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 7000)
        {
            var clock = Stopwatch.StartNew();
            // The condition runs on the calling thread at least once and then every 50 ms, so any
            // condition that reads controls must go through On.
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > timeoutMs)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            // Closing the main form ends Application.Run, which lets the UI thread finish so Join
            // returns before the socket is closed.
            Do(() => View.Close());
            ui.Join();
            Pedestal.Close();
        }
    }
}
