/*
 * A dockable tool window that shows the state of an antenna-tracking pedestal and sends it
 * commands. Packets from the communication object are marshalled to the UI thread, where they
 * update the pedestal serial, the latest general status and a per-node report table. A 2.5 s timer
 * redraws the node list and the connection label from those fields. Once an antenna position
 * exists, the timer also computes bearing and range to the UAV and may command an azimuth. The
 * position comes from a one-shot map pick or, while unset, from the UAV home position, and each
 * change raises OnMarkerUpdate.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using DarkUI.Docking;
using GMap.NET;
using DarkUI.Controls;
using Utilities;
using System.ComponentModel;

namespace BridaFen
{
    public class LorlarelWidget : DarkToolWindow
    {
        /// <summary>
        /// Latest general-status packet, null until the first one arrives. The timer uses null to
        /// choose the "No antenna data received" text and to keep the connection label red.
        /// </summary>
        LorlarelMsgPedestalGeneralStatus lorlarel_pedestral_staus;
        LorlarelCommunication nt_com;
        /// <summary>
        /// Serial taken from the header of the last position-status packet. Zero means none has
        /// arrived yet, and every command path checks for a nonzero value before building a
        /// message.
        /// </summary>
        private uint pedestral_MAC;
        /// <summary>
        /// Latest report per node, keyed by node_MAC; a newer report for a key replaces the older
        /// one. The timer lists only entries that are valid and report connected &gt; 0.
        /// </summary>
        private Dictionary<uint, LorlarelMsgGUIShortAutomaticStatusReport> m_clients = new Dictionary<uint, LorlarelMsgGUIShortAutomaticStatusReport>();
        /// <summary>
        /// Empty until UpdateMarker stores a point. While it is empty, the timer tries the UAV home
        /// position and UpdateTextBox appends the prompt to define the antenna position.
        /// </summary>
        public PointLatLng antennaLocation { get; protected set; }

        /// <summary>
        /// Raised by UpdateMarker only when the stored position actually changes, or when it was
        /// empty.
        /// </summary>
        public event EventHandler OnMarkerUpdate;

        /// <summary>
        /// Holds the map cursor to restore when a position pick ends. It is overwritten each time a
        /// pick starts.
        /// </summary>
        Cursor cursorState = gdGCS.MainView._dockMap.MainMap.Cursor;

        public LorlarelWidget(LorlarelCommunication lorlarelCommunication)
        {
            // A null communication object is accepted. Then no packets arrive and pedestral_MAC
            // stays 0, so the command handlers never reach the nt_com.GetSeq calls.
            if(lorlarelCommunication!= null)
                lorlarelCommunication.OnPacketReceived += Lorlarel_OnReceived;

            nt_com = lorlarelCommunication;

            InitializeComponent();
            Hook_Events();

            // Shows the saved port; txtPort_Leave compares later edits against this same setting.
            txtPort.Text = Properties.Settings.Default.PortListen.ToString();
        }
        private void Hook_Events()
        {
            btn_PosSet.MouseClick += Btn_PosSet_MouseClick;
        }
        private void UpdateFromMessage(LorlarelMessage m)
        {
            if (m is LorlarelMsgPedestalpositionstatus)
            {
                // The pedestal reports tenths of a degree, for example azimuth_deg10 = 1234 is
                // shown as "123.4".
                txt_azimuth.Text = string.Format("{0:F1}",((LorlarelMsgPedestalpositionstatus)m).data.azimuth_deg10 * 0.1f);
                pedestral_MAC = m.header.serial_number;
            }

            if (m is LorlarelMsgGUIShortAutomaticStatusReport)
            {
                LorlarelMsgGUIShortAutomaticStatusReport _m = (LorlarelMsgGUIShortAutomaticStatusReport)m;
                // Adds the first report for a node and overwrites later ones, so the table holds
                // one entry per node_MAC.
                if (m_clients.ContainsKey(_m.data.node_MAC))
                {
                    m_clients[_m.data.node_MAC] = _m;
                }
                else
                {
                    m_clients.Add(_m.data.node_MAC, _m);
                }
            }

            if (m is LorlarelMsgPedestalGeneralStatus)
            {
                lorlarel_pedestral_staus = (LorlarelMsgPedestalGeneralStatus)m;
                var modes = LorlarelMsgPedestalGeneralStatus.TRACKING_MODE;
                var mode = lorlarel_pedestral_staus.data.tracking_mode_status;
                // Known modes are shown by name from TRACKING_MODE. An index outside that array is
                // shown as the raw number rather than throwing.
                txt_mode.Text = (mode >= 0 && mode < modes.Length)
                    ? string.Format("{0}", modes[mode])
                    : string.Format("{0}", mode);
            }
        }



        private void Lorlarel_OnReceived(object sender, LorlarelMessage m)
        {
            if (IsHandleCreated)
            {
                // Packets arrive from the communication layer, and UI controls may only be touched
                // on their own thread. Invoke blocks the caller until UpdateFromMessage finishes.
                // Packets that arrive before the handle exists are dropped.
                Invoke((MethodInvoker)delegate { UpdateFromMessage(m); });
            }
        }

        private void Btn_PosSet_MouseClick(object sender, MouseEventArgs e)
        {
            // Saves the cursor so that both Escape and the next map click can restore it. Both
            // paths unhook both handlers, which makes the pick a one-shot action. A second press
            // while the pick is armed changes nothing, so the cross is never saved as the cursor.
            if (gdGCS.MainView._dockMap.MainMap.Cursor == Cursors.Cross)
            {
                return;
            }
            cursorState = gdGCS.MainView._dockMap.MainMap.Cursor;
            gdGCS.MainView._dockMap.MainMap.Cursor = Cursors.Cross;
            gdGCS.MainView._dockMap.MainMap.MouseDown += MainMap_MouseDown;
            gdGCS.MainView.GetInstance().KeyDown += Lorlarel_KeyDown;
        }


        /// <summary>
        /// Escape cancels the pick: both handlers are removed and the cursor is restored, while
        /// antennaLocation is left unchanged. Other keys leave the pick armed.
        /// </summary>
        private void Lorlarel_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                gdGCS.MainView._dockMap.MainMap.MouseDown -= MainMap_MouseDown;
                gdGCS.MainView.GetInstance().KeyDown -= Lorlarel_KeyDown;
                gdGCS.MainView._dockMap.MainMap.Cursor = cursorState;
            }
        }

        /// <summary>
        /// Unhooks both handlers first so the pick ends after this one click. It then converts the
        /// click's pixel coordinates to latitude and longitude and passes them to UpdateMarker.
        /// </summary>
        private void MainMap_MouseDown(object sender, MouseEventArgs e)
        {
            gdGCS.MainView._dockMap.MainMap.MouseDown -= MainMap_MouseDown;
            gdGCS.MainView.GetInstance().KeyDown -= Lorlarel_KeyDown;
            gdGCS.MainView._dockMap.MainMap.Cursor = cursorState;
            UpdateMarker(gdGCS.MainView._dockMap.GDMap.MapControl.FromLocalToLatLng(e.X, e.Y));
        }
        /// <summary>
        /// Public, so other code can set the position as well. When the stored location is empty,
        /// the event fires even if the new value equals it.
        /// </summary>
        public void UpdateMarker(PointLatLng newPosition)
        {
            if (newPosition != antennaLocation || antennaLocation.IsEmpty)
            {
                antennaLocation = newPosition;
                if (OnMarkerUpdate != null) OnMarkerUpdate(this, EventArgs.Empty);
            }
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// The timer is created enabled with a 2500 ms interval, so ticks start as soon as the
        /// widget is built. Each rotate button calls Rotate from Click, MouseClick and MouseDown,
        /// and calls StopRotate from MouseUp and MouseLeave.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            txt_azimuth = new DarkTextBox();
            darkLabel2 = new DarkLabel();
            txt_lat = new DarkTextBox();
            darkLabel1 = new DarkLabel();
            btn_PosSet = new DarkButton();
            panel1 = new Panel();
            darkLabelConnected = new DarkLabel();
            txtPort = new DarkTextBox();
            txt_lon = new DarkTextBox();
            darkLabel5 = new DarkLabel();
            darkLabel3 = new DarkLabel();
            flowLayoutPanel1 = new FlowLayoutPanel();
            panel2 = new Panel();
            btn_CW = new DarkButton();
            btn_CCW = new DarkButton();
            btn_rssi = new DarkButton();
            btn_manual = new DarkButton();
            darkLabel4 = new DarkLabel();
            txt_mode = new DarkTextBox();
            txt_clients = new DarkTextBox();
            panel3 = new Panel();
            txt_range = new DarkTextBox();
            darkLabel7 = new DarkLabel();
            txt_bearing = new DarkTextBox();
            darkLabel6 = new DarkLabel();
            timerConnected = new System.Windows.Forms.Timer(components);
            darkCheckBoxUseGps = new DarkCheckBox();
            panel1.SuspendLayout();
            flowLayoutPanel1.SuspendLayout();
            panel2.SuspendLayout();
            panel3.SuspendLayout();
            SuspendLayout();
            // 
            // txt_azimuth
            // 
            txt_azimuth.BackColor = System.Drawing.Color.FromArgb(69, 73, 74);
            txt_azimuth.BorderStyle = BorderStyle.FixedSingle;
            txt_azimuth.ForeColor = System.Drawing.Color.FromArgb(220, 220, 220);
            txt_azimuth.Location = new System.Drawing.Point(53, 5);
            txt_azimuth.Name = "txt_azimuth";
            txt_azimuth.ReadOnly = true;
            txt_azimuth.Size = new System.Drawing.Size(79, 20);
            txt_azimuth.TabIndex = 3;
            // 
            // darkLabel2
            // 
            darkLabel2.AutoSize = true;
            darkLabel2.ForeColor = System.Drawing.Color.FromArgb(220, 220, 220);
            darkLabel2.Location = new System.Drawing.Point(3, 9);
            darkLabel2.Name = "darkLabel2";
            darkLabel2.Size = new System.Drawing.Size(44, 13);
            darkLabel2.TabIndex = 2;
            darkLabel2.Text = "Azimuth";
            darkLabel2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // txt_lat
            // 
            txt_lat.BackColor = System.Drawing.Color.FromArgb(69, 73, 74);
            txt_lat.BorderStyle = BorderStyle.FixedSingle;
            txt_lat.ForeColor = System.Drawing.Color.FromArgb(220, 220, 220);
            txt_lat.Location = new System.Drawing.Point(63, 5);
            txt_lat.Name = "txt_lat";
            txt_lat.Size = new System.Drawing.Size(66, 20);
            txt_lat.TabIndex = 1;
            // 
            // darkLabel1
            // 
            darkLabel1.AutoSize = true;
            darkLabel1.ForeColor = System.Drawing.Color.FromArgb(220, 220, 220);
            darkLabel1.Location = new System.Drawing.Point(5, 9);
            darkLabel1.Name = "darkLabel1";
            darkLabel1.Size = new System.Drawing.Size(45, 13);
            darkLabel1.TabIndex = 0;
            darkLabel1.Text = "Latitude";
            darkLabel1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // btn_PosSet
            // 
            btn_PosSet.Location = new System.Drawing.Point(135, 23);
            btn_PosSet.Name = "btn_PosSet";
            btn_PosSet.Padding = new Padding(5);
            btn_PosSet.Size = new System.Drawing.Size(76, 63);
            btn_PosSet.TabIndex = 0;
            btn_PosSet.Text = "Define Tracker Position on Map";
            // 
            // panel1
            // 
            panel1.BorderStyle = BorderStyle.FixedSingle;
            panel1.Controls.Add(darkLabelConnected);
            panel1.Controls.Add(txtPort);
            panel1.Controls.Add(txt_lon);
            panel1.Controls.Add(txt_lat);
            panel1.Controls.Add(darkLabel5);
            panel1.Controls.Add(darkLabel3);
            panel1.Controls.Add(darkLabel1);
            panel1.Controls.Add(btn_PosSet);
            panel1.Location = new System.Drawing.Point(3, 3);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(213, 88);
            panel1.TabIndex = 3;
            // 
            // darkLabelConnected
            // 
            darkLabelConnected.AutoSize = true;
            darkLabelConnected.BackColor = System.Drawing.Color.Red;
            darkLabelConnected.ForeColor = System.Drawing.Color.FromArgb(220, 220, 220);
            darkLabelConnected.Location = new System.Drawing.Point(140, 5);
            darkLabelConnected.Name = "darkLabelConnected";
            darkLabelConnected.Size = new System.Drawing.Size(61, 13);
            darkLabelConnected.TabIndex = 2;
            darkLabelConnected.Text = "Connection";
            // 
            // txtPort
            // 
            txtPort.BackColor = System.Drawing.Color.FromArgb(69, 73, 74);
            txtPort.BorderStyle = BorderStyle.FixedSingle;
            txtPort.ForeColor = System.Drawing.Color.FromArgb(220, 220, 220);
            txtPort.Location = new System.Drawing.Point(63, 59);
            txtPort.Name = "txtPort";
            txtPort.Size = new System.Drawing.Size(66, 20);
            txtPort.TabIndex = 1;
            txtPort.Leave += txtPort_Leave;
            // 
            // txt_lon
            // 
            txt_lon.BackColor = System.Drawing.Color.FromArgb(69, 73, 74);
            txt_lon.BorderStyle = BorderStyle.FixedSingle;
            txt_lon.ForeColor = System.Drawing.Color.FromArgb(220, 220, 220);
            txt_lon.Location = new System.Drawing.Point(63, 31);
            txt_lon.Name = "txt_lon";
            txt_lon.Size = new System.Drawing.Size(66, 20);
            txt_lon.TabIndex = 1;
            // 
            // darkLabel5
            // 
            darkLabel5.AutoSize = true;
            darkLabel5.ForeColor = System.Drawing.Color.FromArgb(220, 220, 220);
            darkLabel5.Location = new System.Drawing.Point(5, 63);
            darkLabel5.Name = "darkLabel5";
            darkLabel5.Size = new System.Drawing.Size(57, 13);
            darkLabel5.TabIndex = 0;
            darkLabel5.Text = "Listen Port";
            darkLabel5.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // darkLabel3
            // 
            darkLabel3.AutoSize = true;
            darkLabel3.ForeColor = System.Drawing.Color.FromArgb(220, 220, 220);
            darkLabel3.Location = new System.Drawing.Point(5, 35);
            darkLabel3.Name = "darkLabel3";
            darkLabel3.Size = new System.Drawing.Size(54, 13);
            darkLabel3.TabIndex = 0;
            darkLabel3.Text = "Longitude";
            darkLabel3.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // flowLayoutPanel1
            // 
            flowLayoutPanel1.Controls.Add(panel1);
            flowLayoutPanel1.Controls.Add(panel2);
            flowLayoutPanel1.Controls.Add(txt_clients);
            flowLayoutPanel1.Controls.Add(panel3);
            flowLayoutPanel1.Dock = DockStyle.Fill;
            flowLayoutPanel1.Location = new System.Drawing.Point(0, 25);
            flowLayoutPanel1.Name = "flowLayoutPanel1";
            flowLayoutPanel1.Size = new System.Drawing.Size(371, 418);
            flowLayoutPanel1.TabIndex = 4;
            // 
            // panel2
            // 
            panel2.BorderStyle = BorderStyle.FixedSingle;
            panel2.Controls.Add(btn_CW);
            panel2.Controls.Add(btn_CCW);
            panel2.Controls.Add(btn_rssi);
            panel2.Controls.Add(btn_manual);
            panel2.Controls.Add(darkLabel4);
            panel2.Controls.Add(txt_mode);
            panel2.Controls.Add(darkLabel2);
            panel2.Controls.Add(txt_azimuth);
            panel2.Location = new System.Drawing.Point(3, 97);
            panel2.Name = "panel2";
            panel2.Size = new System.Drawing.Size(213, 88);
            panel2.TabIndex = 5;
            // 
            // btn_CW
            // 
            btn_CW.Location = new System.Drawing.Point(102, 55);
            btn_CW.Name = "btn_CW";
            btn_CW.Padding = new Padding(5);
            btn_CW.Size = new System.Drawing.Size(87, 25);
            btn_CW.TabIndex = 5;
            btn_CW.Text = "Rotate CW";
            btn_CW.Click += btn_CW_Click;
            btn_CW.MouseClick += btn_CW_MouseClick;
            btn_CW.MouseDown += btn_CW_MouseDown;
            btn_CW.MouseLeave += btn_CW_MouseLeave;
            btn_CW.MouseUp += btn_CW_MouseUp;
            // 
            // btn_CCW
            // 
            btn_CCW.Location = new System.Drawing.Point(5, 55);
            btn_CCW.Name = "btn_CCW";
            btn_CCW.Padding = new Padding(5);
            btn_CCW.Size = new System.Drawing.Size(91, 25);
            btn_CCW.TabIndex = 5;
            btn_CCW.Text = "Rotate CCW";
            btn_CCW.Click += btn_CCW_Click;
            btn_CCW.Leave += btn_CCW_Leave;
            btn_CCW.MouseClick += btn_CCW_MouseClick;
            btn_CCW.MouseDown += btn_CCW_MouseDown;
            btn_CCW.MouseLeave += btn_CCW_MouseLeave;
            btn_CCW.MouseUp += btn_CCW_MouseUp;
            // 
            // btn_rssi
            // 
            btn_rssi.Location = new System.Drawing.Point(137, 3);
            btn_rssi.Name = "btn_rssi";
            btn_rssi.Padding = new Padding(5);
            btn_rssi.Size = new System.Drawing.Size(71, 25);
            btn_rssi.TabIndex = 4;
            btn_rssi.Text = "RSSI";
            btn_rssi.Click += btn_rssi_Click;
            // 
            // btn_manual
            // 
            btn_manual.Location = new System.Drawing.Point(137, 29);
            btn_manual.Name = "btn_manual";
            btn_manual.Padding = new Padding(5);
            btn_manual.Size = new System.Drawing.Size(71, 25);
            btn_manual.TabIndex = 4;
            btn_manual.Text = "Manual";
            btn_manual.Click += btn_manual_Click;
            // 
            // darkLabel4
            // 
            darkLabel4.AutoSize = true;
            darkLabel4.ForeColor = System.Drawing.Color.FromArgb(220, 220, 220);
            darkLabel4.Location = new System.Drawing.Point(3, 35);
            darkLabel4.Name = "darkLabel4";
            darkLabel4.Size = new System.Drawing.Size(34, 13);
            darkLabel4.TabIndex = 2;
            darkLabel4.Text = "Mode";
            darkLabel4.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // txt_mode
            // 
            txt_mode.BackColor = System.Drawing.Color.FromArgb(69, 73, 74);
            txt_mode.BorderStyle = BorderStyle.FixedSingle;
            txt_mode.ForeColor = System.Drawing.Color.FromArgb(220, 220, 220);
            txt_mode.Location = new System.Drawing.Point(53, 31);
            txt_mode.Name = "txt_mode";
            txt_mode.ReadOnly = true;
            txt_mode.Size = new System.Drawing.Size(79, 20);
            txt_mode.TabIndex = 3;
            // 
            // txt_clients
            // 
            txt_clients.BackColor = System.Drawing.Color.FromArgb(69, 73, 74);
            txt_clients.BorderStyle = BorderStyle.FixedSingle;
            txt_clients.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            txt_clients.ForeColor = System.Drawing.Color.FromArgb(220, 220, 220);
            txt_clients.Location = new System.Drawing.Point(3, 191);
            txt_clients.Multiline = true;
            txt_clients.Name = "txt_clients";
            txt_clients.ReadOnly = true;
            txt_clients.Size = new System.Drawing.Size(213, 88);
            txt_clients.TabIndex = 6;
            // 
            // panel3
            // 
            panel3.BorderStyle = BorderStyle.FixedSingle;
            panel3.Controls.Add(darkCheckBoxUseGps);
            panel3.Controls.Add(txt_range);
            panel3.Controls.Add(darkLabel7);
            panel3.Controls.Add(txt_bearing);
            panel3.Controls.Add(darkLabel6);
            panel3.Location = new System.Drawing.Point(3, 285);
            panel3.Name = "panel3";
            panel3.Size = new System.Drawing.Size(213, 88);
            panel3.TabIndex = 7;
            // 
            // txt_range
            // 
            txt_range.BackColor = System.Drawing.Color.FromArgb(69, 73, 74);
            txt_range.BorderStyle = BorderStyle.FixedSingle;
            txt_range.ForeColor = System.Drawing.Color.FromArgb(220, 220, 220);
            txt_range.Location = new System.Drawing.Point(86, 25);
            txt_range.Name = "txt_range";
            txt_range.ReadOnly = true;
            txt_range.Size = new System.Drawing.Size(57, 20);
            txt_range.TabIndex = 3;
            // 
            // darkLabel7
            // 
            darkLabel7.AutoSize = true;
            darkLabel7.ForeColor = System.Drawing.Color.FromArgb(220, 220, 220);
            darkLabel7.Location = new System.Drawing.Point(3, 29);
            darkLabel7.Name = "darkLabel7";
            darkLabel7.Size = new System.Drawing.Size(76, 13);
            darkLabel7.TabIndex = 2;
            darkLabel7.Text = "Range to UAV";
            darkLabel7.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // txt_bearing
            // 
            txt_bearing.BackColor = System.Drawing.Color.FromArgb(69, 73, 74);
            txt_bearing.BorderStyle = BorderStyle.FixedSingle;
            txt_bearing.ForeColor = System.Drawing.Color.FromArgb(220, 220, 220);
            txt_bearing.Location = new System.Drawing.Point(86, 1);
            txt_bearing.Name = "txt_bearing";
            txt_bearing.ReadOnly = true;
            txt_bearing.Size = new System.Drawing.Size(57, 20);
            txt_bearing.TabIndex = 3;
            // 
            // darkLabel6
            // 
            darkLabel6.AutoSize = true;
            darkLabel6.ForeColor = System.Drawing.Color.FromArgb(220, 220, 220);
            darkLabel6.Location = new System.Drawing.Point(3, 5);
            darkLabel6.Name = "darkLabel6";
            darkLabel6.Size = new System.Drawing.Size(80, 13);
            darkLabel6.TabIndex = 2;
            darkLabel6.Text = "Bearing to UAV";
            darkLabel6.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // timerConnected
            // 
            timerConnected.Enabled = true;
            timerConnected.Interval = 2500;
            timerConnected.Tick += timerConnected_Tick;
            // 
            // darkCheckBoxUseGps
            // 
            darkCheckBoxUseGps.AutoSize = true;
            darkCheckBoxUseGps.Location = new System.Drawing.Point(8, 51);
            darkCheckBoxUseGps.Name = "darkCheckBoxUseGps";
            darkCheckBoxUseGps.Size = new System.Drawing.Size(109, 17);
            darkCheckBoxUseGps.TabIndex = 4;
            darkCheckBoxUseGps.Text = "Use UAV position";
            // 
            // LorlarelWidget
            // 
            Controls.Add(flowLayoutPanel1);
            DefaultDockArea = DarkDockArea.Right;
            DockText = "Lorlarel";
            Name = "LorlarelWidget";
            SerializationKey = "LorlarelWidget";
            Size = new System.Drawing.Size(371, 443);
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            flowLayoutPanel1.ResumeLayout(false);
            flowLayoutPanel1.PerformLayout();
            panel2.ResumeLayout(false);
            panel2.PerformLayout();
            panel3.ResumeLayout(false);
            panel3.PerformLayout();
            ResumeLayout(false);

        }
        #endregion
        /// <summary>
        /// StopRotate sends only while this is true. It is set by the Manual button and by Rotate,
        /// and cleared by the RSSI button.
        /// </summary>
        private bool manual_rotate = false;

        private void btn_manual_Click(object sender, EventArgs e)
        {
            if (pedestral_MAC != 0)
            {
                // Set before StopRotate so that a stop is sent even if the pedestal was not in
                // manual rotation before.
                manual_rotate = true;
                StopRotate();
                LorlarelMsgPedestalModeSelect msg = new LorlarelMsgPedestalModeSelect(
                                    pedestral_MAC,
                                    nt_com.GetSeq(),
                                    2);
                msg.Manual();
                nt_com.SendMessage(msg.Serialize());
            }
        }

        private void btn_rssi_Click(object sender, EventArgs e)
        {
            if (pedestral_MAC != 0)
            {
                // The stop goes out before the flag is cleared, so it is sent only if manual
                // rotation was active. Swapping these two lines would suppress it.
                StopRotate();
                manual_rotate = false;
                LorlarelMsgPedestalModeSelect msg = new LorlarelMsgPedestalModeSelect(
                                    pedestral_MAC,
                                    nt_com.GetSeq(),
                                    2);
                msg.RSSI();
                nt_com.SendMessage(msg.Serialize());
            }
        }

        private void btn_CCW_Click(object sender, EventArgs e)
        {
            Rotate(false);
        }

        private void StopRotate()
        {
            if ((pedestral_MAC != 0) && manual_rotate)
            {
                LorlarelMsgPedestalCommandSet pc = new LorlarelMsgPedestalCommandSet(pedestral_MAC, nt_com.GetSeq(), LorlarelMsgPedestalCommandSet.STOP, 0);
                nt_com.SendMessage(pc.Serialize());
            }
        }
        /// <summary>
        /// Builds the command as a stop and then applies the direction. Each MouseDown, Click and
        /// MouseClick calls this again, so one click can send several rotate commands.
        /// </summary>
        private void Rotate(bool cw = true)
        {
            if (pedestral_MAC != 0)
            {
                // Setting this lets the later MouseUp or MouseLeave send a stop.
                manual_rotate = true;
                LorlarelMsgPedestalCommandSet pc = new LorlarelMsgPedestalCommandSet(pedestral_MAC, nt_com.GetSeq(), LorlarelMsgPedestalCommandSet.STOP, 0);
                if (cw)
                {
                    pc.RotateCW();
                }
                else
                {
                    pc.RotateCCW();
                }
                nt_com.SendMessage(pc.Serialize());
            }
        }

        private void btn_CW_Click(object sender, EventArgs e)
        {
            Rotate(true);
        }

        /// <summary>
        /// Releasing the button or moving the pointer off it stops rotation. This only sends a
        /// command while manual_rotate is true.
        /// </summary>
        private void btn_CW_MouseUp(object sender, MouseEventArgs e)
        {
            StopRotate();
        }

        private void btn_CW_MouseLeave(object sender, EventArgs e)
        {
            StopRotate();
        }

        private void btn_CCW_Leave(object sender, EventArgs e)
        {
            StopRotate();
        }

        private void btn_CCW_MouseUp(object sender, MouseEventArgs e)
        {
            StopRotate();
        }

        private void btn_CCW_MouseLeave(object sender, EventArgs e)
        {
            StopRotate();
        }

        private void btn_CCW_MouseClick(object sender, MouseEventArgs e)
        {
            Rotate(false);
        }

        private void btn_CW_MouseClick(object sender, MouseEventArgs e)
        {
            Rotate(true);
        }

        private void btn_CCW_MouseDown(object sender, MouseEventArgs e)
        {
            Rotate(false);
        }

        private void btn_CW_MouseDown(object sender, MouseEventArgs e)
        {
            Rotate(true);
        }

        /// <summary>
        /// Appends to the node box. The text is rebuilt every tick, and the Contains check keeps
        /// the antenna-position prompt from appearing twice before the next rebuild.
        /// </summary>
        private void UpdateTextBox(string Text = "")
        {
            txt_clients.Text += Text;
            if (antennaLocation.IsEmpty)
            {
                string ts = "\r\nPlease define antenna position\r\n";
                if (!txt_clients.Text.Contains(ts))
                {
                    txt_clients.Text += ts;
                }
            }
        }
        private void timerConnected_Tick(object sender, EventArgs e)
        {
            string cli = "";
            foreach (KeyValuePair<uint, LorlarelMsgGUIShortAutomaticStatusReport> item in m_clients)
            {
                if (item.Value.IsValid && item.Value.data.connected > 0)
                {
                    // For example, key 17 with rssi1 = -65, rssi2 = -70 and range_10m = 250 gives
                    // "17:-065dBm -070dBm 2.5km".
                    cli += string.Format("{0}:{1:D3}dBm {2:D3}dBm {3:F1}km\r\n", item.Key, item.Value.data.rssi1, item.Value.data.rssi2, item.Value.data.range_10m * 0.01f);
                }
            }
            // Replacing the text clears any messages appended since the last tick. Errors and
            // notices therefore show for about one interval unless repeated.
            txt_clients.Text = cli;
            UpdateTextBox();
            // Green requires all three conditions: a status packet, its validity and an active
            // communication object.
            if (lorlarel_pedestral_staus != null
                && lorlarel_pedestral_staus.IsValid
                && nt_com != null && nt_com.IsActive)
            {
                darkLabelConnected.BackColor = System.Drawing.Color.Green;
            }
            else
            {
                darkLabelConnected.BackColor = System.Drawing.Color.Red;
                // Reports the most basic failure first: a communication error, then the age of a
                // stale status, then the absence of any status.
                if (nt_com != null && !nt_com.IsActive)
                {
                    UpdateTextBox("Communication Error:\n" + nt_com.mError);
                }
                else if (lorlarel_pedestral_staus != null)
                {
                    UpdateTextBox(string.Format("Connection timeout: {0}s\n", (int)lorlarel_pedestral_staus.GetAgeSeconds));
                }
                else
                {
                    UpdateTextBox("No antenna data received\n");
                }
            }
            if (antennaLocation.IsEmpty)
            {
                // The home position is used only while no antenna position is set. After
                // UpdateMarker stores it, later ticks take the else branch, so it is applied once
                // unless the location is empty again.
                if (gdGCS.MainView.MavConnection != null
                        && gdGCS.MainView.MavConnection.CurrentState != null
                        && gdGCS.MainView.MavConnection.CurrentState.HomePosition != null
                        && gdGCS.MainView.MavConnection.CurrentState.HomePosition.TimeUsec != 0
                        && gdGCS.MainView.MavConnection.CurrentState.HomePosition.Longitude != 0
                        && gdGCS.MainView.MavConnection.CurrentState.HomePosition.Latitude != 0)
                {
                    // Coordinates are integers in 1e-7 degrees, for example 473977420 becomes
                    // 47.397742.
                    UpdateMarker(new PointLatLng(gdGCS.MainView.MavConnection.CurrentState.HomePosition.Latitude * 1e-07,
                                                gdGCS.MainView.MavConnection.CurrentState.HomePosition.Longitude * 1e-07));
                    UpdateTextBox("using UAV home position");
                }
            }
            else
            {
                txt_lat.Text = string.Format("{0:F6}", antennaLocation.Lat);
                txt_lon.Text = string.Format("{0:F6}", antennaLocation.Lng);

                // A zero latitude or longitude is treated as no fix, and bearing and range are
                // then left unchanged.
                if ((gdGCS.MainView.MavConnection != null)
                                && (gdGCS.MainView.MavConnection.CurrentState != null)
                                && (gdGCS.MainView.MavConnection.CurrentState.GlobalPositionInt != null)
                                && (gdGCS.MainView.MavConnection.CurrentState.GlobalPositionInt.Lat != 0)
                                && (gdGCS.MainView.MavConnection.CurrentState.GlobalPositionInt.Lon != 0))
                {
                    PointLatLngAlt uav = new PointLatLngAlt(gdGCS.MainView.MavConnection.CurrentState.GlobalPositionInt.Lat * 1e-07,
                                            gdGCS.MainView.MavConnection.CurrentState.GlobalPositionInt.Lon * 1e-07);
                    PointLatLngAlt antLocation = new PointLatLngAlt(antennaLocation);

                    // The range is in metres. It is scaled by 0.001 for the "km" display below, and
                    // the 20.0 check further down compares the unscaled metres.
                    double rangeMetres = antLocation.GetDistance(uav);
                    // The bearing, in degrees, is shown with one decimal and is also the value
                    // sent by SetAzimuth below.
                    double bearing = antLocation.GetBearing(uav);

                    txt_bearing.Text = string.Format("{0:F1}°", bearing);
                    txt_range.Text = string.Format("{0:F1}km", rangeMetres * 0.001);

                    if (darkCheckBoxUseGps.Checked)
                    {
                        // Azimuth commands are sent only past this distance, and, like every
                        // command, only once a position packet has given the pedestal's serial.
                        // Each qualifying tick sends one, so with the box checked the tracker is
                        // re-aimed every 2.5 s.
                        if ((rangeMetres > 20.0) && (pedestral_MAC != 0))
                        {
                            LorlarelMsgPedestalCommandSet msg = new LorlarelMsgPedestalCommandSet(
                                                pedestral_MAC,
                                                nt_com.GetSeq(),
                                                LorlarelMsgPedestalCommandSet.STOP, 0);
                            msg.SetAzimuth(bearing);
                            nt_com.SendMessage(msg.Serialize());
                        }
                    }
                }
            }
        }

        DarkLabel darkLabelConnected;
        System.Windows.Forms.Timer timerConnected;
        DarkTextBox txtPort;
        DarkLabel darkLabel5;
        Panel panel3;
        DarkTextBox txt_range;
        DarkLabel darkLabel7;
        DarkTextBox txt_bearing;
        DarkLabel darkLabel6;
        DarkCheckBox darkCheckBoxUseGps;
        DarkTextBox txt_azimuth;
        DarkLabel darkLabel2;
        DarkTextBox txt_lat;
        DarkLabel darkLabel1;
        DarkButton btn_PosSet;
        Panel panel1;
        DarkTextBox txt_lon;
        DarkLabel darkLabel3;
        private FlowLayoutPanel flowLayoutPanel1;
        private Panel panel2;
        private DarkButton btn_CW;
        private DarkButton btn_CCW;
        private DarkButton btn_rssi;
        private DarkButton btn_manual;
        private DarkLabel darkLabel4;
        private DarkTextBox txt_mode;
        private DarkTextBox txt_clients;

        /// <summary>
        /// An unparsable entry throws before the setting changes, so the failure message shows the
        /// old port. If InitializeUdpListener throws instead, the setting has already changed and
        /// the message shows the new port.
        /// </summary>
        private void txtPort_Leave(object sender, EventArgs e)
        {
            try
            {
                if (Properties.Settings.Default.PortListen != int.Parse(txtPort.Text))
                {
                    Properties.Settings.Default.PortListen = int.Parse(txtPort.Text);
                    if (nt_com != null)
                    {
                        nt_com.InitializeUdpListener(Properties.Settings.Default.PortListen);
                        UpdateTextBox($"New connection on port:{Properties.Settings.Default.PortListen}\n");
                    }
                    else
                    {
                        UpdateTextBox($"Connection error, no communication Module avialable\n");
                    }
                }
             }
            catch 
            {
                UpdateTextBox($"Failed connection on port:{Properties.Settings.Default.PortListen}\n");
            }
        }
    }
}
