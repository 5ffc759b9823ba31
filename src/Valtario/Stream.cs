using System.IO;
using PacketDotNet;
using SharpPcap;

namespace Valtario
{
    public abstract class Stream
    {
        protected LivePcapDevice mDev;
        protected string mSid;
        protected int mServerPort;
        protected uint mNextSeq, mNextAck, mNextSeq2, mNextAck2;
        protected bool mLastPkt, mIsOpen, mIgnore;
        protected int mPktCount;
        protected FileStream mFile;

        public Stream(ref LivePcapDevice dev, string sid)
        {
            mDev = dev;
            mSid = sid;
            mDev.OnKPacketArrival += new KPacketArrivalEventHandler(dev_OnKPacketArrival);
        }

        private void dev_OnKPacketArrival(object sender, ref CaptureEventArgs e, ref IPPacket pktip, ref TcpPacket pkttcp, ref string sid)
        {
            if (sid != mSid || mIgnore)
                return;
            mPktCount++;
            if (pkttcp.SourcePort == mServerPort)
                HandleServer(ref pkttcp);
            else
                HandleBrowser(ref pkttcp);
        }

        protected abstract void HandleServer(ref TcpPacket pkt);

        protected abstract void HandleBrowser(ref TcpPacket pkt);

        // Sets the numbers that the browser's ACK of this server segment, and the server segment
        // that follows it, must carry. The expected ack is this segment's sequence plus its payload
        // length, wrapping as uint. Sequence 1000 with 1460 bytes gives 2460.
        protected void SetSeqAck(ref TcpPacket pkt)
        {
            mNextSeq = pkt.AcknowledgmentNumber;
            mNextAck = (uint)(pkt.SequenceNumber + pkt.PayloadData.Length);
            mNextAck2 = mNextSeq;
            mNextSeq2 = mNextAck;
            mLastPkt = true;
        }

        protected void OpenFile(string path)
        {
            mFile = new WriteThroughFile(path);
            mIsOpen = true;
        }

        public void KillStream()
        {
            mDev.OnKPacketArrival -= new KPacketArrivalEventHandler(dev_OnKPacketArrival);
            if (mIsOpen)
            {
                mFile.Close();
                mIsOpen = false;
            }
        }

        // Mono's FileStream keeps small writes back even with a one-byte buffer; this one flushes
        // each write, so the file grows as the packets are captured.
        private class WriteThroughFile : FileStream
        {
            public WriteThroughFile(string path)
                : base(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, 1)
            {
            }

            public override void Write(byte[] array, int offset, int count)
            {
                base.Write(array, offset, count);
                Flush();
            }
        }
    }
}
