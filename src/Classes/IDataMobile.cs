using System.ServiceModel;

namespace MobileKasseReports.Classes
{
    /// <summary>
    /// Vertrag des CloudServers: die sieben Anfragen, die TransactionService und die Kanäle
    /// weiterreichen. Jede Antwort ist ein Byte-Array (Rahmen, Statusbyte oder Datei).
    /// </summary>
    [ServiceContract]
    public interface IDataMobile
    {
        [OperationContract]
        byte[] GetData(string id, string ws, string text, string text2, string[] list);

        [OperationContract]
        byte[] GetBytes(string id);

        [OperationContract]
        byte[] GetBytesFromUpdate(string id);

        [OperationContract]
        byte[] GetFileDataStream(string id, string filename);

        [OperationContract]
        byte[] GetFileDataStreamMfserver(string id, string filename);

        [OperationContract]
        byte[] GetOnlyFileDataStream(string id, string ws);

        [OperationContract]
        byte[] CheckCloudServerConnection(string id);
    }

    /// <summary>
    /// Vertrag des älteren direkten Kanals (cDatenChannel); von ihm wird kein Mitglied aufgerufen.
    /// </summary>
    [ServiceContract]
    public interface IService
    {
    }
}
