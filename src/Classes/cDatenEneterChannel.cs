/*
 * Sends typed request messages to a cloud server over an Eneter TCP duplex channel and waits for
 * each reply, behind the IDataMobile interface. One shared instance is created on first use of
 * Instance. Its constructor attaches the channel, waits up to five seconds for the opened event,
 * and then enables automatic reconnecting. Connection events keep _connectionState current, and
 * every request method checks it first, returning the single byte 3 without sending when the state
 * is NotConnected or ConnectionRefused. Otherwise a method sends a RequestMessage tagged by its
 * anfrage string and polls _receivedBytes, which OnResponseReceived replaces with the reply.
 */
using Eneter.Messaging.EndPoints.TypedMessages;
using Eneter.Messaging.MessagingSystems.Composites.MonitoredMessagingComposit;
using Eneter.Messaging.MessagingSystems.MessagingSystemBase;
using Eneter.Messaging.MessagingSystems.TcpMessagingSystem;
using System;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;

namespace MobileKasseReports.Classes
{

    public partial class cDatenEneterChannel : IDataMobile
    {

        /// <summary>
        /// Shared instance; ResetEneterClient clears it so that Instance builds and connects a new
        /// one.
        /// </summary>
        static cDatenEneterChannel instance;

        public static cDatenEneterChannel Instance
        {
            get
            {             
                    // The first read constructs the object, and the constructor opens the
                    // connection, so this read can take about five seconds when the server does
                    // not answer.
                    if (instance == null)
                    {
                       
                        instance = new cDatenEneterChannel();
                    }
                              
                    return instance;
                          
            }
        }


        /// <summary>
        /// Reply slot shared by all request methods: each method first puts a one-byte marker of 5
        /// here, and OnResponseReceived overwrites it with the reply array. A reply carries no link
        /// to its request here, so whichever reply arrives next is what the waiting method returns.
        /// </summary>
        byte[] _receivedBytes = null;
        /// <summary>
        /// Set to Connected by the opened event, to NotConnected by the closed and reconnect-failed
        /// events, and to ConnectionRefused when attaching throws; request methods refuse to send
        /// in the last two states.
        /// </summary>
        EneterConnectionState _connectionState = EneterConnectionState.NotConnected;

        IDuplexTypedMessageSender<ResponseMessage, RequestMessage> mySender;
        Reconnecter reconnecter;
        
        

        cDatenEneterChannel()
        {
            OpenConnection();
        }


        void OnResponseReceived(object sender, TypedResponseReceivedEventArgs<ResponseMessage> e)
        {

            // Replacing the array, rather than writing into it, is what ends the polling loops: a
            // reply longer than one byte fails their Length check, and a one-byte reply is tested
            // for 0, 1 or 2.
            _receivedBytes = e.ResponseMessage.Result;
            
        }

        
        void CloseConnection()
        {
            // Detaches only when a channel is attached, so a second call does nothing.
            if (mySender.IsDuplexOutputChannelAttached)
            {
                // detach duplex output channel to break the connection
                mySender.DetachDuplexOutputChannel();
            }
        }


        private void OpenConnection()
        {
           
            IDuplexTypedMessagesFactory aSenderFactory = new DuplexTypedMessagesFactory();
            mySender = aSenderFactory.CreateDuplexTypedMessageSender<ResponseMessage, RequestMessage>();

            // Subscribe to receive response messages.
            mySender.ResponseReceived += OnResponseReceived;
            // The handlers are subscribed before AddNewEneterOutputChannel attaches the channel,
            // so an opened event raised while attaching reaches MySender_ConnectionOpened and can
            // end the wait loop there.
            mySender.ConnectionClosed += MySender_ConnectionClosed;
            mySender.ConnectionOpened += MySender_ConnectionOpened;

            AddNewEneterOutputChannel();
            
            
        }
        void AddNewEneterOutputChannel()
        {
            // Create Eneter messaging.
            TcpMessagingSystemFactory aMessagingFactory = new TcpMessagingSystemFactory();


            // The address is built from static fields of cDatenChannelCloud, so they must hold the
            // server's IP and port before Instance is first read.
            IDuplexOutputChannel anOutputChannel = aMessagingFactory.CreateDuplexOutputChannel("tcp://" + cDatenChannelCloud._serverIP + ":" + cDatenChannelCloud._port + "/");
           

            try
            {
                // attach output channel and be able to send messages and receive response messages 
                mySender.AttachDuplexOutputChannel(anOutputChannel);
                DateTime now = DateTime.Now;
                // Waits for MySender_ConnectionOpened to set Connected; once five seconds have
                // passed it stops with the state left at NotConnected.
                while (_connectionState == EneterConnectionState.NotConnected)
                {
                    if ((DateTime.Now - now).TotalSeconds > 5)
                    {
                        _connectionState = EneterConnectionState.NotConnected;
                        break;
                    }

                    Task.Delay(5);
                }

                // create reconnecter for automatic reconnecting
                reconnecter = new Reconnecter(anOutputChannel);

                // enable automatic reconnecting
                reconnecter.EnableReconnecting();
                // The Reconnecter is created even after the five-second wait runs out, so a later
                // successful reconnect can still raise the opened event and set Connected; a
                // failed reconnect sets NotConnected through this handler.
                reconnecter.ReconnectingFailed += Reconnecter_ReconnectingFailed;
            }
            catch(Exception)
            {
                // Attaching threw, so no Reconnecter is created and nothing in this class changes
                // the state again; requests return 3 at once until ResetEneterClient is called and
                // Instance builds a new object.
                _connectionState = EneterConnectionState.ConnectionRefused;
            }
        }


        private void Reconnecter_ReconnectingFailed(object sender, DuplexChannelEventArgs e)
        {
            _connectionState = EneterConnectionState.NotConnected;
        }
        void MySender_ConnectionOpened(object sender, DuplexChannelEventArgs e)
        {
            _connectionState = EneterConnectionState.Connected;
        }

        void MySender_ConnectionClosed(object sender, DuplexChannelEventArgs e)
        {
            _connectionState = EneterConnectionState.NotConnected;
       
        }

        /// <summary>
        /// Lets callers check the link before sending; each request method also makes this check
        /// itself.
        /// </summary>
        public EneterConnectionState GetConnectionState()
        {
            return _connectionState;
        }

        public void ResetEneterClient()
        {
            try
            {
                if (mySender != null)
                {
                    if (mySender.IsDuplexOutputChannelAttached)
                    {
                        mySender.DetachDuplexOutputChannel();
                    }

                    mySender = null;
                }


                // The next Instance read constructs a new object and reconnects, while a caller
                // still holding this object has a null mySender, so its requests end in the catch
                // and return 3 unless the state check already stopped them.
                instance = null;

          

            }
            catch (Exception)
            {
                // Even when detaching throws, the sender and the instance are dropped, so the next
                // Instance read still builds a fresh connection.
                mySender = null;
                instance = null;
            }

        }

        public byte[] GetOnlyFileDataStream(string id, string ws)
        {

            // Marker 5 means no reply yet; it is not among the values the loop returns on, so the
            // loop keeps waiting while it is there.
            _receivedBytes = new byte[1];
            _receivedBytes[0] = 5;

            // Fails fast with 3 instead of sending over a channel known to be down.
            if (_connectionState == EneterConnectionState.NotConnected || _connectionState == EneterConnectionState.ConnectionRefused)
            {
                _receivedBytes[0] = 3;
                return _receivedBytes;
            }

            try
            {
                RequestMessage request = new RequestMessage();
                request.ID = id;
                request.WS = ws;
                request.text = string.Empty;
                request.text2 = string.Empty;
                request.list = null;
                // WS carries ws, while the text fields and list are sent empty.
                request.anfrage = "GETONLYDATA";

                // Send the request message.
                mySender.SendRequestMessage(request);

                DateTime now = DateTime.Now;
                // Returns when the reply is longer than one byte, or is a single byte of 0, 1 or
                // 2; after 30 seconds without one it returns 3.
                while (_receivedBytes.Length == 1)
                {
                    if (_receivedBytes[0] == 2)
                    {
                        return _receivedBytes;

                    }

                    if (_receivedBytes[0] == 1)
                    {
                        return _receivedBytes;
                    }

                    if (_receivedBytes[0] == 0)
                    {
                        return _receivedBytes;
                    }

                    if ((DateTime.Now - now).TotalSeconds > 30)
                    {
                        _receivedBytes[0] = 3;
                        return _receivedBytes;
                    }

                    Task.Delay(5);
                }

            }
            catch (Exception)
            {
                // Any failure while sending or waiting is reported with the same code 3 as a
                // timeout or a missing connection.
                _receivedBytes[0] = 3;
                return _receivedBytes;
            }

            // Reached when the loop ends because the reply is not one byte long, e.g. a 2048-byte
            // file comes back as those 2048 bytes; an empty reply also ends the loop and is
            // returned as is.
            return _receivedBytes;
        }

        public byte[] GetData(string id, string ws, string text, string text2, string[] list)
        {
     
            _receivedBytes = new byte[1];
            _receivedBytes[0] = 5;

            if (_connectionState == EneterConnectionState.NotConnected || _connectionState == EneterConnectionState.ConnectionRefused)
            {
                _receivedBytes[0] = 3;
                return _receivedBytes;
            }

            try
            {
                RequestMessage request = new RequestMessage();
                request.ID = id;
                request.WS = ws;
                request.text = text;
                request.text2 = text2;
                request.list = list;
                // All five arguments are passed through unchanged, so the server receives the same
                // fields as the caller gave.
                request.anfrage = "GETDATA";

                // Send the request message.
                mySender.SendRequestMessage(request);

                DateTime now = DateTime.Now;
                // Same wait as in GetOnlyFileDataStream: it ends on a multi-byte reply or a single
                // byte of 0, 1 or 2, or after 30 seconds with 3.
                while (_receivedBytes.Length == 1)
                {
                    if (_receivedBytes[0] == 2)
                    {
                        return _receivedBytes;
                     
                    }

                    if (_receivedBytes[0] == 1) {
                        return _receivedBytes;
                    }  
                  
                    if (_receivedBytes[0] == 0)
                    {
                        return _receivedBytes;
                    }

                    if ((DateTime.Now - now).TotalSeconds > 30)
                    {
                        _receivedBytes[0] = 3;
                        return _receivedBytes;
                    }

                    Task.Delay(5);
                }
              

            }
            catch (Exception)
            {
                _receivedBytes[0] = 3;
                return _receivedBytes;
            }

            return _receivedBytes;
        }

        public byte[] GetFileDataStreamMfserver(string id, string filename)
        {
        

            _receivedBytes = new byte[1];
            _receivedBytes[0] = 5;

            if (_connectionState == EneterConnectionState.NotConnected || _connectionState == EneterConnectionState.ConnectionRefused)
            {
                _receivedBytes[0] = 3;
                return _receivedBytes;
            }

            try
            {
                RequestMessage request = new RequestMessage();
                request.ID = id;
                request.WS = string.Empty;
                // The file name travels in the text field; WS, text2 and list are sent empty.
                request.text = filename;
                request.text2 = string.Empty;
                request.list = null;
                request.anfrage = "GETMFSERVERFILE";

                // Send the request message.
                mySender.SendRequestMessage(request);

                DateTime now = DateTime.Now;
                while (_receivedBytes.Length == 1)
                {
                    if (_receivedBytes[0] == 2)
                    {
                        return _receivedBytes;

                    }

                    if (_receivedBytes[0] == 1)
                    {
                        return _receivedBytes;
                    }

                    if (_receivedBytes[0] == 0)
                    {
                        return _receivedBytes;
                    }

                    if ((DateTime.Now - now).TotalSeconds > 30)
                    {
                        _receivedBytes[0] = 3;
                        return _receivedBytes;
                    }

                    Task.Delay(5);
                }

            }
            catch (Exception)
            {
                _receivedBytes[0] = 3;
                return _receivedBytes;
            }

            return _receivedBytes;
        }

        public byte[] GetBytes(string id)
        {
             
            _receivedBytes = new byte[1];
            _receivedBytes[0] = 5;

            if (_connectionState == EneterConnectionState.NotConnected || _connectionState == EneterConnectionState.ConnectionRefused)
            {
                _receivedBytes[0] = 3;
                return _receivedBytes;
            }

            try
            {
                RequestMessage request = new RequestMessage();
                request.ID = id;
                // Only ID and anfrage are set; the other request fields keep whatever a new
                // RequestMessage holds.
                request.anfrage = "GETBYTES";

                // Send the request message.
                mySender.SendRequestMessage(request);

                DateTime now = DateTime.Now;
                while (_receivedBytes.Length == 1)
                {
                    if (_receivedBytes[0] == 2)
                    {
                        return _receivedBytes;

                    }

                    if (_receivedBytes[0] == 1)
                    {
                        return _receivedBytes;
                    }

                    if (_receivedBytes[0] == 0)
                    {
                        return _receivedBytes;
                    }

                    // A one-byte reply such as 4 does not end the loop, so the method keeps
                    // checking until 30 seconds have passed and then writes 3 into that same
                    // array.
                    if ((DateTime.Now - now).TotalSeconds > 30)
                    {
                        _receivedBytes[0] = 3;
                        return _receivedBytes;
                    }

                    Task.Delay(10);
                }
                

            }
            catch (Exception)
            {
                _receivedBytes[0] = 3;
                return _receivedBytes;
            }

            return _receivedBytes;
        }

        /// <summary>
        /// Like the other requests it has a time limit, so callers get an answer within about 30
        /// seconds even if the server stays silent.
        /// </summary>
        public byte[] CheckCloudServerConnection(string id)
        {
            _receivedBytes = new byte[1];
            _receivedBytes[0] = 5;

            if (_connectionState == EneterConnectionState.NotConnected || _connectionState == EneterConnectionState.ConnectionRefused)
            {
                _receivedBytes[0] = 3;
                return _receivedBytes;
            }

            try
            {
                RequestMessage request = new RequestMessage();
                request.ID = id;
                request.anfrage = "CHECK";

                // Send the request message.
                mySender.SendRequestMessage(request);

                DateTime now = DateTime.Now;
                while (_receivedBytes.Length == 1)
                {
                    if (_receivedBytes[0] == 2)
                    {
                        return _receivedBytes;

                    }

                    if (_receivedBytes[0] == 1)
                    {
                        return _receivedBytes;
                    }

                    // Unlike the other requests, a one-byte reply of 3 is also returned at once
                    // here, so the server's 3 reaches the caller without waiting out the timeout.
                    if (_receivedBytes[0] == 3)
                    {
                        return _receivedBytes;
                    }

                    if (_receivedBytes[0] == 0)
                    {
                        return _receivedBytes;
                    }

                    if ((DateTime.Now - now).TotalSeconds > 30)
                    {
                        // After a timeout the caller gets the same 3 as for a missing connection,
                        // so the two cases cannot be told apart from the result.
                        _receivedBytes[0] = 3;
                        return _receivedBytes;
                    }

                   


                    Task.Delay(5);
                }

            }
            catch (Exception)
            {
                _receivedBytes[0] = 3;
                return _receivedBytes;
            }

            return _receivedBytes;
        }
    }
}
