/*
 * Holds one TXL message and also serves as its own reply slot. The sender calls writeObject, sends
 * the frame and waits; the receiver stores the decoded reply with setResponse and then calls
 * notify. The body is encoded, deflated when zip is 1, and scrambled last, in the order that
 * MessageMapping.Decode undoes.
 */
using System;
using System.Threading;

namespace IPIProtocol
{
    /// <summary>
    /// 一条TXL消息（头 + 消息体），同时是同步请求的等待槽：
    /// 发送方wait，接收线程setResponse + notify（通知可能先于wait到达；同一对象可重发）。
    /// </summary>
    public class MessageInfo
    {
        /// <summary>
        /// An AutoResetEvent keeps a notify that arrives before wait, but one successful wait uses
        /// it up, so a second wait blocks until the next notify.
        /// </summary>
        private readonly AutoResetEvent signal = new AutoResetEvent(false);
        private volatile MessageInfo response;

        public MessageHeader Header { get; private set; }

        /// <summary>消息体对象（请求类或解码出的响应类，空消息体为null）</summary>
        public object Mbody { get; set; }

        /// <summary>消息体加解密所用的加密因子</summary>
        public ulong EncryptFactor { get; set; }

        public MessageInfo(MessageHeader header, object body)
        {
            Header = header;
            Mbody = body;
        }

        /// <summary>等待响应，收到返回true，超时返回false</summary>
        public bool wait(int ms)
        {
            return signal.WaitOne(ms);
        }

        public MessageInfo getResponse()
        {
            return response;
        }

        public void setResponse(MessageInfo rsp)
        {
            response = rsp;
        }

        public void notify()
        {
            signal.Set();
        }

        /// <summary>
        /// 生成整帧：16字节头 + 消息体（编码，zip==1时deflate，再用EncryptFactor扰码）。
        /// 每次写出即开始新一轮请求，清除上一次的响应。
        /// </summary>
        public byte[] writeObject()
        {
            // Clearing both the old reply and any leftover signal here stops a resend from
            // returning the previous round's response at once.
            response = null;
            signal.Reset();
            byte[] body = Mbody == null ? new byte[0] : BodyCodec.Write(Mbody);
            if (body.Length > 0)
            {
                if (Header.zip == 1)
                {
                    body = BodyCodec.Deflate(body);
                }
                BodyCodec.Scramble(body, EncryptFactor);
            }
            int total = MessageHeader.LENGTH + body.Length;
            // The header length field has 24 bits, so the largest frame is 16777215 bytes.
            if (total > 0xFFFFFF)
            {
                throw new InvalidOperationException("消息过长：" + total);
            }
            byte[] frame = new byte[total];
            Header.TotalLength = total;
            Header.Write(frame);
            Buffer.BlockCopy(body, 0, frame, MessageHeader.LENGTH, body.Length);
            return frame;
        }
    }
}
