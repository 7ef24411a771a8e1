/*
 * Supplies IStreamSocket instances, each backed by a new IPv4 TCP socket, and passes every call
 * straight to System.Net.Sockets.Socket. The caller owns each returned wrapper and must release it
 * through Dispose, because Shutdown only stops sending and receiving.
 */
using SELVEREN.Common.Core.IO;
using System.Net;
using System.Net.Sockets;

namespace GARRINIX.Ntrip
{
    public class SocketProvider : ISocketProvider
    {
        #region Public Methods

        public IStreamSocket CreateStream()
        {
            return new StreamSocketWrapper();
        }

        #endregion

        #region StreamSocketWrapper

        public class StreamSocketWrapper : IStreamSocket, IDisposable
        {
            #region Fields

            private readonly Socket _internalSocket;

            #endregion

            #region Constructors

            public StreamSocketWrapper()
            {
                // With AddressFamily.InterNetwork the socket can only connect to four-byte IPv4
                // addresses.
                _internalSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            }

            #endregion
            #region Public Properties

            public bool Connected
            {
                get { return _internalSocket.Connected; }
            }

            public int ReceiveTimeout
            {
                // In milliseconds; 0 waits without limit, and when the timeout expires Receive
                // throws SocketException.
                get { return _internalSocket.ReceiveTimeout; }
                set { _internalSocket.ReceiveTimeout = value; }
            }

            #endregion
            #region Public Methods

            public void Connect(byte[] ipAddress, int port)
            {
                _internalSocket.Connect(new IPAddress(ipAddress), port);
            }

            public int Receive(byte[] buffer)
            {
                // Blocks until data arrives and returns the number of bytes read, at most the
                // buffer length; 0 means the peer closed the connection.
                return _internalSocket.Receive(buffer);
            }

            public int Send(byte[] buffer)
            {
                // Returns the number of bytes sent.
                return _internalSocket.Send(buffer);
            }

            public void Shutdown()
            {
                // Stops both directions without releasing the socket; Dispose does that.
                _internalSocket.Shutdown(SocketShutdown.Both);
            }

            public void Dispose()
            {
                _internalSocket.Dispose();
            }

            #endregion
        }

        #endregion
    }
}
