/*
 * Implements peer discovery and message exchange on port 9876. SendData broadcasts a UDP hello,
 * starts the TCP server and loops over incoming datagrams, recording each sender in the static
 * _ipEndPoints set and answering with discoveryResponse. Replies to its broadcasts are read on
 * udpBroadcast and answered with a TCP hello, and the hello's reply is merged into LocalMessages.
 * The TCP server answers every connection with the whole store and saves incoming new_message
 * commands. SendTcp pushes a new_message to every recorded endpoint. GetInstance must run before
 * discovery because it builds both payloads.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Alpha4;

public class TcpudpChat
{

    public UdpClient udpServer { get; set; } = new UdpClient();
    public UdpClient udpBroadcast { get; set; } = new UdpClient();
    /// <summary>
    /// Bound to 9876 so it receives the hellos peers broadcast to that port; the other two clients
    /// send from ephemeral ports.
    /// </summary>
    public UdpClient udpListener { get; set; } = new UdpClient(9876);
    public IPEndPoint remoteIpEndPoint = new IPEndPoint(IPAddress.Any, 9876);
    
    private static TcpudpChat singletonInstance = null;
    /// <summary>
    /// Guarded by locking the set itself. IPEndPoint compares by address and port, so repeated
    /// datagrams from one socket add a single entry.
    /// </summary>
    private static HashSet<IPEndPoint> _ipEndPoints = new HashSet<IPEndPoint>();
    
    public static string PeerId { get; set; } = "garrivan-peer1";
    public static string BroadcastAddress { get; set; } = Environment.GetEnvironmentVariable("BROADCAST_ADDRESS") ?? "172.31.255.255";

    
    private static byte[] discoveryResponse;
    private static byte[] discoveryBroadcast;
    
    /// <summary>
    /// Creates the instance on the first call only, but rebuilds both payloads on every call, so a
    /// changed PeerId takes effect at the next call.
    /// </summary>
    public static TcpudpChat GetInstance()
    {
        if (singletonInstance == null)
        {
            singletonInstance = new TcpudpChat();
        }

        discoveryResponse = Encoding.ASCII.GetBytes("{\"status\":\"ok\",\"peer_id\":\"" + PeerId + "\"}");
        discoveryBroadcast =  Encoding.ASCII.GetBytes("{\"command\":\"hello\",\"peer_id\":\"" + PeerId + "\"}");
        return singletonInstance;
    }

    public  void Discover()
    {
        try
        {
            SendData();
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            throw;
        }
    }
 
    public void SendData()
    {
        try
        {
            udpBroadcast.EnableBroadcast = true;
            // This timeout bounds the reads in waitForBroadcastResponses. udpListener has no
            // timeout set, so its Receive waits until a datagram arrives.
            udpBroadcast.Client.ReceiveTimeout = 5000;
            udpBroadcast.Send(discoveryBroadcast, discoveryBroadcast.Length, new IPEndPoint(IPAddress.Parse(BroadcastAddress), 9876));

            Thread t = new(() =>
            {
                StartServer();
             
            });
            t.Start();

            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();

            while (true)
            {
                try
                {  
                    Console.WriteLine("Waiting for broadcast");
                    var data = udpListener.Receive(ref remoteIpEndPoint);
                    lock (_ipEndPoints)
                    {
                        _ipEndPoints.Add(remoteIpEndPoint);
                    }
                    Console.WriteLine($"Received broadcast from {remoteIpEndPoint} :");
                    Console.WriteLine($" {Encoding.ASCII.GetString(data, 0, data.Length)}");
                    Console.WriteLine("send response");
                    udpServer.Send(discoveryResponse, discoveryResponse.Length, remoteIpEndPoint);
                    Console.WriteLine($"Found: {_ipEndPoints.Count()} Endpoints");
                    // The check runs only after a datagram arrives, so the re-broadcast happens on
                    // the first receipt after 5000 ms have passed, not on a timer.
                    if (stopwatch.ElapsedMilliseconds > 5000)
                    {
                        Console.WriteLine( $"--- Sending data to broadcast ---");
                        Console.WriteLine($"{discoveryBroadcast} Line 68");
                        udpBroadcast.Send(discoveryBroadcast, discoveryBroadcast.Length, new IPEndPoint(IPAddress.Parse(BroadcastAddress), 9876));
                        // Each of the ten threads takes one reply from udpBroadcast, so up to ten
                        // answering peers get a TCP hello per round.
                        var threadCount = 10;
                        Thread[] threads = new Thread[threadCount];
                        for (int i = 0; i < threadCount; i++)
                        {
                            threads[i] = new Thread(() =>
                            {
                                waitForBroadcastResponses();
                            });
                            threads[i].Start();
                        }
                        stopwatch.Restart();
                    }
                  
                }
                catch (Exception e)
                {
                    Console.WriteLine($"timeout: {e}");
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"Error sending or receiving data: {e}");
        }
    }

    private async Task waitForBroadcastResponses()
    {
        // The starting value only satisfies the by-ref Receive, which replaces it with the
        // replying sender.
        var remoteEndpoint = new IPEndPoint(IPAddress.Parse(BroadcastAddress), 9876);
        var data = udpBroadcast.Receive(ref remoteEndpoint);
        Console.WriteLine(
            $"Received on Status from {remoteEndpoint} : {Encoding.ASCII.GetString(data, 0, data.Length)} Line 74");
        SendHelloTcp(remoteEndpoint);
    }

    public async Task StartServer()
    {
        var tcpListener = new TcpListener(IPAddress.Any, 9876);
        tcpListener.Start();
        Console.WriteLine(" TCP Server is running... Line 96");

        while (true)
        {
            // Accepts synchronously and starts HandleClientAsync without awaiting it, so this loop
            // can accept the next client while earlier ones are still being served.
            var client = tcpListener.AcceptTcpClient();
            Console.WriteLine("----------------------- TCP Client connected...  TCP Server is running... Line 102 ");
            HandleClientAsync(client);
        }
    }

    public async Task HandleClientAsync(TcpClient client)
    {
        // Leaving this block disposes the stream and closes the connection, which is what lets the
        // peer's ReadToEndAsync finish.
        using (var stream = client.GetStream())
        {
            // Reads exactly one JSON object; a connection that never sends a complete object
            // throws here.
            var command = await JObject.LoadAsync(new JsonTextReader(new StreamReader(stream, Encoding.UTF8)));
            Console.WriteLine("Waiting for TCP data... Line 113 ");
            var data = command.ToString(Formatting.None);
            Console.WriteLine("Received Tcp: Line 116 " + data);
            try
            {
                
                // The reply is built before an incoming new_message is stored, so the sender does
                // not get its own message back in this reply.
                var resp = Encoding.UTF8.GetBytes(LocalMessages.Serialize());

                Console.WriteLine("**********TCP data sent status ok**********");
                
                await stream.WriteAsync(resp, 0, resp.Length);

                if ((string?)command["command"] == "new_message")
                {
                    // Stored under message_id, and ToObject fills message and peer_id through
                    // their JsonProperty names. A missing message_id makes the indexer throw,
                    // which is logged and rethrown.
                    LocalMessages.Value.Messages[(string)command["message_id"]!] = command.ToObject<Messages.Message>()!;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }
    }

    public async Task SendHelloTcp(IPEndPoint sendRemoteIpEndPoint)
    {
        Console.WriteLine($"{sendRemoteIpEndPoint.Address} {sendRemoteIpEndPoint.Port}");
        // The UDP reply came from the peer's ephemeral port, so the port is reset to the TCP
        // server port.
        sendRemoteIpEndPoint.Port = 9876;
        Console.WriteLine("Sending TCP Hello...");
        var client = new TcpClient();
        try
        {
            client.Connect(sendRemoteIpEndPoint);
            using (var stream = client.GetStream())
            {
                var serial = Encoding.ASCII.GetBytes("{\"command\":\"hello\",\"peer_id\":\"" + PeerId + "\"}");
                Console.WriteLine("#############TCP Hello Sent###########");
                await stream.WriteAsync(serial, 0, serial.Length);

                // Reads until the peer closes, which yields its whole serialized store for Parse
                // to merge.
                var data = await new StreamReader(stream, Encoding.UTF8).ReadToEndAsync();
                Console.WriteLine(data);
                LocalMessages.Parse(data, 0);

                SendTcp("Hello garrivan");
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(
                $"ERROR TCP Hello... {sendRemoteIpEndPoint.Address} {sendRemoteIpEndPoint.Port} ");
        }

        Console.WriteLine("TEST END TCP Hello...");
    }

    public async Task SendTcp(string message)
    {
        Console.WriteLine("SendTcp");

        var date = DateTimeOffset.UtcNow;
        var unix = date.ToUnixTimeMilliseconds();

        // message_id is the current Unix time in milliseconds. JsonConvert.ToString quotes and
        // escapes the text, so hi is written as "message":"hi".
        var newMessage = Encoding.UTF8.GetBytes("{\"command\":\"new_message\",\"message_id\":\"" + unix + "\",\"message\":" + JsonConvert.ToString(message) + ",\"peer_id\":\"" + PeerId + "\"}");
        Console.WriteLine("**********TCP data message privin zprava garrivan**********");
        IPEndPoint[] endPoints;
        lock (_ipEndPoints)
        {
            // Copying under the lock lets discovery keep adding endpoints while this loop
            // connects.
            endPoints = _ipEndPoints.ToArray();
        }
        foreach (var element in endPoints)
        {
            using var sendClient = new TcpClient();
            try
            {
                // Only the address is used, so a host recorded with two source ports receives the
                // message twice, both times on 9876.
                sendClient.Connect(element.Address, 9876);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // An unreachable peer is skipped, but a failed write rethrows and ends the loop
                // for the remaining peers.
                continue;
            }
            using (var stream = sendClient.GetStream())
            {
                try
                {
                    await stream.WriteAsync(newMessage, 0, newMessage.Length);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    throw;
                }
                // Waits until the peer closes the connection. Its reply is its whole store, which
                // is only logged here.
                var data = await new StreamReader(stream, Encoding.UTF8).ReadToEndAsync();
                Console.WriteLine("Received: " + data);
            }
        }
    }
}
