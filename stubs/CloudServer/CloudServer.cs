// Stand-in for the cloud server and the till interface behind it (a server that commands other
// machines: not rebuilt, only what the phone's protocol needs). It listens on 127.0.0.1 over the
// Eneter stand-in, knows the IDs and operator codes given on its command line, answers the
// requests (CHECK, GETDATA, GETONLYDATA, GETBYTES, GETMFSERVERFILE) with reply frames
// [flag][payload][one trailing byte] (flag 1: Brotli), and builds each report from its request as
// a one-page PDF or as HTML. Extra instructions for a word: --on WORT=ZEILE|ZEILE.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Eneter.Messaging.EndPoints.TypedMessages;
using Eneter.Messaging.MessagingSystems.TcpMessagingSystem;

namespace CloudServer
{
    public class RequestMessage
    {
        public string ID { get; set; }
        public string WS { get; set; }
        public string anfrage { get; set; }
        public string text { get; set; }
        public string text2 { get; set; }
        public string[] list { get; set; }
    }

    public class ResponseMessage
    {
        public byte[] Result { get; set; }
    }

    /// <summary>What the till interface remembers for one phone ID.</summary>
    class cSitzung
    {
        public string Wartend;
        public readonly Queue<byte[]> Bytes = new Queue<byte[]>();
        public Func<byte[]> NachAntwort;
        public int NichtLaeuft;
        public string[] Bericht;
    }

    public class cCloudServer
    {
        public static readonly Dictionary<string, string> Titel = new Dictionary<string, string>
        {
            ["TA"] = "Tagesabschluss", ["BT"] = "Belegte Tische/Konten", ["WG"] = "Warengruppenstatistik",
            ["AR"] = "Artikelstatistik", ["ZA"] = "Zahlungsaufstellung"
        };

        readonly ConcurrentDictionary<string, cSitzung> _sitzungen = new ConcurrentDictionary<string, cSitzung>();
        readonly Encoding _ansi;
        IDuplexTypedMessageReceiver<ResponseMessage, RequestMessage> _empfaenger;

        public cCloudServer(IEnumerable<string> ids, IEnumerable<string> codes)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _ansi = Encoding.GetEncoding(1252);
            Ids = new HashSet<string>(ids);
            Codes = new HashSet<string>(codes);
        }

        public HashSet<string> Ids { get; }
        public HashSet<string> Codes { get; }

        /// <summary>Instructions sent for a word, lines split by '|'.</summary>
        public Dictionary<string, string> Anweisungen { get; } = new Dictionary<string, string>();

        /// <summary>Each request as "ANFRAGE text text2", in order.</summary>
        public ConcurrentQueue<string> Protokoll { get; } = new ConcurrentQueue<string>();

        public int Port { get; private set; }

        public void Starte(int port)
        {
            var channel = new TcpMessagingSystemFactory().CreateDuplexInputChannel("tcp://127.0.0.1:" + port + "/");
            _empfaenger = new DuplexTypedMessagesFactory().CreateDuplexTypedMessageReceiver<ResponseMessage, RequestMessage>();
            _empfaenger.MessageReceived += (s, e) =>
                _empfaenger.SendResponseMessage(e.ResponseReceiverId, new ResponseMessage { Result = Beantworte(e.RequestMessage) });
            _empfaenger.AttachDuplexInputChannel(channel);
            Port = (int)channel.GetType().GetProperty("Port").GetValue(channel);
        }

        public void Stoppe() => _empfaenger?.DetachDuplexInputChannel();

        public byte[] Beantworte(RequestMessage r)
        {
            Protokoll.Enqueue((r.anfrage + " " + r.text + " " + r.text2).Trim());
            if (r.anfrage == "CHECK")
                return new byte[] { (byte)(Ids.Contains(r.ID) ? 1 : 2) };
            // No till answers for an unknown ID.
            if (r.ID == null || !Ids.Contains(r.ID))
                return r.anfrage == "GETMFSERVERFILE" ? new byte[] { 0 } : Rahmen("TIMEOUT");
            cSitzung s = _sitzungen.GetOrAdd(r.ID, _ => new cSitzung());
            lock (s)
            {
                switch (r.anfrage)
                {
                    case "GETONLYDATA":
                        string w = s.Wartend ?? "NOAVAILABLE-INST";
                        s.Wartend = null;
                        return Rahmen(w);
                    case "GETBYTES":
                        return s.Bytes.Count > 0 ? s.Bytes.Dequeue() : new byte[] { 2 };
                    case "GETMFSERVERFILE":
                        if (s.Bericht == null || r.text == null || !r.text.StartsWith(s.Bericht[0] + s.Bericht[1] + "."))
                            return new byte[] { 0 };
                        s.Bytes.Enqueue(new byte[] { 2 });
                        s.Bytes.Enqueue(Gzip(r.text.EndsWith(".html") ? Encoding.UTF8.GetBytes(Html(s.Bericht)) : Pdf(BerichtZeilen(s.Bericht))));
                        return new byte[] { 1 };
                    case "GETDATA":
                        return Anweisung(s, r.text ?? "", r.WS, (r.text2 ?? "").TrimEnd('|'));
                    default:
                        return new byte[] { 0 };
                }
            }
        }

        byte[] Anweisung(cSitzung s, string wort, string ws, string daten)
        {
            if (Anweisungen.TryGetValue(wort, out string anweisung))
            {
                s.NachAntwort = null;
                return Rahmen(anweisung.Replace("|", "\r\n"));
            }
            switch (wort)
            {
                case "TESTCONNECTION-MR":
                    return Rahmen("OK-ID");
                case "CHECKIFRUNNING":
                    return Rahmen(s.NichtLaeuft-- > 0 ? "NOTRUNNING" : "ISRUNNING");
                case "START":
                    s.Wartend = "SHOW-DBOXCODE";
                    return Rahmen("NO-INSTRUCTION");
                case "RESTART":
                    s.NichtLaeuft = 2;
                    return Rahmen("RESTARTED");
                case "C":
                    if (s.NachAntwort != null)
                        break;
                    return Rahmen("SHOW-DBOXCODE");
                case "CHECK-UPDATE-MR":
                    return Rahmen("NO-UPDATE-AVAILABLE");
                case "TESTOK":
                    return Rahmen("NOAVAILABLE-INST");
            }
            if (wort == "OK" || wort == "Y" || wort == "R" || wort == "C")
            {
                Func<byte[]> weiter = s.NachAntwort;
                s.NachAntwort = null;
                return weiter != null ? weiter() : Rahmen("NOAVAILABLE-INST");
            }
            if (wort.StartsWith("WRITE-UPDATEFILE"))
                return Rahmen("WRITE-UPDATEFILE-OK");
            if (Titel.ContainsKey(wort))
            {
                // The report is made while the phone waits: "not ready", then SHOW-REPORT.
                s.Bericht = new[] { wort, ws, daten };
                s.NachAntwort = () =>
                {
                    s.Bytes.Enqueue(new byte[] { 2 });
                    s.Bytes.Enqueue(Rahmen("SHOW-REPORT"));
                    s.NachAntwort = () => Rahmen("SHOW-DBOXREPORTS");
                    return new byte[] { 1 };
                };
                return Rahmen("SHOW-DBOXDIV\r\n" + Titel[wort] + " wird erstellt...");
            }
            if (Codes.Contains(wort))
                return Rahmen("SHOW-DBOXREPORTS");
            s.NachAntwort = () => Rahmen("SHOW-DBOXCODE");
            return Rahmen("MBOX-O-W\r\nBediener fehlt im Bedienerstamm");
        }

        /// <summary>A reply frame; longer texts go Brotli-compressed (flag 1).</summary>
        public byte[] Rahmen(string text)
        {
            byte[] daten = _ansi.GetBytes(text);
            byte flag = 0;
            if (daten.Length > 40)
            {
                var gepackt = new byte[daten.Length + 64];
                BrotliEncoder.TryCompress(daten, gepackt, out int laenge);
                daten = gepackt[..laenge];
                flag = 1;
            }
            return new[] { flag }.Concat(daten).Append((byte)0).ToArray();
        }

        static byte[] Gzip(byte[] daten)
        {
            var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionLevel.Optimal))
                gz.Write(daten);
            return ms.ToArray();
        }

        /// <summary>Title, workstation and the request's dates or options.</summary>
        static List<string> BerichtZeilen(string[] bericht)
        {
            string[] d = bericht[2].Split('|');
            var zeilen = new List<string> { Titel[bericht[0]], "Workstation " + bericht[1] };
            if (bericht[0] == "BT")
            {
                zeilen.Add("Gruppierung: " + (d[1].Length == 0 ? "keine" : d[1]));
                zeilen.Add("Ausgabeart: " + d[2]);
                zeilen.Add("Sammeltische: " + (d[3] == "1" ? "ja" : "nein"));
            }
            else
            {
                zeilen.Add("Von " + Datum(d[0]) + " bis " + Datum(d[1]));
            }
            return zeilen;
        }

        static string Datum(string yymmdd) =>
            DateTime.ParseExact(yymmdd, "yyMMdd", CultureInfo.InvariantCulture).ToString("dd.MM.yyyy");

        static string Html(string[] bericht)
        {
            List<string> zeilen = BerichtZeilen(bericht);
            return "<html><body><h1>" + zeilen[0] + "</h1>" + string.Concat(zeilen.Skip(1).Select(z => "<p>" + z + "</p>")) + "</body></html>";
        }

        /// <summary>A one-page PDF that shows the lines in Helvetica.</summary>
        byte[] Pdf(List<string> zeilen)
        {
            string inhalt = "BT /F1 14 Tf 50 800 Td 20 TL " +
                string.Join(" T* ", zeilen.Select(z => "(" + z.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj")) + " ET";
            var objekte = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + _ansi.GetByteCount(inhalt) + " >>\nstream\n" + inhalt + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };
            var sb = new StringBuilder("%PDF-1.4\n");
            var stellen = new List<int>();
            for (int i = 0; i < objekte.Length; i++)
            {
                stellen.Add(_ansi.GetByteCount(sb.ToString()));
                sb.Append(i + 1).Append(" 0 obj\n").Append(objekte[i]).Append("\nendobj\n");
            }
            int xref = _ansi.GetByteCount(sb.ToString());
            sb.Append("xref\n0 ").Append(objekte.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int stelle in stellen)
                sb.Append(stelle.ToString("D10")).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size ").Append(objekte.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return _ansi.GetBytes(sb.ToString());
        }
    }

    static class Program
    {
        /// <summary>CloudServer [--port N] [--id ID]... [--code CODE]... [--on WORT=ZEILE|ZEILE]...</summary>
        static void Main(string[] args)
        {
            int port = 20021;
            var ids = new List<string>();
            var codes = new List<string>();
            var anweisungen = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--id": ids.Add(args[i + 1]); break;
                    case "--code": codes.Add(args[i + 1]); break;
                    case "--on": anweisungen.Add(args[i + 1]); break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            var server = new cCloudServer(ids, codes);
            foreach (string a in anweisungen)
                server.Anweisungen[a.Substring(0, a.IndexOf('='))] = a.Substring(a.IndexOf('=') + 1);
            server.Starte(port);
            Console.WriteLine("CloudServer auf 127.0.0.1:" + server.Port + ", IDs: " + string.Join(", ", ids) + ", Codes: " + string.Join(", ", codes));
            while (true)
            {
                System.Threading.Thread.Sleep(200);
                while (server.Protokoll.TryDequeue(out string zeile))
                    Console.WriteLine("<- " + zeile);
            }
        }
    }
}
