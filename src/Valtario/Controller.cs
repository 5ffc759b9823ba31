using System;
using System.Collections.Generic;
using SharpPcap;

using PacketDotNet;
using System.Collections;
using System.Timers;

namespace Valtario
{
    public class Controller
    {
        private LivePcapDevice device;
        private int mDeviceIndex = 0;
        private string mDeviceDesc = "";
        Hashtable ht; // Contains Sid and all Streams corresponding to it
        Hashtable hts; // Contains Sid and each stream's last packet received time
        System.Timers.Timer tmr;
        double mPktCount = 0;
        public Controller()
        {

            
        }

        public bool SetDeviceIndex(int idx)
        {
            mDeviceIndex = idx;
            LivePcapDeviceList devices = LivePcapDeviceList.Instance;
            // Valid indices are 0 to Count - 1.
            if ((idx+1)  > devices.Count)
                return false;
            mDeviceDesc = devices[idx].Interface.FriendlyName;
            return true;
        }

        public string DeviceDesc()
        {
            return mDeviceDesc;
        }

        public void Start()
        {
            LivePcapDeviceList devices = LivePcapDeviceList.Instance;
            device = devices[mDeviceIndex];
            mDeviceDesc = device.Interface.FriendlyName;
            
            device.OnPacketArrival +=
                new PacketArrivalEventHandler(device_OnPacketArrival);

            device.OnKPacketArrival += new KPacketArrivalEventHandler(device_OnKPacketArrival);

            int readTimeoutMilliseconds = 2000;
            device.Open(DeviceMode.Normal, readTimeoutMilliseconds);
            // BPF "ip" matches IPv4 only, so IPv6 traffic never reaches the handlers.
            device.Filter = "ip and tcp";
            ht = new Hashtable();
            hts = new Hashtable();
            tmr = new System.Timers.Timer();
            // AutoReset keeps the timer firing every interval on a thread-pool thread, alongside
            // packet arrival.
            tmr.AutoReset = true;
            tmr.Interval = 60000; // 60 sec
            tmr.Elapsed += new System.Timers.ElapsedEventHandler(On_tmr);
            tmr.Start();
            // Capture blocks until capturing stops, so Start does not return while sniffing, and
            // Close runs only afterwards.
            device.Capture();
            device.Close();
        }

        private void On_tmr(object sender, System.Timers.ElapsedEventArgs e)
        {
            DateTime pkttime=new DateTime();
            // Streams silent for over 180 s are dropped. With a 60 s check interval, a stream may
            // linger up to about 240 s after its last packet.
            DateTime cutoff = System.DateTime.Now.AddSeconds(-180);
            // Expired ids are collected first because a Hashtable cannot be modified while its
            // keys are enumerated.
            ArrayList del = new ArrayList();
            Stream s;
            foreach (string sid in hts.Keys)
            {
                pkttime = (DateTime)hts[sid];
                if (System.DateTime.Compare(pkttime, cutoff) < 0)
                {
                    del.Add(sid);
                    
                }
                
                
            }
            foreach (string sid in del)
            {

                // Relies on ht and hts always holding the same keys, since both are added together
                // when a stream appears.
                s = (Stream)ht[sid];
                s.KillStream();
                ht.Remove(sid);
                hts.Remove(sid);
            }
                ShowStreamCount();
            
        }

        private void ShowStreamCount()
        {
            Console.WriteLine(System.DateTime.Now.ToString() + "  Total Streams=" + ht.Count.ToString() + "   hts="
                + hts.Count.ToString());

        }

        private void device_OnPacketArrival(object sender, CaptureEventArgs e)
        {
           
        }

        private void device_OnKPacketArrival(object sender, ref  CaptureEventArgs e, ref IPPacket pktip, ref TcpPacket pkttcp, ref string sid)
        {
            mPktCount++;
            // Port 80 is tested first, so port 80 wins when both ports appear. TCP on other ports
            // is counted but ignored.
            if (pkttcp.SourcePort == 80 || pkttcp.DestinationPort == 80)
            {
                // One Stream per sid. Later packets only refresh the last-seen time used by
                // On_tmr.
                if (ht.ContainsKey(sid) == false)
                {
                    ht.Add(sid, new HttpStream(ref device, sid));
                    hts.Add(sid, System.DateTime.Now);
                    
                    Console.WriteLine("Adding Http Stream " +sid);
                }
                else
                    hts[sid] = System.DateTime.Now;
                

            }
            else if (pkttcp.SourcePort == 1935 || pkttcp.DestinationPort == 1935)
            {
                if (ht.ContainsKey(sid) == false)
                {
                    ht.Add(sid, new RtmpStream(ref device, sid));
                    hts.Add(sid, System.DateTime.Now);
                    Console.WriteLine("Adding Rtmp Stream " + sid);
                }
                else
                    hts[sid] = System.DateTime.Now;
            }
        }

        
        private void ShowDevices()
        {
            // Retrieve the device list
            LivePcapDeviceList devices = LivePcapDeviceList.Instance;

            // If no device exists, print error
            if (devices.Count < 1)
            {
                Console.WriteLine("No device found on this machine");
                return;
            }

            Console.WriteLine("The following devices are available on this machine:");
            Console.WriteLine("----------------------------------------------------");
            Console.WriteLine();

            // Print out the available devices
            int i = 0;
            foreach(LivePcapDevice dev in devices)
            {
                Console.WriteLine("{0}) {1} {2}", i, dev.Name, dev.Description);
                i++;
            }
            Console.WriteLine();

        }

        private void delme()
        {
        }
    }
}
