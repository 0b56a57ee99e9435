// Stand-in for the application server: a net.tcp host for IAppServerService. It speaks the .NET
// Message Framing protocol over TCP on 127.0.0.1, one session (and one AppServerService) per
// connection, with the binary session encoding that NetTcpBinding uses.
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
using System.Threading;
using System.Xml;
using AppServerBridge.ServiceReference;
using Microsoft.Data.Sqlite;

namespace AppServer
{
    public sealed class NetTcpHost : IDisposable
    {
        static readonly string Ns = typeof(IAppServerService).GetCustomAttribute<ServiceContractAttribute>().Namespace;
        readonly TcpListener listener;
        readonly SqliteConnection db;
        readonly IDictionary<string, string> users;
        readonly int idleSeconds;

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Listens on 127.0.0.1:port (0 picks a free port); idleSeconds > 0 drops a silent session.</summary>
        public NetTcpHost(int port, IDictionary<string, string> users, int idleSeconds)
        {
            this.users = users;
            this.idleSeconds = idleSeconds;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            db = AppServerService.OpenDatabase("appserver" + Port);
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
            db.Dispose();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = idleSeconds * 1000;
                    Stream s = client.GetStream();
                    var service = new AppServerService(db, users);
                    var encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                    var buffers = BufferManager.CreateBufferManager(0, int.MaxValue);

                    // Preamble: version (2 bytes), mode (1), via (sized), known encoding (1), end.
                    for (int preamble; (preamble = s.ReadByte()) != 0x0C;)
                        Skip(s, preamble == 0x00 ? 2 : preamble == 0x02 ? ReadSize(s) : 1);
                    // The preamble is read up to its end record and always acknowledged, without
                    // checking its version, mode, via or encoding. A WCF net.tcp listener checks
                    // these and answers an unsupported one with a fault record.
                    s.WriteByte(0x0B);

                    int record;
                    while ((record = s.ReadByte()) == 0x06)
                    {
                        int size = ReadSize(s);
                        byte[] bytes = buffers.TakeBuffer(size);
                        s.ReadExactly(bytes, 0, size);
                        Message request = encoder.ReadMessage(new ArraySegment<byte>(bytes, 0, size), buffers);
                        ArraySegment<byte> reply = encoder.WriteMessage(Dispatch(service, request), int.MaxValue, buffers);
                        s.WriteByte(0x06);
                        WriteSize(s, reply.Count);
                        s.Write(reply.Array, reply.Offset, reply.Count);
                        buffers.ReturnBuffer(reply.Array);
                    }
                    // An end record is answered with one; anything else just closes.
                    if (record == 0x07)
                        s.WriteByte(0x07);
                }
                catch (Exception e)
                {
                    // A dropped or idle connection closes quietly; anything else is shown.
                    if (!(e is IOException))
                        Console.WriteLine(e.Message);
                }
            }
        }

        static Message Dispatch(AppServerService service, Message request)
        {
            // If the Action matches no operation, First throws and Serve closes the connection. A
            // WCF service host instead replies with an ActionNotSupported fault.
            MethodInfo op = typeof(IAppServerService).GetMethods()
                .First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == request.Headers.Action);
            Type[] known = op.GetCustomAttributes<ServiceKnownTypeAttribute>().Select(k => k.Type).ToArray();
            ParameterInfo[] parameters = op.GetParameters();
            object[] args = new object[parameters.Length];

            XmlDictionaryReader body = request.GetReaderAtBodyContents();
            body.ReadStartElement(op.Name, Ns);
            foreach (ParameterInfo p in parameters.Where(p => !p.IsOut))
                args[p.Position] = Serializer(p.ParameterType, p.Name, known).ReadObject(body);

            Message reply;
            try
            {
                object result = op.Invoke(service, args);
                string replyAction = op.GetCustomAttribute<OperationContractAttribute>().ReplyAction;
                reply = Message.CreateMessage(request.Version, replyAction, new ReplyBody(op, known, result, args));
            }
            catch (TargetInvocationException e)
            {
                // Here the message of any exception that is not a FaultException goes to the
                // client. A WCF service host, unless set to include exception details, sends a
                // generic internal-error fault instead.
                var fault = e.InnerException as FaultException ?? new FaultException(e.InnerException.Message);
                reply = Message.CreateMessage(request.Version, fault.Code, fault.Message, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            Console.WriteLine($"{op.Name} {service.User}");
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        static DataContractSerializer Serializer(Type type, string name, Type[] known) =>
            new DataContractSerializer(type.IsByRef ? type.GetElementType() : type, name, Ns, known);

        /// <summary>The body {Op}Response: the {Op}Result, then the out and ref parameters in order.</summary>
        sealed class ReplyBody : BodyWriter
        {
            readonly MethodInfo op;
            readonly Type[] known;
            readonly object result;
            readonly object[] args;

            public ReplyBody(MethodInfo op, Type[] known, object result, object[] args) : base(true)
            {
                this.op = op;
                this.known = known;
                this.result = result;
                this.args = args;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(op.Name + "Response", Ns);
                if (op.ReturnType != typeof(void))
                    Serializer(op.ReturnType, op.Name + "Result", known).WriteObject(writer, result);
                foreach (ParameterInfo p in op.GetParameters().Where(p => p.ParameterType.IsByRef))
                    Serializer(p.ParameterType, p.Name, known).WriteObject(writer, args[p.Position]);
                writer.WriteEndElement();
            }
        }

        static void Skip(Stream s, int count) => s.ReadExactly(new byte[count]);

        // Record sizes are 7-bit variable-length integers.
        static int ReadSize(Stream s)
        {
            int size = 0;
            for (int shift = 0, b = 0x80; (b & 0x80) != 0; shift += 7)
            {
                b = s.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                size |= (b & 0x7F) << shift;
            }
            return size;
        }

        static void WriteSize(Stream s, int size)
        {
            for (; size >= 0x80; size >>= 7)
                s.WriteByte((byte)(size | 0x80));
            s.WriteByte((byte)size);
        }
    }
}
