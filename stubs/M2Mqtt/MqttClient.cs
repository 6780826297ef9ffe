// Stand-in for the M2Mqtt library (uPLibrary.Networking.M2Mqtt), which no registry serves here:
// a small MQTT 3.1.1 client on a TcpClient with only the members MQTTPublisher and PrinterStatusService use.
// Publish and Subscribe only send; the reader thread answers the broker's part of the QoS 1/2 handshakes
// and raises MqttMsgPublishReceived, so a handler may publish without blocking it.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt.Messages;
using uPLibrary.Networking.M2Mqtt.Utility;

namespace uPLibrary.Networking.M2Mqtt
{
    public enum MqttSslProtocols { None }

    public class MqttClient
    {
        private readonly string host;
        private readonly int port;
        private readonly object writeLock = new object();
        private TcpClient tcp;
        private Stream stream;
        private int lastId;
        private volatile bool connected;

        public event EventHandler<MqttMsgPublishEventArgs> MqttMsgPublishReceived;

        public MqttClient(string brokerHostName) : this(brokerHostName, 1883, false, MqttSslProtocols.None, null, null)
        {
        }

        public MqttClient(string brokerHostName, int brokerPort, bool secure, MqttSslProtocols sslProtocol,
            RemoteCertificateValidationCallback userCertificateValidationCallback, LocalCertificateSelectionCallback userCertificateSelectionCallback)
        {
            host = brokerHostName;
            port = brokerPort;
        }

        public MqttClient(string brokerHostName, int brokerPort, bool secure, X509Certificate caCert, X509Certificate clientCert, MqttSslProtocols sslProtocol)
            : this(brokerHostName, brokerPort, secure, sslProtocol, null, null)
        {
        }

        public bool IsConnected { get { return connected; } }

        // Opens the connection and waits for the broker's CONNACK; returns its return code (0 = accepted)
        public byte Connect(string clientId)
        {
            Close();
            tcp = new TcpClient(host, port);
            stream = tcp.GetStream();
            // protocol name "MQTT", level 4, clean session, no keep alive
            Send(0x10, MqttPacket.Concat(MqttPacket.String("MQTT"), new byte[] { 4, 0x02, 0, 0 }, MqttPacket.String(clientId)));
            tcp.ReceiveTimeout = 10000;
            byte[] connack;
            if (MqttPacket.Read(stream, out connack) >> 4 != 2)
                throw new IOException("The broker did not answer CONNACK");
            tcp.ReceiveTimeout = 0;
            connected = connack[1] == 0;
            TcpClient link = tcp;
            if (connected)
                new Thread(() => ReadLoop(link)) { IsBackground = true }.Start();
            else
                Close();
            return connack[1];
        }

        // Closes quietly when there is no live connection
        public void Disconnect()
        {
            if (connected)
                Send(0xE0, new byte[0]);
            Close();
        }

        private void Close()
        {
            connected = false;
            if (tcp != null)
                tcp.Close();
        }

        public ushort Publish(string topic, byte[] message, byte qosLevel, bool retain)
        {
            ushort id = qosLevel > 0 ? NextId() : (ushort)0;
            byte[] packetId = qosLevel > 0 ? MqttPacket.Id(id) : new byte[0];
            Send((byte)(0x30 | qosLevel << 1 | (retain ? 1 : 0)), MqttPacket.Concat(MqttPacket.String(topic), packetId, message));
            return id;
        }

        public ushort Subscribe(string[] topics, byte[] qosLevels)
        {
            ushort id = NextId();
            byte[] body = MqttPacket.Id(id);
            for (int i = 0; i < topics.Length; i++)
                body = MqttPacket.Concat(body, MqttPacket.String(topics[i]), new byte[] { qosLevels[i] });
            Send(0x82, body);
            return id;
        }

        private ushort NextId()
        {
            return (ushort)(Interlocked.Increment(ref lastId) % 65535 + 1);
        }

        private void Send(byte header, byte[] body)
        {
            lock (writeLock)
            {
                try
                {
                    MqttPacket.Write(stream, header, body);
                }
                catch (Exception)
                {
                    // a broken link: not connected any more, so that the caller connects again
                    Close();
                }
            }
        }

        private void ReadLoop(TcpClient link)
        {
            try
            {
                while (connected)
                {
                    byte[] body;
                    int header = MqttPacket.Read(link.GetStream(), out body);
                    int type = header >> 4;
                    if (type == 3)
                    {
                        // PUBLISH: answer PUBACK (QoS 1) or PUBREC (QoS 2), then hand it on
                        int qos = (header >> 1) & 3;
                        int topicLength = body[0] << 8 | body[1];
                        int start = 2 + topicLength + (qos > 0 ? 2 : 0);
                        if (qos > 0)
                            Send(qos == 1 ? (byte)0x40 : (byte)0x50, new byte[] { body[2 + topicLength], body[3 + topicLength] });
                        byte[] message = new byte[body.Length - start];
                        Array.Copy(body, start, message, 0, message.Length);
                        MqttMsgPublishReceived?.Invoke(this, new MqttMsgPublishEventArgs(Encoding.UTF8.GetString(body, 2, topicLength), message));
                    }
                    else if (type == 5)
                        Send(0x62, new byte[] { body[0], body[1] });   // PUBREC -> PUBREL
                    else if (type == 6)
                        Send(0x70, new byte[] { body[0], body[1] });   // PUBREL -> PUBCOMP
                }
            }
            catch (Exception)
            {
            }
            if (link == tcp)
                Close();
            else
                link.Close();
        }
    }
}

namespace uPLibrary.Networking.M2Mqtt.Messages
{
    public abstract class MqttMsgBase
    {
        public const byte QOS_LEVEL_EXACTLY_ONCE = 0x02;
    }

    public class MqttMsgPublishEventArgs : EventArgs
    {
        public MqttMsgPublishEventArgs(string topic, byte[] message)
        {
            Topic = topic;
            Message = message;
        }

        public string Topic { get; private set; }

        public byte[] Message { get; private set; }
    }
}

namespace uPLibrary.Networking.M2Mqtt.Utility
{
    // MQTT packet framing: fixed header, remaining length, UTF-8 strings and packet ids
    internal static class MqttPacket
    {
        public static byte[] String(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            return Concat(Id((ushort)b.Length), b);
        }

        public static byte[] Id(ushort id)
        {
            return new byte[] { (byte)(id >> 8), (byte)id };
        }

        public static byte[] Concat(params byte[][] parts)
        {
            MemoryStream ms = new MemoryStream();
            foreach (byte[] p in parts)
                ms.Write(p, 0, p.Length);
            return ms.ToArray();
        }

        public static void Write(Stream stream, byte header, byte[] body)
        {
            MemoryStream ms = new MemoryStream();
            ms.WriteByte(header);
            int length = body.Length;
            do
            {
                ms.WriteByte((byte)(length % 128 | (length >= 128 ? 128 : 0)));
                length /= 128;
            } while (length > 0);
            ms.Write(body, 0, body.Length);
            stream.Write(ms.ToArray(), 0, (int)ms.Length);
            stream.Flush();
        }

        // Reads one packet; returns its first byte
        public static int Read(Stream stream, out byte[] body)
        {
            int header = ReadByte(stream);
            int length = 0;
            for (int shift = 0, b = 128; (b & 128) != 0; shift += 7)
            {
                b = ReadByte(stream);
                length |= (b & 127) << shift;
            }
            body = new byte[length];
            for (int read = 0; read < length;)
            {
                int n = stream.Read(body, read, length - read);
                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }
            return header;
        }

        private static int ReadByte(Stream stream)
        {
            int b = stream.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            return b;
        }
    }
}
