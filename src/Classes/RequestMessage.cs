/*
 * Request payload with ID, WS, query, two texts and a string list; every field starts null.
 */
namespace MobileKasseReports.Classes
{
    public class RequestMessage
    {
        public string ID { get; set; } = null;
        public string WS { get; set; } = null;
        public string anfrage { get; set; } = null;
        public string text { get; set; } = null;
        public string text2 { get; set; } = null;
        public string[] list { get; set; } = null;
    }
}
