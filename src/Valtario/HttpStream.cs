using System;
using System.Text;
using System.Timers;
using MegaDownloader;
using PacketDotNet;
using SharpPcap;

namespace Valtario
{
    public class HttpStream : Stream
    {
        // Properties
        private readonly FileMaster mFm = new FileMaster();
        /// <summary>
        /// The interval is in milliseconds, so 180000 ms is the three minutes a demo capture may
        /// run.
        /// </summary>
        private readonly Timer mDemoTimer = new Timer(180000);
        private bool mDemo = true;

        public HttpStream(ref LivePcapDevice dev, string sid)
            : base(ref dev, sid)
        {
            mServerPort = 80;
            // The timer stays off until a video response opens the file, so the three minutes
            // count from the start of saving.
            mDemoTimer.Enabled = false;
            mDemoTimer.Elapsed += mDemoTimer_Elapsed;
        }

        void mDemoTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            mDemoTimer.Enabled = false;
            // The timer turns itself off, so it fires once; setting mIgnore then stops further
            // capture on this stream.
            mIgnore = true;
        }

        protected override void HandleServer(ref TcpPacket pkt)
        {
            // An mNextSeq of zero means no video response has been matched on this stream yet.
            if (mNextSeq != 0) // not the first time we get data
            {
                var inOrder = false;
                if (!mLastPkt) // if we got ACK for the http response
                {
                    // Only a segment carrying the expected numbers advances the tracking and is
                    // written below, so a retransmitted or early segment is left out.
                    if (mNextSeq == pkt.SequenceNumber && mNextAck == pkt.AcknowledgmentNumber)
                    {
                        SetSeqAck(ref pkt);
                        inOrder = true;
                    }
                }
                else // if we got ACK for the http request
                {
                    if (mNextSeq2 == pkt.SequenceNumber && mNextAck2 == pkt.AcknowledgmentNumber)
                    {
                        SetSeqAck(ref pkt);
                        inOrder = true;
                    }
                }
                if (mIsOpen && inOrder) // if we have an opened file
                {
                    mFile.Write(pkt.PayloadData, 0, pkt.PayloadData.Length);
                }
            }
            else if (pkt.PayloadData.Length >= 20) // if we haven't got a download link and this packet is greater then 20 byte
            {

                // These byte checks on the status line reject most payloads before the whole
                // payload is decoded as ASCII. Bytes 7 and 8 are not checked.
                if (pkt.PayloadData[0] != 72)
                {
                    return;
                }
                if (pkt.PayloadData[1] != 84 || pkt.PayloadData[2] != 84 || pkt.PayloadData[3] != 80)
                {
                    return;
                }
                if (pkt.PayloadData[4] != 47 || pkt.PayloadData[5] != 49 || pkt.PayloadData[6] != 46)
                {
                    return;
                }
                if (pkt.PayloadData[9] != 50 || pkt.PayloadData[10] != 48 || pkt.PayloadData[11] != 48)
                {
                    return;
                }

                var curStr = Encoding.ASCII.GetString(pkt.PayloadData);
                // Either video type gives a download link; when the FLV header comes with the
                // response headers, saving starts from there.
                if (curStr.Contains("Content-Type: video/x-flv") || curStr.Contains("Content-Type: video/flv"))
                {
                    SetSeqAck(ref pkt);
                    OpenFile(mFm.GetPath() + mSid + "_tmp.flv");
                    if (mDemo)  mDemoTimer.Enabled = true;
                    // Writing from this offset leaves out the HTTP headers that come before the
                    // video data in this packet; a packet of headers alone writes nothing.
                    var pos = curStr.IndexOf("FLV", StringComparison.Ordinal);
                    if (mIsOpen && pos >= 0)
                    {
                        mFile.Write(pkt.PayloadData, pos, pkt.PayloadData.Length - pos);
                    }
                }
            }
        }

        protected override void HandleBrowser(ref TcpPacket pkt)
        {
            if (mNextSeq != 0)
            {
                if (mLastPkt)
                {
                    if (mNextSeq == pkt.SequenceNumber && mNextAck == pkt.AcknowledgmentNumber)
                    {
                        // A matching browser packet sets the numbers the next server segment must
                        // carry. Its ack becomes the expected sequence, and its sequence plus
                        // payload length becomes the expected ack.
                        mNextSeq = pkt.AcknowledgmentNumber;
                        mNextAck = (uint)(pkt.SequenceNumber + pkt.PayloadData.Length);
                        mNextAck2 = mNextSeq;
                        mNextSeq2 = mNextAck;
                        mLastPkt = false;
                    }
                }
                else
                {
                    if (mNextSeq2 == pkt.SequenceNumber && mNextAck2 == pkt.AcknowledgmentNumber)
                    {
                        mNextSeq = pkt.AcknowledgmentNumber;
                        mNextAck = (uint)(pkt.SequenceNumber + pkt.PayloadData.Length);
                        mNextAck2 = mNextSeq;
                        mNextSeq2 = mNextAck;
                        mLastPkt = false;
                    }
                }
            }
            else
            {
                if (pkt.PayloadData.Length < 7) return;
                if (pkt.PayloadData[0] != 71)
                {
                    // The stream is ignored after more than ten packets without a request of the
                    // expected form.
                    if (mPktCount > 10)
                    {
                        mIgnore = true;
                        Console.WriteLine(DateTime.Now + " " + mSid + " Now started ignoring");
                    }
                }
                else
                {
                    if (pkt.PayloadData[1] != 69)
                    {
                        return;
                    }
                    if (pkt.PayloadData[2] != 84)
                    {
                        return;
                    }
                    if (pkt.PayloadData[3] != 32)
                    {
                        return;
                    }
                    if (pkt.PayloadData[4] != 47)
                    {
                        return;
                    }
                    // A new request resets the tracking, so the next matching response starts a
                    // fresh capture.
                    mLastPkt = false;
                    mNextSeq = 0;
                    mNextAck = 0;
                }
            }
        }

        
    }
}
