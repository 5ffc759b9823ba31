// Stand-in for the older SharpPcap device API that src/Valtario uses: it captures through
// SharpPcap 6.3.1 (libpcap) and parses with PacketDotNet 1.4.8.
extern alias LibPcap;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using PacketDotNet;
using LibPcapDevice = LibPcap::SharpPcap.LibPcap.LibPcapLiveDevice;

namespace SharpPcap
{
    public delegate void PacketArrivalEventHandler(object sender, CaptureEventArgs e);
    public delegate void KPacketArrivalEventHandler(object sender, ref CaptureEventArgs e, ref IPPacket pktip, ref TcpPacket pkttcp, ref string sid);

    public enum DeviceMode { Normal }

    /// <summary>
    /// This stub's CaptureEventArgs carries nothing, unlike the one in the older SharpPcap, which
    /// holds the captured packet and the device.
    /// </summary>
    public class CaptureEventArgs : EventArgs
    {
    }

    public class PcapInterface
    {
        public string FriendlyName { get; internal set; }
    }

    public class LivePcapDevice
    {
        public event PacketArrivalEventHandler OnPacketArrival;
        public event KPacketArrivalEventHandler OnKPacketArrival;

        private readonly LibPcapDevice mDevice;

        internal LivePcapDevice(LibPcapDevice device)
        {
            mDevice = device;
            Interface = new PcapInterface { FriendlyName = device.Interface.FriendlyName ?? device.Name };
        }

        public string Name { get { return mDevice.Name; } }
        public string Description { get { return mDevice.Description; } }
        public PcapInterface Interface { get; private set; }
        public string Filter { set { mDevice.Filter = value; } }

        public void Open(DeviceMode mode, int readTimeoutMilliseconds)
        {
            mDevice.OnPacketArrival += mDevice_OnPacketArrival;
            mDevice.Open(new LibPcap::SharpPcap.DeviceConfiguration
            {
                Mode = LibPcap::SharpPcap.DeviceModes.None,
                ReadTimeout = readTimeoutMilliseconds,
                Snaplen = 262144
            });
        }

        public void Capture()
        {
            mDevice.Capture();
        }

        public void Close()
        {
            mDevice.OnPacketArrival -= mDevice_OnPacketArrival;
            mDevice.Close();
        }

        private void mDevice_OnPacketArrival(object sender, LibPcap::SharpPcap.PacketCapture capture)
        {
            CaptureEventArgs e = new CaptureEventArgs();
            if (OnPacketArrival != null)
                OnPacketArrival(this, e);
            LibPcap::SharpPcap.RawCapture raw = capture.GetPacket();
            Packet packet = Packet.ParsePacket(raw.LinkLayerType, raw.Data);
            IPPacket ip = packet.Extract<IPPacket>();
            TcpPacket tcp = packet.Extract<TcpPacket>();
            KPacketArrivalEventHandler handler = OnKPacketArrival;
            if (ip == null || tcp == null || handler == null)
                return;
            // Both directions of a connection get one name: its two endpoints in a fixed order.
            string source = ip.SourceAddress + "_" + tcp.SourcePort;
            string destination = ip.DestinationAddress + "_" + tcp.DestinationPort;
            string sid = string.CompareOrdinal(source, destination) < 0
                ? source + "_" + destination
                : destination + "_" + source;
            handler(this, ref e, ref ip, ref tcp, ref sid);
        }
    }

    public class LivePcapDeviceList : ReadOnlyCollection<LivePcapDevice>
    {
        private static LivePcapDeviceList mInstance;

        private LivePcapDeviceList()
            : base(LibPcap::SharpPcap.LibPcap.LibPcapLiveDeviceList.Instance.Select(d => new LivePcapDevice(d)).ToList())
        {
        }

        public static LivePcapDeviceList Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new LivePcapDeviceList();
                return mInstance;
            }
        }
    }
}
