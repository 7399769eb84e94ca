/*
 * Receives inference results over TCP and sends JSON over UDP. Awake starts a TCP listener on port
 * 12503 with a background thread. That thread serves one client at a time, decodes framed JSON and
 * pushes parsed results into a bounded concurrent queue. Update drains the queue on the main
 * thread and raises OnReceiveMessage, so handlers never run on the socket thread.
 * SendUdpPacketAsync sends to the configured host on port 12603. Destroy clears the running flag,
 * closes the sockets and waits briefly for the thread.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ET
{
    [ObjectSystem]
    public class SocketComponentAwakeSystem : AwakeSystem<SocketComponent>
    {
        public override void Awake(SocketComponent self)
        {
            self.Awake();
        }
    }
    
    [ObjectSystem]
    public class SocketComponentUpdateSystem : UpdateSystem<SocketComponent>
    {
        public override void Update(SocketComponent self)
        {
            self.Update();
        }
    }
    
    [ObjectSystem]
    public class SocketComponentDestroySystem : DestroySystem<SocketComponent>
    {
        public override void Destroy(SocketComponent self)
        {
            self.Destroy();
        }
    }

    public class SocketComponent : Entity
    {
        private const int TcpPort = 12503;
        private const int UdpPort = 12603;
        /// <summary>
        /// The most results the queue holds; older ones are dropped beyond it. Destroy also uses
        /// this value as the join timeout.
        /// </summary>
        private const int MaxQueueSize = 100;
        
        private TcpListener _tcpListener;
        private TcpClient _tcpClient;
        private UdpClient _udpClient;
        private IPEndPoint _udpRemote;
        private Thread _receiveThread;
        /// <summary>
        /// Set true before the receive thread starts so its loop runs, and cleared by Destroy to
        /// end that loop.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// Passes results from the receive thread to Update on the main thread without locks.
        /// </summary>
        private readonly ConcurrentQueue<SocketInferenceResult> _resultQueue = new ConcurrentQueue<SocketInferenceResult>();
        
        public event Action<SocketInferenceResult> OnReceiveMessage;

        public void Awake()
        {
            InitializeTcpSocket();
            InitializeUdpSocket();
        }

        public void Update()
        {
            // Drains everything queued since the last frame, in arrival order.
            while (_resultQueue.TryDequeue(out var result))
            {
                OnReceiveMessage?.Invoke(result);
            }
        }
        
        public void Destroy()
        {
            // The flag is cleared before the listener and the connection close, so the exception
            // from the blocked AcceptTcpClient or Read is not logged as an error.
            _isRunning = false;
            _tcpListener?.Stop();
            _tcpListener = null;
            // Closing the current client ends a blocked Read, so the thread can reach its loop
            // check.
            _tcpClient?.Close();
            
            if (_udpClient != null)
            {
                _udpClient.Close();
                _udpClient = null;
            }

            if (_receiveThread is { IsAlive: true })
            {
                // Join takes milliseconds, so this waits at most 100 ms; as a background thread,
                // it does not keep the process alive if it runs longer.
                _receiveThread.Join(MaxQueueSize);
                _receiveThread = null;
            }
            
            OnReceiveMessage = null;
        }
        
        private void InitializeTcpSocket()
        {
            // IPAddress.Any accepts connections on every network interface.
            _tcpListener = new TcpListener(IPAddress.Any, TcpPort);
            _tcpListener.Start();
            _isRunning = true;
            
            _receiveThread = new Thread(ReceiveTcpData)
            {
                IsBackground = true
            };
            _receiveThread.Start();
            
            Debug.Log($"started on tcp port {TcpPort}");
        }

        private void InitializeUdpSocket()
        {
            // remoteUdpHostName must be an IP literal; IPAddress.Parse throws a FormatException
            // for a host name.
            var config = ConfigManager.LoadOrCreate();
            // The client is not bound here; the system picks a local port at the first send.
            _udpClient = new UdpClient();
            // 改用動態綁定端口
            _udpRemote = new IPEndPoint(IPAddress.Parse(config.remoteUdpHostName), UdpPort);
            // Not connected: on a connected socket, a packet that finds no listener makes the next send fail.

            Debug.Log("initialized udp");
        }
        
        private void ReceiveTcpData()
        {
            string json = null;
            
            while (_isRunning)
            {
                try
                {
                    // Clients are served one at a time. The accepted client is stored in
                    // _tcpClient so Destroy can close it, and the stream and client are disposed
                    // when Read returns 0 because the peer has closed.
                    using (TcpClient client = _tcpClient = _tcpListener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        // Each connection gets its own decoder, so bytes a client left undecoded
                        // never reach the next one.
                        var decoder = new PacketDecoder();
                        // Bytes are read in chunks of up to 4096. AppendData accumulates them and
                        // TryDecode runs until no complete message is left, so one read can
                        // produce zero or several JSON strings.
                        byte[] buffer = new byte[4096];
                        int bytesRead;
                         
                        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            decoder.AppendData(buffer, bytesRead);
                            
                            while (decoder.TryDecode(out json))
                            {
                                Debug.Log($"[TCP] JSON is received: {json}\r\nfrom {client.Client.RemoteEndPoint}");

                                // 解析 JSON 並加入佇列
                                var result = JsonHelper.Deserialize<SocketInferenceResult>(json);
                                if (result != null)
                                {
                                    // Drops the oldest results until there is room, so at most 100
                                    // stay queued; for example, with 100 waiting, the oldest is
                                    // removed before the new one is added.
                                    while (_resultQueue.Count >= MaxQueueSize)
                                    {
                                        _resultQueue.TryDequeue(out _);
                                    }
                                    
                                    _resultQueue.Enqueue(result);
                                }
                            }
                        }
                    }
                }
                catch (SocketException e)
                {
                    // Errors after Destroy are expected and stay silent; other errors are logged,
                    // and the loop goes back to accepting the next client.
                    if (_isRunning)
                    {
                        Debug.LogError($"SocketException: {e.Message}");
                    }
                }
                catch (Exception e)
                {
                    if (_isRunning)
                    {
                        Debug.LogError($"接收錯誤: {e.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// An async void method, so callers can't await it; all exceptions are caught and logged
        /// here. The message is sent as the UTF-8 bytes of JObject.ToString(), which is indented
        /// JSON.
        /// </summary>
        public async void SendUdpPacketAsync(JObject message)
        {
            try
            {
                // 將資料序列化為 JSON 並轉為 Byte 陣列
                var jsonString = message.ToString();
                var bytes = Encoding.UTF8.GetBytes(jsonString);

                Debug.Log($"[UDP] sending JSON: {jsonString}");

                // 發送封包
                await _udpClient.SendAsync(bytes, bytes.Length, _udpRemote);

                Debug.Log($"[UDP] JSON is sent successfully to {_udpRemote.Address}:{_udpRemote.Port}");
            }
            catch (SocketException e)
            {
                Debug.LogError($"[UDP] send failed: {e.SocketErrorCode} {e.Message}");
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
