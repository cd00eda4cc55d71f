/*
 * Keeps one shared client for the cloud service `IDataMobile`, built per platform from the same
 * basic HTTP binding and endpoint. On Android `OpenChannel` creates a `ChannelFactory` proxy and
 * returns it into `IServiceClient`. On iOS it instead stores a `TransactionService` in
 * `IServiceClientIos` and returns null. `ResetChannel` closes whichever client belongs to the
 * running platform and clears the cached instance, so the next `Instance` access rebuilds it from
 * the current static host and port.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Xamarin.Forms;

namespace MobileKasseReports.Classes
{
    public class cDatenChannelCloud
    {

        // Adresse des CloudServers, auch für den Eneter-Kanal; der Start setzt sie aus
        // MOBILEREPORTS_CLOUD (host:port).
        public static string _serverIP = "203.0.113.10";
        /// <summary>
        /// Port of the cloud endpoint, used together with `_serverIP` only when a new instance is
        /// built.
        /// </summary>
        public static int _port = 20021;

        public static string Anfrage = "";

        /// <summary>
        /// Created only on Android.
        /// </summary>
        ChannelFactory<IDataMobile> scf;


        // Das ist das Interface für den Zugriff auf den Host.
        public IDataMobile IServiceClient;

        /// <summary>
        /// Set only on iOS, as a side effect of `OpenChannel`; there `IServiceClient` remains null.
        /// </summary>
        public TransactionService IServiceClientIos ;
        
        // Singelton: Wir speichern die einzelne Instanz in einer statischen Variablen
        private static cDatenChannelCloud instance;

        // Annliegend an das singelton-Pattern stellen wir sicher, das die einzige Instanz erzeugt wird.
        public static cDatenChannelCloud Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new cDatenChannelCloud(_serverIP, _port);
                }
                return instance;
            }
        }

        public void ResetChannel()
        {
            // These platform branches mirror those in `OpenChannel`, so each platform closes the
            // client it created.
            if (Device.RuntimePlatform == Device.Android) {
                if (IServiceClient != null)
                {
                    if (scf != null) scf.Close();

                    IServiceClient = null;
                }
            }
            if (Device.RuntimePlatform == Device.iOS)
            {
                if (IServiceClientIos != null)
                {
                    IServiceClientIos.Close();
                    IServiceClientIos = null;
                }
            }
            // The next `Instance` access constructs a new object with the current `_serverIP` and
            // `_port`.
            instance = null;
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        private cDatenChannelCloud(string serverIP, int port)
        {
            // On iOS this is null, because that path fills `IServiceClientIos` instead.
            IServiceClient = OpenChannel(serverIP, port);
        }

        /// <summary>
        /// Open a channel to the WCF-Serivce. Using a given Service ID
        /// </summary>
        /// <param name="port"></param>
        /// <param name="serverip"></param>
        /// <returns></returns>
        private IDataMobile OpenChannel(string serverip, int port)
        {

            IDataMobile client = null;
            try
            {
                // Define the binding

                BasicHttpBinding bind = new BasicHttpBinding();
                // No timeouts are set here, so the binding defaults apply.
                bind.Name = "basicHttpBinding";
                bind.MaxBufferSize = int.MaxValue;
                bind.MaxReceivedMessageSize = int.MaxValue;
                bind.Security.Mode = BasicHttpSecurityMode.None;
                if (Device.RuntimePlatform == Device.Android)
                {
                    scf = new ChannelFactory<IDataMobile>(bind, new EndpointAddress("http://" + serverip + ":" + port + "/IDataMobile"));
                    scf.Opening += scf_Opening;
                    scf.Opened += scf_Opened;
                    scf.Faulted += scf_Faulted;
                    client = scf.CreateChannel();


                }
                // On platforms other than Android and iOS neither branch runs, and both clients
                // stay null.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    EndpointAddress ep = new EndpointAddress("http://" + serverip + ":" + port + "/IDataMobile");
                    IServiceClientIos = new TransactionService(bind, ep);

                }

            }
            catch (Exception)
            {
            }

            // Non-null only after the Android branch succeeded.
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
