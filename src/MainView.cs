/*
 * Starts the ground station. Main runs one MainView on an STA thread. Its constructor publishes
 * itself and the map through static fields, opens the MAVLink link on port 14550 and the Lorlarel
 * listener on the saved port, and docks the Lorlarel tool window beside the map. Closing the form
 * closes both links and saves the settings.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BridaFen;
using BridaFen.Properties;
using DarkUI.Docking;
using GMap.NET.WindowsForms;
using MAVLink;

namespace gdGCS
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainView());
        }
    }

    /// <summary>
    /// The main window: the map area, with the tool windows docked beside it.
    /// </summary>
    public class MainView : Form
    {
        public const int MavlinkPort = 14550;

        /// <summary>
        /// Set in the constructor, so GetInstance returns null until the first MainView is built.
        /// </summary>
        private static MainView instance;
        public static DockMap _dockMap;
        public static MavlinkConnection MavConnection;

        private readonly LorlarelCommunication lorlarelCommunication = new LorlarelCommunication();

        public static MainView GetInstance()
        {
            return instance;
        }

        public MainView()
        {
            instance = this;
            Text = "gdGCS";
            Size = new Size(1000, 600);
            KeyPreview = true;

            _dockMap = new DockMap { Dock = DockStyle.Fill };
            MavConnection = new MavlinkConnection(MavlinkPort);
            // If binding fails, the listener stays inactive and keeps the reason in mError rather
            // than throwing.
            lorlarelCommunication.InitializeUdpListener(Settings.Default.PortListen);

            LorlarelWidget lorlarel = new LorlarelWidget(lorlarelCommunication);
            // Maps the DarkDockArea name onto the DockStyle of the same name. For example, Right
            // becomes DockStyle.Right.
            lorlarel.Dock = (DockStyle)Enum.Parse(typeof(DockStyle), lorlarel.DefaultDockArea.ToString());
            // The fill control is added first so it sits in front in z-order and is laid out last,
            // taking only the space left beside the right-docked window.
            Controls.Add(_dockMap);
            Controls.Add(lorlarel);

            FormClosed += (sender, e) =>
            {
                lorlarelCommunication.Close();
                MavConnection.Close();
                Settings.Default.Save();
            };
        }
    }

    /// <summary>
    /// The map area: one map control, reached as MainMap and as GDMap.MapControl.
    /// </summary>
    public class DockMap : UserControl
    {
        public GMapControl MainMap { get; } = new GMapControl { Dock = DockStyle.Fill };
        public GDMap GDMap { get; }

        public DockMap()
        {
            GDMap = new GDMap(MainMap);
            Controls.Add(MainMap);
        }
    }

    public class GDMap
    {
        public GDMap(GMapControl mapControl)
        {
            MapControl = mapControl;
        }

        public GMapControl MapControl { get; }
    }
}
