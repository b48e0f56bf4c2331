/*
 * Lists the machine's usable network interfaces in a drop-down and, on a scan click, queries
 * Zeroconf for "_elocs._tcp.local." services on one chosen interface or on every listed one.
 * Drop-down item 0 stands for all interfaces, and item i maps to NetworkInterfaces[i-1], so the
 * array and the drop-down items must stay in the same order. Each result becomes a DNSHost, the
 * list is bound to dnsList, and the status text shows how many were found. Clicking a host's grid
 * opens its IP address over http.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Zeroconf;

namespace ZeroconfTest.NetFx
{
    internal class DNSHost
    {
        private readonly string name;
        private readonly string ipAddress;

        public string IpAddress
        {
            get { return this.ipAddress; }
        }

        public string Name
        {
            get { return this.name; }
        }

        public DNSHost(string Name, string IP)
        {
            this.name = Name;
            this.ipAddress = IP;
        }
    }


    public partial class MainWindow : Window
    {
        /// <summary>
        /// Filled once in the constructor; its order matches drop-down items 1 to n.
        /// </summary>
        private NetworkInterface[] NetworkInterfaces;

        public MainWindow()
        {
            this.InitializeComponent();
            this.NetworkInterfaces = this.GetAllNetworkInterfaces();
            // This extra first entry is why ScanEngines treats index 0 as "all" and subtracts one
            // from every other index.
            this.NetworkInterfaceDropDown.Items.Add("Alle Netzwerkschnittstellen");
            foreach (var adapter in this.NetworkInterfaces)
            {
                this.NetworkInterfaceDropDown.Items.Add(adapter.Name);
            }
            this.NetworkInterfaceDropDown.SelectedIndex = 0;
        }


        private async void Scan_Click(object sender, RoutedEventArgs e)
        {
            this.txtStatus.Text = "Wird gescannt...";

            List<DNSHost> engines = new List<DNSHost>();
            try
            {
                // On an exception, engines stays the empty list, so the count check below sets the
                // same not-found text again.
                engines = await this.ScanEngines();
            }
            catch (Exception)
            {
                this.txtStatus.Text = "Kein talnera Smart Home gefunden!";
            }
            this.dnsList.ItemsSource = engines;

            int count = engines.Count();
            if (count == 0)
            {
                this.txtStatus.Text = "Kein talnera Smart Home gefunden!";
            }
            else
            {
                this.txtStatus.Text = string.Format("{0} talnera Smart Home gefunden!", count);
            }
        }


        private async Task<List<DNSHost>> ScanEngines()
        {
            List<DNSHost> engines = new List<DNSHost>();
            int selectedNetworkAdapator = this.NetworkInterfaceDropDown.SelectedIndex;
            int networkInterfaceId = 0;

            // SelectedIndex is -1 when nothing is selected; that case yields an empty list rather
            // than an error.
            if (selectedNetworkAdapator < 0 || this.NetworkInterfaces == null)
            {
                return engines;
            }

            if (selectedNetworkAdapator == 0)
            {
                // All network interfaces
                foreach (var networkInterface in this.NetworkInterfaces)
                {
                    // Interfaces are scanned one after another, and a failure on one interface
                    // skips only that interface, keeping results already gathered from the others.
                    try
                    {
                        networkInterfaceId = this.GetIndexOfNetworkInterface(networkInterface);
                        engines.AddRange(await this.ScanEnginesFromNetworkInterface(networkInterfaceId));
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
                return engines;
            }

            // Converts the drop-down position to an array position, e.g. SelectedIndex 3 selects
            // NetworkInterfaces[2].
            selectedNetworkAdapator = selectedNetworkAdapator - 1;

            // Guards against the drop-down holding more entries than the array.
            if (selectedNetworkAdapator >= this.NetworkInterfaces.Length)
            {
                return engines;
            }

            // Unlike the "all" branch, an exception here propagates to Scan_Click.
            networkInterfaceId = this.GetIndexOfNetworkInterface(this.NetworkInterfaces[selectedNetworkAdapator]);
            engines = await this.ScanEnginesFromNetworkInterface(networkInterfaceId);

            return engines;
        }


        /// <summary>
        /// The id is the IPv4 interface index from GetIndexOfNetworkInterface, not a position in
        /// NetworkInterfaces.
        /// </summary>
        private async Task<List<DNSHost>> ScanEnginesFromNetworkInterface(int networkInterfaceId)
        {
            List<DNSHost> engines = new List<DNSHost>();
            IReadOnlyList<IZeroconfHost> results = await ZeroconfResolver.ResolveAsync(
                "_elocs._tcp.local.", // The name of the service to search for.
                networkInterfaceId    // The ID of the network interface to search on.
                );

            foreach (var host in results)
            {
                engines.Add(new DNSHost(host.DisplayName, host.IPAddress));
            }
            return engines;
        }


        private NetworkInterface[] GetAllNetworkInterfaces()
        {
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            if (networkInterfaces == null)
            {
                return new NetworkInterface[0];
            }

            // Interfaces with Unknown status are kept as well as those that are Up.
            networkInterfaces = networkInterfaces.Where(n => n.OperationalStatus == OperationalStatus.Up || n.OperationalStatus == OperationalStatus.Unknown).ToArray();
            // Drops loopback and any interface whose name or description contains "virtual" in any
            // letter case.
            networkInterfaces = networkInterfaces.Where(n => !n.Description.ToLower().Contains("virtual") && !n.Name.ToLower().Contains("virtual") && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToArray();
            return networkInterfaces;
        }


        private int GetIndexOfNetworkInterface(NetworkInterface networkInterface)
        {
            return networkInterface.GetIPProperties().GetIPv4Properties().Index;
        }

        private void GripPanel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The grid's DataContext is the DNSHost item bound through dnsList.ItemsSource; the
            // casts throw if the sender is anything else.
            var host = (DNSHost)((System.Windows.Controls.Grid)sender).DataContext;
            Process.Start("http://" + host.IpAddress);
        }
    }
}
