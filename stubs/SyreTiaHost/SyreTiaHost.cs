// Stand-in for the SyreTia host, which can't be had here: a TLS server on loopback that answers the
// library's ISO 8583 messages, one a connection, from cards it keeps in memory (Cards.cs).
// Usage: SyreTiaHost <port>. Its certificate for localhost is localhost.pem beside it; callers trust it
// by SSL_CERT_FILE pointing at that file.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Solab.Iso8583;
using Solab.Iso8583.Parsing;

namespace Ralvonia.HostComms
{
    public class SyreTiaHost
    {
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private const byte EOT = 0x04;
        private const byte ENQ = 0x05;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;

        private readonly TcpListener listener;
        private readonly X509Certificate2 certificate;
        private readonly MessageFactory mfact;
        private readonly Cards cards = new Cards();

        public static void Main(string[] args)
        {
            SyreTiaHost host = new SyreTiaHost(int.Parse(args[0]));
            Console.WriteLine("SyreTia host stand-in listening on localhost:" + host.Port);
            host.Serve();
        }

        /// <summary>Listens on the port (0 for any free one) and answers in the background.</summary>
        public static SyreTiaHost Start(int port)
        {
            SyreTiaHost host = new SyreTiaHost(port);
            new Thread(host.Serve) { IsBackground = true }.Start();
            return host;
        }

        private SyreTiaHost(int port)
        {
            string dir = AppContext.BaseDirectory;
            certificate = X509Certificate2.CreateFromPemFile(Path.Combine(dir, "localhost.pem"), Path.Combine(dir, "localhost.key"));
            mfact = ConfigParser.CreateFromFile(Path.Combine(dir, "SyreTia8583.xml"));
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
        }

        /// <summary>The most bytes of the response's frame that go in one TLS record.</summary>
        public int RecordSize { get; set; } = int.MaxValue;

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Answer(client));
            }
        }

        /// <summary>
        /// ENQ; the request's frame, then ACK (NAK when its ETX or LRC is wrong); the response's frame;
        /// the caller's ACK; EOT.
        /// </summary>
        private void Answer(TcpClient client)
        {
            using (client)
            using (SslStream stream = new SslStream(client.GetStream()))
            {
                try
                {
                    stream.AuthenticateAsServer(certificate);
                    stream.WriteByte(ENQ);
                    byte[] body = ReadFrame(stream);
                    if (body == null)
                    {
                        stream.WriteByte(NAK);
                        return;
                    }
                    stream.WriteByte(ACK);
                    IsoMessage response = cards.Answer(mfact.ParseMessage(body, 0));
                    response.Stx = STX;
                    response.Etx = ETX;
                    response.IncludeLRC = true;
                    MemoryStream frame = new MemoryStream();
                    response.Write(frame, 2, false);
                    byte[] bytes = frame.ToArray();
                    for (int i = 0, n; i < bytes.Length; i += n)
                    {
                        stream.Write(bytes, i, n = Math.Min(RecordSize, bytes.Length - i));
                        if (i + n < bytes.Length)
                            Thread.Sleep(10);     // the records apart, as a slow link sends them
                    }
                    stream.ReadByte();
                    stream.WriteByte(EOT);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("SyreTia host stand-in: " + e.Message);
                }
            }
        }

        /// <summary>Reads STX, two length bytes, the body, ETX and LRC; gives the body, or null if the frame is wrong.</summary>
        private static byte[] ReadFrame(Stream stream)
        {
            byte[] head = new byte[3];
            stream.ReadExactly(head);
            byte[] rest = new byte[(head[1] << 8) + head[2] + 2];
            stream.ReadExactly(rest);
            byte lrc = (byte)(head[1] ^ head[2]);
            for (int i = 0; i < rest.Length - 1; i++)
                lrc ^= rest[i];
            if (head[0] != STX || rest[rest.Length - 2] != ETX || rest[rest.Length - 1] != lrc)
                return null;
            return rest[..^2];
        }
    }
}
