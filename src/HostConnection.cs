/*
 * Runs one request and response exchange with a host over TLS. connect opens a TCP socket,
 * authenticates an SslStream and reads the host's opening byte. sendData writes a frame, and
 * awaitDataResponse then reads back the ACK, the STX frame and the EOT. The control-byte handlers
 * move the shared state field from Connected through Established, AwaitingAcknowledgement,
 * AwaitingResponse and AwaitingEOT back to Uninitialised, and most of them throw if reached in the
 * wrong state. readMessage checks a frame's trailer and checksum and keeps its body in
 * lastMessageReceived, and optional dump files capture the last sent and received bodies.
 */
using System;
using System.Linq;
using System.Net.Sockets;

using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Ralvonia.HostComms
{
    internal class HostConnection
    {

        public const byte STX = 0x02;
        public const byte ETX = 0x03;

        private const byte ESC = 0x1B;
        private const byte FS = 0x1C;
        private const byte GS = 0x1D;
        private const byte RS = 0x1E;
        private const byte US = 0x1F;

        private const byte ACK = 0x06;
        private const byte NAK = 0x15;

        private const byte EOT = 0x04;
        private const byte ENQ = 0x05;

        private TcpClient tcpClient;
        private ClientState state;

        /// <summary>
        /// Body of the last frame readMessage accepted, without its length bytes, ETX or check
        /// byte; awaitDataResponse returns it.
        /// </summary>
        private byte[] lastMessageReceived;

        private SslStream stream;

        private String serverHost;
        private int serverPort;

        /// <summary>
        /// A null path turns dumping off for that direction.
        /// </summary>
        private String sendDumpFile, receiveDumpFile;

        public HostConnection(String host, int port)
        {
            state = ClientState.Uninitialised;
            serverHost = host;
            serverPort = port;
            sendDumpFile = null;
            receiveDumpFile = null;
        }

        public void setDebugFiles(String sendFileName, String receiveFileName)
        {
            sendDumpFile = sendFileName;
            receiveDumpFile = receiveFileName;
        }

        /// <summary>
        /// Accept the server certificate only if it passed the standard SSL checks
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        private static Boolean CertificateValidator(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) {
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Any state other than Connected builds a new TcpClient and SslStream, so a finished
        /// exchange (state Uninitialised) reconnects here.
        /// </summary>
        protected void connect()
        {
            if (state == ClientState.Connected)
            {
                // Already connected, so ignore the request
                return;
            }
            // get ready to connect
            tcpClient = new TcpClient(serverHost, serverPort);
            // Only a certificate with no SslPolicyErrors is accepted, so a name mismatch or an
            // untrusted chain makes AuthenticateAsClient throw.
            RemoteCertificateValidationCallback validatorCallback = new RemoteCertificateValidationCallback(CertificateValidator);
            stream =  new SslStream(tcpClient.GetStream(), false, validatorCallback);
            // Timeouts come from RalvoniaPlatform's static settings, which must be loaded first;
            // until loadSettings succeeds, getSettings returns null.
            stream.ReadTimeout = RalvoniaPlatform.getSettings().NetworkTimeout;
            stream.WriteTimeout = RalvoniaPlatform.getSettings().NetworkTimeout;
            stream.AuthenticateAsClient(serverHost);
            if (stream.IsAuthenticated)
            {
                // Connected is set first because enqReceived accepts ENQ only in that state;
                // unless a handler throws, the following assignment leaves the state Established.
                state = ClientState.Connected;
                // connection was by ENQ from the host
                getPendingMessage();
                state = ClientState.Established;
            }
        }

        /// <summary>
        /// Closes the socket and resets to Uninitialised, the state awaitDataResponse checks for
        /// once the exchange is over.
        /// </summary>
        protected void eotReceived()
        {
            tcpClient.Close();
            state = ClientState.Uninitialised;
        }

        /// <summary>
        /// A NAK in AwaitingAcknowledgement leaves the state unchanged; in any other state it
        /// throws.
        /// </summary>
        protected void nakReceived()
        {
            if (state != ClientState.AwaitingAcknowledgement)
                throw new InvalidOperationException(Messages.UnexpectedNAK);
        }


        /// <summary>
        /// Moving to AwaitingResponse is what lets readMessage accept the STX frame that follows.
        /// </summary>
        protected void ackReceived()
        {
            if (state != ClientState.AwaitingAcknowledgement)
                throw new InvalidOperationException(Messages.UnexpectedACK);
            state = ClientState.AwaitingResponse;
        }

        protected void enqReceived()
        {
            if (state != ClientState.Connected)
            {
                throw new InvalidOperationException(Messages.UnexpectedENQ);
            }

            state = ClientState.Established;
            // connection indicated to bank
        }

        /// <summary>
        /// Runs after getPendingMessage has consumed the STX byte. What follows is a two-byte
        /// big-endian length, the body, ETX and a check byte equal to the XOR of both length bytes,
        /// every body byte and ETX.
        /// </summary>
        protected void readMessage()
        {
            byte[] messageLength = new byte[2];
            // trailerdata is the same array as messageLength; the length bytes have already been
            // used by the time the trailer overwrites them.
            byte[] tmessage, trailerdata = messageLength;
            byte actualCheckSum = 0x00;
            int length = 0;
            int i;

            if (state != ClientState.AwaitingResponse)
            {
                throw new InvalidOperationException(Messages.UnexpectedResponse);
            }

            // read the first two bytes to get the length of the incoming message
            stream.ReadAtLeast(messageLength, 2, false);
            // Example: length bytes 0x01 0x2C give (1 << 8) + 0x2C = 300 body bytes.
            length = messageLength[0];
            length <<= 8;
            length += messageLength[1];
            actualCheckSum ^= messageLength[0];
            actualCheckSum ^= messageLength[1];
            // allocate a byte array big enough to hold the incoming body of the message
            tmessage = new byte[length];
            if (stream.ReadAtLeast(tmessage, length, false) < length)
                throw new IOException(Messages.TooLittleData);

            // now read the trailer
            if (stream.ReadAtLeast(trailerdata, 2, false) < 2)
            {
                throw new IOException(Messages.FailedToReadETXAndLRC);
            }

            // The ACK goes out once every byte is read, before the ETX and checksum checks;
            // sendAck needs Established and leaves the state AwaitingEOT.
            state = ClientState.Established;
            sendAck();

            if (trailerdata[0] != ETX)
                throw new IOException(Messages.ETXNotFound);
            // now step through the data calculating the check character
            for (i = 0; i < tmessage.Length; i++)
            {
                actualCheckSum ^= tmessage[i];
            }
            actualCheckSum ^= trailerdata[0];       // add "ETX" as per HDLC standard
            if (actualCheckSum != trailerdata[1])
                throw new IOException(Messages.CheckSumFailure);

            // move message into lastMessageReceived array
            lastMessageReceived = tmessage;

        }

        /// <summary>
        /// Reads one byte and dispatches on it: ENQ, STX, ACK, NAK and EOT go to their handlers,
        /// while ETX and any other non-zero byte are dropped. Only a zero byte makes the loop read
        /// again. A read that returns no byte, as at end of stream, throws TooLittleData.
        /// </summary>
        protected void getPendingMessage()
        {
            byte[] messageType = new byte[1]; // 1-length array
            int bytesRead;
            messageType[0] = 0;
            do
            {
                if (!tcpClient.Connected)
                {
                    throw new InvalidOperationException(Messages.SocketAlreadyClosed);
                }
                bytesRead = stream.Read(messageType, 0, 1);
                if (bytesRead != 1)
                    throw new IOException(Messages.TooLittleData);
                switch (messageType[0])
                {
                    case ENQ:
                        enqReceived();
                        break;
                    case STX:
                        readMessage();
                        break;
                    case ACK:
                        ackReceived();
                        break;
                    case NAK:
                        nakReceived();
                        break;
                    case EOT:
                        eotReceived();
                        break;
                    case ETX:
                        break;
                }
            } while (messageType[0] == 0);
        }

        /// <summary>
        /// Requires Established, which readMessage sets just before calling this; after it, only
        /// EOT is expected.
        /// </summary>
        protected void sendAck()
        {

            if (state != ClientState.Established)
            {
                throw new InvalidOperationException(Messages.ConnectionNotEstablished);
            }

            stream.WriteByte(ACK);
            state = ClientState.AwaitingEOT;

        }

        /// <summary>
        /// Returns false on a SocketException while connecting, on a state other than Established,
        /// or on an IOException while writing. Other exceptions, such as a failed TLS handshake,
        /// propagate. Success leaves the state AwaitingAcknowledgement.
        /// </summary>
        public Boolean sendData(Byte[] data)
        {
            try
            {
                connect();
            }
            catch (SocketException)
            {
                return false;
            }
            if (state != ClientState.Established)
            {
                return false;
            }
            dumpData(data, false);
            try
            {
                stream.Write(data, 0, data.Length);
            }
            catch (IOException)
            {
                return false;
            }
            state = ClientState.AwaitingAcknowledgement;
            return true;
        }

        /// <summary>
        /// Reads exactly three units in order: the host's ACK, the STX response frame (acknowledged
        /// by readMessage) and the EOT that closes the socket. Any other sequence either makes a
        /// handler throw or leaves the state off Uninitialised, which ends in CloseFailed.
        /// </summary>
        public byte[] awaitDataResponse()
        {
            getPendingMessage();
            getPendingMessage();
            getPendingMessage();
            if (state != ClientState.Uninitialised)
            {
                throw new InvalidOperationException(Messages.CloseFailed);
            }
            dumpData(lastMessageReceived, true);
            return lastMessageReceived;
        }

        /// <summary>
        /// Received bodies are written whole. Sent data skips its first three and last two bytes,
        /// which for a frame laid out like the one readMessage parses (STX, two length bytes, body,
        /// ETX, check byte) leaves only the body. Example: 20 sent bytes write 15 bytes starting at
        /// offset 3.
        /// </summary>
        public void dumpData(byte[] data, Boolean received)
        {
            if (received)
            {
                dumpData(receiveDumpFile, data, 0, data.Length);
            }
            else
            {
                dumpData(sendDumpFile, data, 3 ,data.Length-5);
            }
        }

       /// <summary>
       /// FileMode.Create replaces the file, so it holds only the latest message. Any exception
       /// while writing is swallowed, including a negative length from sent data under five bytes.
       /// </summary>
       private static void dumpData(String filename, byte[] data, int offset, int len)
        {
            if (filename == null)
                return;

            try
            {

                FileStream f = new FileStream(filename, FileMode.Create);
                f.Write(data, offset, len);
                f.Close();
            }
            catch
            {
            }
        }
    }
}
