/*
 * Wraps an accepted TCP connection, reads its bytes asynchronously, splits them into messages at
 * byte value 4 and raises events for connect, disconnect and each message. Start raises
 * ConnectedEvent and issues the first read. DoReceive ends each read, passes the bytes to
 * BuildString and only then issues the next read, so reads form a chain with one pending at a
 * time. Send writes ASCII text under the same stream lock that DoReceive uses. Each instance gets
 * a new GUID as its ID.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Diagnostics;

namespace BelneVel.Tas
{
    public class TasClient
    {
        private TcpClient m_TcpClient;                // TCP connection to TasServer
        /// <summary>
        /// One buffer is reused for every read; this works because the next read is issued only
        /// after BuildString has consumed the previous bytes.
        /// </summary>
        private byte[] m_arrData = new byte[8192];    // Pufferspeicher für Datenempfang
        private AsyncCallback m_ReceiveCallback;
        /// <summary>
        /// Keeps the unfinished message across reads, so a message split over two reads is joined
        /// before it is raised.
        /// </summary>
        private StringBuilder m_StrBuilder = new StringBuilder();
        private Guid m_Guid; // eine ID für diesen Client
        protected TasPlugIn m_TasPlugIn;

        #region create delegate event handlers

        private ConnectedDelegate _connectedEvent;
        public event ConnectedDelegate ConnectedEvent
        {
            // Synchronized accessors lock the instance, so handlers added or removed from
            // different threads are not lost.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _connectedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _connectedEvent -= value; }
        }

        private DisconnectedDelegate _disconnectedEvent;
        public event DisconnectedDelegate DisconnectedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _disconnectedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _disconnectedEvent -= value; }
        }

        private LineReceivedDelegate _lineReceivedEvent;
        public event LineReceivedDelegate LineReceivedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _lineReceivedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _lineReceivedEvent -= value; }
        }
        #endregion

        public string ID
        {
            get
            {
                return m_Guid.ToString();            
            }
        }

        public TasClient(TcpClient client)
        {
            // The new GUID is fixed for the life of the client; ID returns its string form.
            m_Guid = System.Guid.NewGuid();

            m_TcpClient = client;
            m_ReceiveCallback = new AsyncCallback(DoReceive);
        }

        /// <summary>
        /// Raises ConnectedEvent and starts reading; called once the owner has subscribed to the
        /// events, so no message arrives before its handler.
        /// </summary>
        public void Start()
        {
            // by now we already have a valid connection 
            if (_connectedEvent != null)
                _connectedEvent(this);

            // prepare asynchronous reading from net stream
            m_TcpClient.GetStream().BeginRead(m_arrData, 0, 8192,
                                              m_ReceiveCallback, null);
        }

        public void DoReceive(IAsyncResult ar)
        {
            try
            {
                int nBytes;
                // The lock is on the stream object, which is the same lock Send takes.
                lock (m_TcpClient.GetStream())
                {
                    nBytes = m_TcpClient.GetStream().EndRead(ar);
                }
                // EndRead returns 0 when the peer has closed; returning without a new BeginRead
                // ends the read chain.
                if (nBytes < 1)    // lost connection
                {
                    if (_disconnectedEvent != null)
                        _disconnectedEvent(this);
                    return;
                }

                // The bytes must be consumed before the next BeginRead, because that read writes
                // into the same buffer.
                BuildString(m_arrData, 0, nBytes);

                // again prepare asynchronous reading from net stream
                lock (m_TcpClient.GetStream())
                {
                    m_TcpClient.GetStream().BeginRead(m_arrData, 0, 8192,
                                                  m_ReceiveCallback, null);
                }
            }
            catch (Exception exception)
            {
                // Any exception here, including one thrown by a LineReceived handler, raises
                // DisconnectedEvent and stops further reads.
                if (_disconnectedEvent != null)
                    _disconnectedEvent(this);

                if(TraceSwitches.General.TraceError)
                {
                    string strErrorMessage = String.Format("Tas DoReceive() failed! \n {0}", exception.Message);
                    Trace.WriteLine(strErrorMessage);
                }
            }
        }


        /// <summary>
        /// A write to a lost connection (IOException) is traced and dropped; any other exception
        /// reaches the caller.
        /// </summary>
        public void Send(string t)
        {
            try
            {
                lock (m_TcpClient.GetStream())
                {
                    // The writer is flushed but not disposed, because disposing it would also
                    // close the network stream; characters outside ASCII are written as '?'.
                    StreamWriter stwrRobotProgStr = new StreamWriter(m_TcpClient.GetStream(), ASCIIEncoding.ASCII);
                    stwrRobotProgStr.Write(t);
                    stwrRobotProgStr.Flush();
                }
            }
            catch (IOException exception)
            {
                if (TraceSwitches.General.TraceError)
                {
                    string strErrorMessage = String.Format("Tas Send() failed! \n {0} ErrorCode: {1}", exception.Message, exception.HResult);
                    Trace.WriteLine(strErrorMessage);
                }
            }
        }

        private void BuildString(Byte[] arrBytes, int nOffset, int nCount)
        {
            // Walks indices nOffset through nOffset+nCount-1; each byte is cast straight to a
            // char.
            for (int i = nOffset; i <= nOffset + nCount - 1; i++)
            {
                // For the bytes 'A','B',4,'C', "AB" is raised and "C" stays pending until a later
                // 4 arrives.
                if (arrBytes[i] == 4)
                {
                    if(_lineReceivedEvent != null)
                        _lineReceivedEvent(this, m_StrBuilder.ToString());
                    // A fresh builder starts the next message, so two 4 bytes in a row raise an
                    // empty string.
                    m_StrBuilder = new StringBuilder();
                }
                else
                {
                    m_StrBuilder.Append((Char)arrBytes[i]);
                }
            }
        }

    }
}
