// Stand-in for the real app server, which can't be had here: a plain net.tcp listener on
// 127.0.0.1 that answers the IBridgeService contract with the session framing (MC-NMF) and the
// binary session encoding that the WCF client sends. Each connection is one session with its own
// BridgeSession; providers are kept by the server and shared by its sessions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Xml;

using KactusBridge.ServiceReference;

namespace AppServerStub
{
    public class StandInAppServer
    {
        static readonly string Ns = typeof(IBridgeService).GetCustomAttribute<ServiceContractAttribute>().Namespace;

        internal readonly Dictionary<string, List<object>> Packets = new Dictionary<string, List<object>>();
        internal readonly Dictionary<string, object> Params = new Dictionary<string, object>();
        readonly TextWriter log;
        readonly List<TcpClient> connections = new List<TcpClient>();
        TcpListener listener;

        public StandInAppServer(TextWriter log)
        {
            this.log = TextWriter.Synchronized(log);
        }

        public int Port { get; private set; }

        /// <summary>
        /// Listens on 127.0.0.1; port 0 takes a free one, which Port then tells.
        /// </summary>
        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _ = AcceptLoop(listener);
        }

        /// <summary>
        /// Stops listening and drops every open connection, as a lost connection does.
        /// </summary>
        public void Stop()
        {
            listener.Stop();
            lock (connections)
            {
                foreach (TcpClient client in connections)
                {
                    client.LingerState = new LingerOption(true, 0);
                    client.Close();
                }
                connections.Clear();
            }
        }

        async Task AcceptLoop(TcpListener started)
        {
            try
            {
                while (true)
                {
                    TcpClient client = await started.AcceptTcpClientAsync();
                    lock (connections)
                        connections.Add(client);
                    _ = Task.Run(() => Serve(client));
                }
            }
            catch (Exception)
            {
                // Stop closed the listener.
            }
        }

        void Serve(TcpClient client)
        {
            var session = new BridgeSession(this);
            MessageEncoder encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
            BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    while (true)
                    {
                        int record = stream.ReadByte();
                        switch (record)
                        {
                            case 0x00: ReadBytes(stream, 2); break;                     // version
                            case 0x01: case 0x03: ReadBytes(stream, 1); break;          // mode, known encoding
                            case 0x02: ReadBytes(stream, ReadSize(stream)); break;      // via
                            case 0x0C: stream.WriteByte(0x0B); break;                   // preamble end: ack
                            case 0x06:                                                  // sized envelope
                                Message request = encoder.ReadMessage(new ArraySegment<byte>(ReadBytes(stream, ReadSize(stream))), buffers);
                                ArraySegment<byte> reply = encoder.WriteMessage(Dispatch(session, request, encoder.MessageVersion), int.MaxValue, buffers);
                                var frame = new MemoryStream();
                                frame.WriteByte(0x06);
                                WriteSize(frame, reply.Count);
                                frame.Write(reply.Array, reply.Offset, reply.Count);
                                stream.Write(frame.GetBuffer(), 0, (int)frame.Length);
                                break;
                            case 0x07: stream.WriteByte(0x07); return;                  // end
                            default: return;                                            // end of stream or an unknown record
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The client dropped the connection or Stop closed it.
            }
            finally
            {
                lock (connections)
                    connections.Remove(client);
            }
        }

        /// <summary>
        /// Calls the operation named by the last segment of the request's Action on the session,
        /// reading each in or ref parameter from the body, and answers its result and out and ref
        /// parameters, or a fault carrying the message of what it threw.
        /// </summary>
        Message Dispatch(BridgeSession session, Message request, MessageVersion version)
        {
            string action = request.Headers.Action;
            string op = action.Substring(action.LastIndexOf('/') + 1);
            MethodInfo method = typeof(IBridgeService).GetMethod(op);
            ParameterInfo[] ps = method.GetParameters();
            var args = new object[ps.Length];
            using (XmlDictionaryReader body = request.GetReaderAtBodyContents())
            {
                body.ReadStartElement(op, Ns);
                for (int i = 0; i < ps.Length; i++)
                    if (!ps[i].IsOut)
                        args[i] = Serializer(ps[i].ParameterType, ps[i].Name).ReadObject(body);
            }
            log.WriteLine(op + " [" + session.User + "/" + session.Company + "] " + Format(args));

            Message reply;
            try
            {
                object result = method.Invoke(session, args);
                reply = Message.CreateMessage(version, action + "Response", new ReplyBody(writer =>
                {
                    writer.WriteStartElement(op + "Response", Ns);
                    if (method.ReturnType != typeof(void))
                        Serializer(method.ReturnType, op + "Result").WriteObject(writer, result);
                    for (int i = 0; i < ps.Length; i++)
                        if (ps[i].ParameterType.IsByRef)
                            Serializer(ps[i].ParameterType, ps[i].Name).WriteObject(writer, args[i]);
                    writer.WriteEndElement();
                }));
            }
            catch (TargetInvocationException e)
            {
                reply = Message.CreateMessage(version, new FaultCode("Receiver"), e.InnerException.Message, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        static DataContractSerializer Serializer(Type type, string name)
        {
            return new DataContractSerializer(type.IsByRef ? type.GetElementType() : type, name, Ns, new[] { typeof(object[]) });
        }

        static string Format(object value)
        {
            if (value is object[] items)
                return "{" + string.Join(", ", items.Select(Format)) + "}";
            if (value is string text)
                return "\"" + text + "\"";
            return value == null ? "null" : value.ToString();
        }

        static byte[] ReadBytes(Stream stream, int count)
        {
            var data = new byte[count];
            stream.ReadExactly(data, 0, count);
            return data;
        }

        // Sizes are 7-bit encoded ints, low bits first.
        static int ReadSize(Stream stream)
        {
            int size = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException();
                size |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                    return size;
            }
        }

        static void WriteSize(Stream stream, int size)
        {
            for (; size >= 0x80; size >>= 7)
                stream.WriteByte((byte)(size | 0x80));
            stream.WriteByte((byte)size);
        }

        class ReplyBody : BodyWriter
        {
            readonly Action<XmlDictionaryWriter> write;

            public ReplyBody(Action<XmlDictionaryWriter> write) : base(true)
            {
                this.write = write;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                write(writer);
            }
        }
    }
}
