/*
 * Keeps one shared WCF client proxy for `IService`, reached over basic HTTP at the host and port
 * held in the static `_serverIP` and `_port` fields. The `Instance` getter builds that object
 * lazily. Its constructor calls `OpenChannel`, which configures a binding, creates a
 * `ChannelFactory` and a channel from it. `ResetChannel` closes the factory and clears the cached
 * instance, so the next `Instance` access opens a new channel with the current field values.
 * `_serverIP` and `_port` therefore have to be set before the first access, or before a reset.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Xamarin.Forms;

namespace MobileKasseReports.Classes
{
    public class cDatenChannel
    {

        /// <summary>
        /// Read only when `Instance` builds a new object, so a change takes effect only after
        /// `ResetChannel`.
        /// </summary>
        public static string _serverIP = "";
        public static int _port = 20013;

        public static string Anfrage = "";

        /// <summary>
        /// Factory from the latest `OpenChannel`, kept so `ResetChannel` can close it.
        /// </summary>
        ChannelFactory<IService> scf;


        // Das ist das Interface für den Zugriff auf den Host.
        public IService IServiceClient;

        // Singelton: Wir speichern die einzelne Instanz in einer statischen Variablen
        static cDatenChannel instance;

        // Annliegend an das singelton-Pattern stellen wir sicher, das die einzige Instanz erzeugt wird.
        public static cDatenChannel Instance
        {
            get
            {
                if (instance == null)
                {
                    // Uses the static host and port as they stand at this first access.
                    instance = new cDatenChannel(_serverIP, _port);
                }
                return instance;
            }
        }

        public void ResetChannel()
        {
            // The factory is closed only when a client was created.
            if (IServiceClient != null)
            {
                if (scf != null)
                {
                    scf.Close();
                }

                IServiceClient = null;
            }
            // Clearing the static reference makes the next `Instance` call construct a fresh
            // object; this object keeps a null client.
            instance = null;

        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        private cDatenChannel(string serverIP, int port)
        {
            // Null when any step of `OpenChannel` threw.
            IServiceClient = OpenChannel(serverIP, port);
        }

        /// <summary>
        /// Open a channel to the WCF-Serivce. Using a given Service ID
        /// </summary>
        /// <param name="port"></param>
        /// <param name="serverip"></param>
        /// <returns></returns>
        private IService OpenChannel(string serverip, int port)
        {

            // Stays null if anything in the try block throws, and the caller receives that null.
            IService client = null;
            try
            {
                // Define the binding
                BasicHttpBinding netbinding = new BasicHttpBinding();
                NetTcpBinding tcpBinding = new NetTcpBinding();
                tcpBinding.Security.Mode = System.ServiceModel.SecurityMode.None;
                tcpBinding.MaxBufferSize = int.MaxValue;
                tcpBinding.MaxReceivedMessageSize = int.MaxValue;
                tcpBinding.OpenTimeout = new TimeSpan(0, 0,10);
                tcpBinding.ReceiveTimeout = new TimeSpan(0, 0, 10);
                tcpBinding.SendTimeout = new TimeSpan(0, 0, 10);
                

                netbinding.Security.Mode = BasicHttpSecurityMode.None;
                netbinding.MaxBufferSize = int.MaxValue;
                netbinding.MaxReceivedMessageSize = int.MaxValue;

                netbinding.Security.Mode = BasicHttpSecurityMode.None;

                // This binding is the one handed to the factory: message and buffer limits at
                // `int.MaxValue` and ten-second open, send and receive timeouts.
                BasicHttpBinding bind = new BasicHttpBinding();
                bind.Name = "basicHttpBinding";
                bind.MaxBufferSize = int.MaxValue;
                bind.MaxReceivedMessageSize = int.MaxValue;
                bind.OpenTimeout = new TimeSpan(0, 0, 10);
                bind.ReceiveTimeout = new TimeSpan(0, 0, 10);
                bind.SendTimeout = new TimeSpan(0, 0, 10);
                bind.Security.Mode = BasicHttpSecurityMode.None;
                // The endpoint has no path, only scheme, host and port.
                scf = new ChannelFactory<IService>(bind, new EndpointAddress("http://" + serverip + ":" + port.ToString()));

                scf.Opening += scf_Opening;
                scf.Opened += scf_Opened;
                scf.Faulted += scf_Faulted;
                // The proxy opens its connection on first use, so an unreachable host shows up on
                // the first service call rather than here.
                client = scf.CreateChannel();
            }
            catch (Exception ex)
            {
                
            }

            return client;

        }

        private void scf_Faulted(object sender, EventArgs e)
        {
            
        }

        private void scf_Opened(object sender, EventArgs e)
        {
            
        }

        private void scf_Opening(object sender, EventArgs e)
        {
            
        }
    }
}
