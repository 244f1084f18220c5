/*
 * Lets the user choose a network adapter and a port. The adapter choice is remembered as a
 * preferred hardware address and IP, so it can be restored after rescans. init subscribes to the
 * manager and fills the list immediately, so PreferredMAC, PreferredIP and AllowTheAnyAdapter must
 * be set before it. Each manager change is marshalled to the UI thread and rebuilds the items,
 * reselecting through findSuitableFromList. The Adapter setter decides whether a change is
 * significant and announces it through a delayed AdapterChange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DMXRecorder.Model;
using DMXRecorder.View;
using SnappyFiltering;

namespace DMXRecorder.View
{
    /// <summary>
    /// Interaction logic for NetworkSelectorControl.xaml
    /// </summary>
    public partial class NetworkSelectorControl : UserControl
    {
        public delegate void PortChangeHandler(int port);
        public event PortChangeHandler PortChange;

        public delegate void AdapterChangeHandler(NetworkAdapter adapter);
        public event AdapterChangeHandler AdapterChange;

        private bool m_allowTheAnyAdapter;
        private string m_preferredMAC = "";
        private string m_preferredIP = "";
        /// <summary>
        /// Set while the code itself changes the selection, so the SelectionChanged handler does
        /// not treat that change as a new user preference.
        /// </summary>
        private bool m_suspendAdapterUpdate;
        private NetworkAdapter m_curAdapter;
        private DeferredAction m_deferredAdapterChangedAction;
        private NetworkAdapterManager m_manager;

        public NetworkSelectorControl()
        {
            InitializeComponent();

            portBox.MinValue = 1;
            portBox.MaxValue = 65535;
            portBox.DecimalPlaces = 0;

            defaultLabel.Visibility = Visibility.Collapsed;
            broadcastAddressLabel.Visibility = Visibility.Collapsed;

            portBox.ValueChanged += portBox_ValueChanged;
            networkInterfaceBox.SelectionChanged += networkInterfaceBox_SelectionChanged;

            // The deferred action calls fireAdapterChanged after whatever delay the Adapter setter
            // passes to Defer.
            m_deferredAdapterChangedAction = DeferredAction.Create(() =>
            {
                fireAdapterChanged();
            });
        }

        public void init(NetworkAdapterManager manager)
        {
            m_manager = manager;

            m_manager.AdaptersChange += m_manager_AdaptersChange;
            updateNetworkAdapter();
        }

        public bool PortVisible {
            get {
                return portGrid.Visibility == Visibility.Visible;
            }
            set {
                portGrid.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool AdapterLabelVisible {
            get {
                return adapterLabel.Visibility == Visibility.Visible;
            }
            set {
                adapterLabel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool BroadcastAddressVisible {
            get {
                return broadcastAddressLabel.Visibility == Visibility.Visible;
            }
            set {
                broadcastAddressLabel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Only shows the hint label; the port box value is not changed.
        /// </summary>
        public int DefaultPort {
            set {
                defaultLabel.Visibility = Visibility.Visible;
                var desc = "default is " + value;
                defaultLabel.Content = desc;
                defaultLabel.ToolTip = desc;
            }
        }

        public int Port {
            get {
                return (int)portBox.Value;
            }
            // PortChange fires on every assignment, including each value change from portBox.
            set {
                portBox.Value = value;
                if (PortChange != null)
                    PortChange(value);
            }
        }

        public NetworkAdapter Adapter {
            get {
                return m_curAdapter;
            }
            // Same mac, ip, broadcast address and connection state only refreshes the selection.
            // Otherwise the event is deferred: 5000 ms when only the address of the same adapter
            // changed, and 200 ms for a different adapter, a first assignment or a connection
            // change. For example, a new DHCP address on the current adapter waits 5 s.
            set {
                if (value == null)
                    return;

                var adaptersMatching = m_curAdapter != null && m_curAdapter.mac == value.mac;
                var ipsChanged = adaptersMatching && (m_curAdapter.ip != value.ip || m_curAdapter.broadcastIp != value.broadcastIp);
                var connectionChanged = m_curAdapter == null || m_curAdapter.connected != value.connected;

                if(adaptersMatching && !ipsChanged && !connectionChanged)
                {
                    updateSelectedItem(value);
                    return;
                }   

                m_curAdapter = value;
                // Updates the preferred IP to the adapter's current address, so the next rescan
                // matches it at the highest score.
                if(m_curAdapter.mac == m_preferredMAC && m_curAdapter.connected)
                    m_preferredIP = m_curAdapter.ip;
                updateSelectedItem(value);
                var refreshDelay = ipsChanged && !connectionChanged ? 5000 : 200;
                // The busy indicator stays on until fireAdapterChanged runs.
                adapterRefreshing.IsActive = true;
                m_deferredAdapterChangedAction.Defer(TimeSpan.FromMilliseconds(refreshDelay));
            }
        }

        private void fireAdapterChanged()
        {
            adapterRefreshing.IsActive = false;
            if (AdapterChange != null)
                AdapterChange(m_curAdapter);
        }

        private void updateSelectedItem(NetworkAdapter adapter)
        {
            // Setting SelectedItem raises SelectionChanged immediately, which calls Adapter again.
            // That call takes the early-return branch because the adapter matches.
            m_suspendAdapterUpdate = true;
            networkInterfaceBox.SelectedItem = adapter;
            broadcastAddressLabel.Content = "broadcast to " + adapter.broadcastIp;
            m_suspendAdapterUpdate = false;
        }

        public string PreferredMAC
        {
            get { return m_preferredMAC; }
            set { m_preferredMAC = value; }
        }

        public string PreferredIP
        {
            get { return m_preferredIP; }
            set { m_preferredIP = value; }
        }

        public bool AllowTheAnyAdapter
        {
            get { return m_allowTheAnyAdapter; }
            set { m_allowTheAnyAdapter = value; }
        }

        /// <summary>
        /// Works on the manager's copy, so inserting the any adapter leaves the shared list
        /// unchanged. Clearing items raises a null selection, which the handler ignores.
        /// </summary>
        private void updateNetworkAdapter()
        {
            adapterRefreshing.IsActive = false;

            networkInterfaceBox.Items.Clear();

            var adapters = m_manager.NetworkAdapters;
            if(AllowTheAnyAdapter)
                adapters.Insert(0, m_manager.AnyAdapter);

            NetworkAdapter adapter = NetworkAdapter.findSuitableFromList(adapters, m_preferredMAC, m_preferredIP);

            // not connected adapter?
            if (!adapters.Contains(adapter))
                adapters.Add(adapter);

            foreach (NetworkAdapter na in adapters)
                networkInterfaceBox.Items.Add(na);

            Adapter = adapter;
        }

        void m_manager_AdaptersChange(List<NetworkAdapter> adapters)
        {
            // The manager may raise its event on a non-UI thread. The passed list is ignored and
            // the adapters are read again on the UI thread.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                updateNetworkAdapter();
            }));
        }

        void networkInterfaceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var newAdapter = (networkInterfaceBox.SelectedItem as NetworkAdapter);
            if (newAdapter != null)
            {
                // Only a user's choice records new preferences. Programmatic selections are
                // already flagged by updateSelectedItem.
                if(!m_suspendAdapterUpdate)
                {
                    m_preferredMAC = newAdapter.mac;
                    m_preferredIP = newAdapter.ip;
                }
                Adapter = newAdapter;
            }
        }

        void portBox_ValueChanged(NumericEntryControl control)
        {
            Port = (int)portBox.Value;
        }
    }

    
}
