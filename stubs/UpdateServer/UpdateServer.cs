// Stands in for the game's update server: serves the files of a folder (latest.json, the download) on 127.0.0.1 and prints each request it gets.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

// UpdateServer FOLDER [PORT]; no port or 0 takes a free one. The first line printed is the address.
string dir = args.Length > 0 ? args[0] : ".";
int port = args.Length > 1 ? int.Parse(args[1]) : 0;
if (port == 0) { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
var http = new HttpListener();
http.Prefixes.Add("http://127.0.0.1:" + port + "/");
http.Start();
Console.WriteLine("http://127.0.0.1:" + port + "/");
while (true)
{
    HttpListenerContext c = http.GetContext();
    Console.WriteLine(c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery);
    Console.Out.Flush();
    string file = Path.Combine(dir, Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/'));
    try
    {
        if (File.Exists(file)) { byte[] body = File.ReadAllBytes(file); c.Response.ContentLength64 = body.Length; c.Response.OutputStream.Write(body); }
        else c.Response.StatusCode = 404;
        c.Response.Close();
    }
    catch (HttpListenerException) { }
}
