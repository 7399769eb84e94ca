// Stand-in of the recognition server: each line typed, IMAGE LISTS.json, sends the station one
// SocketInferenceResult (the lists with the image as Result_Image_Base64) over TCP 127.0.0.1:12503,
// framed as two ASCII digits N, N digits of the length L, then L bytes of UTF-8 JSON; every UDP
// control packet the station sends to 127.0.0.1:12603 is printed.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

public static class RecognitionServer
{
    public static void Main()
    {
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 12603));
        new Thread(() =>
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (true) Console.WriteLine("[UDP] " + Encoding.UTF8.GetString(udp.Receive(ref from)));
        }) { IsBackground = true }.Start();
        Console.WriteLine("UDP on 127.0.0.1:12603; type IMAGE LISTS.json to send a result to 127.0.0.1:12503");

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] files = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (files.Length != 2)
            {
                Console.WriteLine("usage: IMAGE LISTS.json");
                continue;
            }
            try { Send(files[0], files[1]); }
            catch (Exception e) { Console.WriteLine(e.Message); }
        }
    }

    private static void Send(string image, string lists)
    {
        JsonObject result = JsonNode.Parse(File.ReadAllText(lists)).AsObject();
        result["Result_Image_Base64"] = Convert.ToBase64String(File.ReadAllBytes(image));
        byte[] json = Encoding.UTF8.GetBytes(result.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        string length = json.Length.ToString();
        byte[] header = Encoding.ASCII.GetBytes(length.Length.ToString("00") + length);
        using var client = new TcpClient("127.0.0.1", 12503);
        NetworkStream stream = client.GetStream();
        stream.Write(header);
        stream.Write(json);
        Console.WriteLine($"sent {header.Length + json.Length} bytes");
    }
}
