using System;
using System.Text;
using PacketDotNet;
using SharpPcap;

namespace Valtario
{
    public class RtmpStream: Stream
        {
        public RtmpStream(ref LivePcapDevice dev, string sid)
            : base(ref dev, sid)
        {
            // 1935 is the standard RTMP port.
            mServerPort = 1935;
        }


        protected override void HandleServer(ref TcpPacket pkt)
        {
            string curStr;
            // Once locked, only the packet whose seq/ack equals the expected pair is written.
            // Retransmits and out-of-order packets are dropped.
            if (mNextSeq!=0)
            {
                bool inOrder = false;
                // mLastPkt picks the expectation pair. While it is true, the browser's reply to
                // the metadata is still pending, and server packets are checked against the second
                // pair.
                if (mLastPkt == false)
                {
                    if (mNextSeq == pkt.SequenceNumber && mNextAck == pkt.AcknowledgmentNumber)
                    {
                        SetSeqAck(ref pkt);
                        inOrder = true;
                    }
                }
                else
                {
                    if (mNextSeq2 == pkt.SequenceNumber && mNextAck2 == pkt.AcknowledgmentNumber)
                    {
                        SetSeqAck(ref pkt);
                        inOrder = true;
                    }
                }
                if (mIsOpen && inOrder)
                {
                    mFile.Write(pkt.PayloadData, 0, pkt.PayloadData.Length);
                   
                }

            }
            else
            {
                // Bytes.Length includes headers, so "small" means under 1000 bytes on the wire.
                if (pkt.Bytes.Length<1000)
                    mPktCount++;
                else
                {
                    // After more than 40 packets without metadata, the stream stops looking for
                    // one.
                    if (mPktCount > 40)
                    {
                        mIgnore = true;
                        Console.WriteLine(DateTime.Now.ToString() + " " + mSid +  " Now started ignoring");
                    }
                    else
                    {
                        curStr = System.Text.Encoding.ASCII.GetString(pkt.PayloadData);
                        // A large server packet carrying "onMetaData" starts the capture.
                        if (curStr.IndexOf("onMetaData") >= 0)
                        {
                            // The browser's next packet must have seq equal to this ack and ack
                            // equal to this seq plus payload, e.g. seq 1000 with 1400 bytes
                            // expects ack 2400.
                            mNextSeq = pkt.AcknowledgmentNumber;
                            // The UInt32 cast wraps the sum around the 32-bit sequence space.
                            mNextAck = (UInt32)(pkt.SequenceNumber + pkt.PayloadData.Length);
                            mLastPkt = true;
                            Console.WriteLine("RTMP this seq=" + pkt.SequenceNumber.ToString() + " ack=" + pkt.AcknowledgmentNumber.ToString() +
                                                    " Next seq=" + mNextSeq.ToString() + " ack="
                                                    + mNextAck.ToString());
                        }
                        else
                            mPktCount++;
                    }
                }
            }
        }

        protected override void HandleBrowser(ref TcpPacket pkt)
        {
            if (mNextSeq != 0)
            {
                if (mLastPkt == true )
                {
                    if (mNextSeq == pkt.SequenceNumber && mNextAck == pkt.AcknowledgmentNumber)
                     {
                         Console.WriteLine("browser " + mLastPkt.ToString());
                         // From the browser packet, derive the server's next seq (browser ack) and
                         // ack (browser seq + payload).
                         mNextSeq = pkt.AcknowledgmentNumber;
                         mNextAck = (UInt32)(pkt.SequenceNumber + pkt.PayloadData.Length);
                         // The second pair holds the same expectation seen from the browser side,
                         // with seq and ack swapped.
                         mNextAck2 = mNextSeq;
                         mNextSeq2 = mNextAck;
                         // Clearing mLastPkt lets HandleServer check server packets against the
                         // first pair.
                         mLastPkt = false;
                         Console.WriteLine("this seq=" + pkt.SequenceNumber.ToString() + " ack=" + pkt.AcknowledgmentNumber.ToString() +
                                               " Next seq=" + mNextSeq.ToString() + " ack=" + mNextAck.ToString());
                     }
                }
                else
                {
                    if (mNextSeq2 == pkt.SequenceNumber && mNextAck2 == pkt.AcknowledgmentNumber)
                    {
                        Console.WriteLine("browser " + mLastPkt.ToString());
                        mNextSeq = pkt.AcknowledgmentNumber;
                        mNextAck = (UInt32)(pkt.SequenceNumber + pkt.PayloadData.Length);
                        mNextAck2 = mNextSeq;
                        mNextSeq2 = mNextAck;
                        mLastPkt = false;
                        Console.WriteLine("RTMP this seq=" + pkt.SequenceNumber.ToString() + " ack=" + pkt.AcknowledgmentNumber.ToString() +
                                              " Next seq=" + mNextSeq.ToString() + " ack=" + mNextAck.ToString());
                    }


                }
                
                

            }


        }


    }
}
