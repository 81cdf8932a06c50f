using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Grasp.ServiceLibrary.Tools;
using VDS.RDF.Parsing;
using VDS.RDF.Query;
using VDS.RDF.Writing;

namespace Grasp.ServiceLibrary.Memcached
{
    /// <summary>
    /// Caches SPARQL results (as SPARQL XML) in the memcached that a service application's settings
    /// name, over memcached's text protocol. Without a memcached, or when it fails, the cache misses
    /// and stores nothing.
    /// </summary>
    public class MemcachedManager
    {
        private const int Timeout = 2000;
        private readonly string host;
        private readonly int port;
        private readonly string prefix;

        public MemcachedManager(GraspServiceApplication application)
        {
            if (application == null) return;
            host = SPARQLSettingsStorage.getMemcachedHost(application);
            port = SPARQLSettingsStorage.getMemcachedPort(application);
            prefix = "grasp:" + application.Id.ToString("N") + ":";
        }

        /// <summary>Whether a memcached answers at host and port.</summary>
        public static bool isAccessible(string host, int port)
        {
            try
            {
                return send(host, port, "version\r\n", null).StartsWith("VERSION ");
            }
            catch (Exception e)
            {
                Logger.error("memcached at " + host + ":" + port + " does not answer", e);
                return false;
            }
        }

        /// <summary>The cached result of the query; null when none is cached.</summary>
        public SparqlResultSet getSparqlXMLQueryResult(string query)
        {
            byte[] value = null;
            if (!command("get " + key(query) + "\r\n", s => value = readValue(s))) return null;
            if (value == null) return null;
            SparqlResultSet results = new SparqlResultSet();
            new SparqlXmlParser().Load(results, new System.IO.StringReader(Encoding.UTF8.GetString(value)));
            return results;
        }

        public void storeSparqlXMLResult(string query, SparqlResultSet results)
        {
            string xml = VDS.RDF.Writing.StringWriter.Write(results, new SparqlXmlWriter());
            command("set " + key(query) + " 0 0 " + Encoding.UTF8.GetByteCount(xml) + "\r\n" + xml + "\r\n", null);
        }

        public void invalidate(string query)
        {
            command("delete " + key(query) + "\r\n", null);
        }

        /// <summary>Sends a command when a memcached is set; false when none is, or it failed.</summary>
        private bool command(string text, Action<Stream> read)
        {
            if (string.IsNullOrEmpty(host)) return false;
            try
            {
                string answer = send(host, port, text, read);
                if (answer != null && answer.Contains("ERROR")) throw new IOException(answer);
                return true;
            }
            catch (Exception e)
            {
                Logger.error("memcached at " + host + ":" + port + " failed", e);
                return false;
            }
        }

        /// <summary>Sends the text and reads the answer: its first line, or what read takes.</summary>
        private static string send(string host, int port, string text, Action<Stream> read)
        {
            using (TcpClient client = new TcpClient())
            {
                if (!client.ConnectAsync(host, port).Wait(Timeout)) throw new TimeoutException("No connection in time.");
                client.ReceiveTimeout = client.SendTimeout = Timeout;
                Stream stream = client.GetStream();
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                if (read != null)
                {
                    read(stream);
                    return null;
                }
                return readLine(stream);
            }
        }

        /// <summary>Reads "VALUE key flags length", the value and "END"; null for a bare "END".</summary>
        private static byte[] readValue(Stream stream)
        {
            string[] header = readLine(stream).Split(' ');
            if (header[0] != "VALUE") return null;
            byte[] value = new byte[int.Parse(header[3]) + 2];
            for (int read = 0; read < value.Length;)
            {
                int n = stream.Read(value, read, value.Length - read);
                if (n == 0) throw new EndOfStreamException();
                read += n;
            }
            readLine(stream);
            return value.Take(value.Length - 2).ToArray();
        }

        private static string readLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                if (b < 0) throw new EndOfStreamException();
                if (b != '\r') line.Append((char)b);
            }
            return line.ToString();
        }

        /// <summary>A key for the query: memcached keys are short and have no spaces.</summary>
        private string key(string query)
        {
            using (SHA1 sha = SHA1.Create())
            {
                return prefix + string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(query)).Select(b => b.ToString("x2")));
            }
        }
    }
}
