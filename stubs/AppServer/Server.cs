// Stand-in for the application server: a net.tcp listener on 127.0.0.1 that reads the framing
// records, decodes each message with WCF's binary session encoder and calls a Session by reflection.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using KGnPatagBD.ServiceReference;

namespace AppServer
{
    public class Server : IDisposable
    {
        static readonly ContractDescription contract = ContractDescription.GetContract(typeof(IKGnPatagWCF));
        readonly TcpListener listener;
        readonly int idleSeconds;
        readonly TextWriter log;
        /// <summary>Records of each provider, kept for the whole server so that they outlive a session.</summary>
        internal readonly ConcurrentDictionary<string, ConcurrentQueue<object>> Records = new();
        internal int Logins;

        /// <summary>Port 0 takes any free port; Port tells which one.</summary>
        public Server(int port, int idleSeconds, TextWriter log)
        {
            this.idleSeconds = idleSeconds;
            this.log = TextWriter.Synchronized(log);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            this.log.WriteLine("listening on 127.0.0.1:" + Port);
            // Ends, faulted, when Dispose stops the listener.
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            });
        }

        public int Port { get; }

        public void Dispose() => listener.Stop();

        /// <summary>One connection is one session. It ends on the end record, or when it sends nothing
        /// for the idle seconds.</summary>
        void Serve(TcpClient client)
        {
            var session = new Session(this);
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = idleSeconds * 1000;
                    var stream = client.GetStream();
                    // Preamble: version (2 bytes), mode (1), via (sized), known encoding (1), then its end.
                    for (int record; (record = Next(stream)) != 0x0C;)
                        stream.ReadExactly(new byte[record == 0x00 ? 2 : record == 0x02 ? Size(stream) : 1]);
                    // The preamble is acknowledged whatever its version, mode, via or encoding; a
                    // WCF service host checks the via and answers one it does not serve with a
                    // fault record.
                    stream.WriteByte(0x0B);
                    var encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                    var buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
                    while (Next(stream) == 0x06)
                    {
                        var bytes = new byte[Size(stream)];
                        stream.ReadExactly(bytes);
                        var request = encoder.ReadMessage(new ArraySegment<byte>(bytes), buffers);
                        var reply = encoder.WriteMessage(Dispatch(session, request, encoder.MessageVersion), int.MaxValue, buffers);
                        stream.WriteByte(0x06);
                        int size = reply.Count;
                        for (; size >= 0x80; size >>= 7)
                            stream.WriteByte((byte)(size | 0x80));
                        stream.WriteByte((byte)size);
                        stream.Write(reply);
                        buffers.ReturnBuffer(reply.Array);
                    }
                    log.WriteLine(session + " session ended");
                    stream.WriteByte(0x07);
                }
                catch (IOException)
                {
                    log.WriteLine(session + " session closed: idle for " + idleSeconds + " s, or the client went away");
                }
            }
        }

        static int Next(Stream stream)
        {
            int value = stream.ReadByte();
            return value < 0 ? throw new EndOfStreamException() : value;
        }

        /// <summary>A size: 7 bits a byte, low bits first.</summary>
        static int Size(Stream stream)
        {
            int size = 0;
            for (int shift = 0, value = 0x80; (value & 0x80) != 0; shift += 7)
                size |= ((value = Next(stream)) & 0x7F) << shift;
            return size;
        }

        Message Dispatch(Session session, Message request, MessageVersion version)
        {
            var operation = contract.Operations.First(o => o.Messages[0].Action == request.Headers.Action);
            var parameters = operation.SyncMethod.GetParameters();
            var inputs = operation.Messages[0].Body.Parts;
            var args = new object[parameters.Length];
            var received = new List<string>();
            var body = request.GetReaderAtBodyContents();
            body.ReadStartElement();
            for (int i = 0; i < args.Length; i++)
                if (!parameters[i].IsOut)
                {
                    var part = inputs[received.Count];
                    args[i] = Serializer(part, operation).ReadObject(body);
                    received.Add(part.Name + "=" + Show(args[i]));
                }
            log.WriteLine(session + " " + operation.Name + "(" + string.Join(", ", received) + ")");
            Message reply;
            try
            {
                if (session.User == null && operation.Name != "ProgramLogin")
                    throw new FaultException("La sesión no ha ingresado: llame primero a ProgramLogin");
                var result = operation.SyncMethod.Invoke(session, args);
                var outputs = args.Where((_, i) => parameters[i].ParameterType.IsByRef).ToArray();
                reply = Message.CreateMessage(version, operation.Messages[1].Action, new Reply(operation, result, outputs));
            }
            catch (Exception e)
            {
                var fault = e is TargetInvocationException ? e.InnerException : e;
                reply = Message.CreateMessage(version, new FaultCode("Receiver"), fault.Message, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        static DataContractSerializer Serializer(MessagePartDescription part, OperationDescription operation) =>
            new DataContractSerializer(part.Type, part.Name, part.Namespace, operation.KnownTypes);

        static string Show(object value) => value switch
        {
            null => "null",
            string text => "\"" + text + "\"",
            object[] items => "{" + string.Join(", ", items.Select(Show)) + "}",
            _ => value.ToString()
        };

        /// <summary>The reply body: the output wrapper, the return value, then the out and ref parts.</summary>
        class Reply(OperationDescription operation, object result, object[] outputs) : BodyWriter(true)
        {
            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                var body = operation.Messages[1].Body;
                writer.WriteStartElement(body.WrapperName, body.WrapperNamespace);
                if (body.ReturnValue.Type != typeof(void))
                    Serializer(body.ReturnValue, operation).WriteObject(writer, result);
                for (int i = 0; i < outputs.Length; i++)
                    Serializer(body.Parts[i], operation).WriteObject(writer, outputs[i]);
                writer.WriteEndElement();
            }
        }
    }
}
