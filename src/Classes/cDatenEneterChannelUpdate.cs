using System;
using System.Threading.Tasks;

namespace MobileKasseReports.Classes
{
    /// <summary>
    /// Zweiter Teil des Eneter-Kanals: die Anfragen für Dateien und Update-Daten, nach dem Muster
    /// der Anfragen im ersten Teil.
    /// </summary>
    public partial class cDatenEneterChannel
    {
        public byte[] GetFileDataStream(string id, string filename)
        {
            RequestMessage request = new RequestMessage();
            request.ID = id;
            request.WS = string.Empty;
            request.text = filename;
            request.text2 = string.Empty;
            request.anfrage = "GETFILE";

            return SendRequestAndWait(request);
        }

        public byte[] GetBytesFromUpdate(string id)
        {
            RequestMessage request = new RequestMessage();
            request.ID = id;
            request.anfrage = "GETBYTESFROMUPDATE";

            return SendRequestAndWait(request);
        }

        /// <summary>
        /// Sendet die Anfrage und wartet wie die übrigen Anfragen auf eine Antwort länger als ein
        /// Byte oder auf ein einzelnes Byte 0, 1 oder 2; ohne Verbindung, bei einem Fehler oder nach
        /// 30 Sekunden ohne Antwort 3.
        /// </summary>
        byte[] SendRequestAndWait(RequestMessage request)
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
                mySender.SendRequestMessage(request);

                DateTime now = DateTime.Now;
                while (_receivedBytes.Length == 1)
                {
                    if (_receivedBytes[0] == 0 || _receivedBytes[0] == 1 || _receivedBytes[0] == 2)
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
    }
}
