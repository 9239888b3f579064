/*
 * Runs a minimal HTTP/1.1 responder on a loopback port picked by the OS. The constructor starts
 * listening and a background accept loop, and each connection is served on its own background
 * thread. Serve reads the header up to the blank line, then exactly Content-Length body bytes,
 * records the request in Requests and asks the handler for the answer. A null answer becomes an
 * empty 404 and anything else a 200 with that body, and every response closes the connection.
 * Dispose stops the listener, which ends the accept loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// A small HTTP/1.1 server on 127.0.0.1 for tests: each request is handed to the handler
/// (method, path with query, Host header, body) and its answer is sent back.
/// </summary>
public sealed class LocalHttp : IDisposable
{
    /// <summary>
    /// Returns the response body bytes, or null for a 404.
    /// </summary>
    public delegate byte[] Handler(string method, string path, string host, string body);

    /// <summary>
    /// Port 0 lets the OS pick a free port, which Port reads back after Start.
    /// </summary>
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly Handler handler;
    /// <summary>
    /// Each entry is the method, path and body joined by spaces, queued before the handler runs.
    /// </summary>
    public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

    public LocalHttp(Handler handler)
    {
        this.handler = handler;
        listener.Start();
        new Thread(Loop) { IsBackground = true }.Start();
    }

    public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
    public string Url { get { return "http://127.0.0.1:" + Port; } }

    public static byte[] Text(string s) { return Encoding.UTF8.GetBytes(s); }

    private void Loop()
    {
        // AcceptTcpClient throws once Dispose stops the listener, and the empty catch ends the
        // loop without an error.
        try
        {
            while (true)
            {
                TcpClient c = listener.AcceptTcpClient();
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }
        catch { }
    }

    private void Serve(TcpClient c)
    {
        using (c)
        using (NetworkStream ns = c.GetStream())
        {
            ns.ReadTimeout = 10000;
            string head = "";
            MemoryStream buf = new MemoryStream();
            int b;
            // Reads one byte at a time so that no body bytes are consumed with the header,
            // rebuilding the header string after each byte.
            while (!head.EndsWith("\r\n\r\n") && (b = ns.ReadByte()) != -1)
            {
                buf.WriteByte((byte)b);
                head = Encoding.ASCII.GetString(buf.ToArray());
            }
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] first = lines[0].Split(' ');
            int length = 0;
            string host = "";
            foreach (string l in lines)
            {
                // Substring(15) skips the 15 characters of Content-Length:. Without that header
                // the body is read as empty.
                if (l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(l.Substring(15).Trim());
                if (l.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) host = l.Substring(5).Trim();
            }
            byte[] body = new byte[length];
            for (int read = 0; read < length; ) read += ns.Read(body, read, length - read);
            string path = first[1];
            if (path.StartsWith("http://")) path = path.Substring(path.IndexOf('/', 7));
            string text = Encoding.UTF8.GetString(body);
            Requests.Enqueue(first[0] + " " + path + " " + text);
            byte[] answer = handler(first[0], path, host, text);
            string status = answer == null ? "404 Not Found" : "200 OK";
            answer = answer ?? new byte[0];
            byte[] h = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n");
            ns.Write(h, 0, h.Length);
            ns.Write(answer, 0, answer.Length);
        }
    }

    public void Dispose() { listener.Stop(); }
}
