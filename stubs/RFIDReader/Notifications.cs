// Stands in for the maker's reader library (not to be had): RFID.Notifications, the UDP heartbeat
// listener. Each datagram is one JSON object of string keys and values (stubs/PROTOCOL.md).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace RFID.Notifications
{
    public class HeartbeatProperties : Dictionary<string, string>
    {
        // A key the heartbeat lacks reads as "" (the console compares and calls string methods on it).
        public string FindItem(string key) => TryGetValue(key, out string value) ? value : "";
    }

    public class HeartbeatEventArgs : EventArgs
    {
        public HeartbeatProperties HeartbeatProperties { get; set; }
        public DateTime EventTime { get; set; }
    }

    public class HeartbeatListener
    {
        readonly int port;
        UdpClient udp;

        public event EventHandler<HeartbeatEventArgs> heartbeatEvent;

        public HeartbeatListener(int port) { this.port = port; }

        public void Start()
        {
            udp = new UdpClient(port);
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop() => udp?.Close();

        void Listen()
        {
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    string json = Encoding.UTF8.GetString(udp.Receive(ref from));
                    heartbeatEvent?.Invoke(this, new HeartbeatEventArgs { HeartbeatProperties = JsonConvert.DeserializeObject<HeartbeatProperties>(json), EventTime = DateTime.Now });
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) { }   // Stop closed the socket
        }
    }
}
