// Stand-in for Token's Integration Hub library and the Token/Beko fiscal device behind it, which
// cannot be had here. It plays the device from a file named by the INTEGRATION_HUB_DEVICE
// environment variable: each line appended to it is one JSON object, something the device did
// (see README.md). Unset, no device is ever connected.
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHub
{
    public delegate void DeviceStateCallback(bool isConnected, string id);

    public delegate void SerialInCallback(int type, string value);

    public class POSCommunication
    {
        private readonly object deviceLock = new object();
        private StreamReader device;
        private string pending = string.Empty;
        private DeviceStateCallback deviceState;
        private SerialInCallback serialIn;
        private volatile bool connected;
        private volatile JToken fiscalInfo;
        private volatile int deviceIndex;

        public static POSCommunication getInstance(string applicationName)
        {
            var communication = new POSCommunication();
            var path = Environment.GetEnvironmentVariable("INTEGRATION_HUB_DEVICE");
            if (path == null) return communication;
            communication.device = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            new Thread(communication.Follow) { IsBackground = true }.Start();
            return communication;
        }

        public void setDeviceStateCallback(DeviceStateCallback callback) => deviceState = callback;

        public void setSerialInCallback(SerialInCallback callback) => serialIn = callback;

        public int sendBasket(string basket)
        {
            if (!connected) return 1;
            Console.Error.WriteLine(basket);
            return 0;
        }

        public string getFiscalInfo()
        {
            var info = fiscalInfo;
            if (info == null || info.Type == JTokenType.Null) return null;
            return info.Type == JTokenType.String ? (string)info : info.ToString(Formatting.None);
        }

        public int getActiveDeviceIndex() => deviceIndex;

        public void deleteCommunication()
        {
            lock (deviceLock)
            {
                device?.Dispose();
                device = null;
            }
        }

        /// <summary>
        /// Every 100 ms reads the complete lines appended to the device file. Reading waits until
        /// both callbacks are set, so no line is lost to a callback set late.
        /// </summary>
        private void Follow()
        {
            while (true)
            {
                lock (deviceLock)
                {
                    if (device == null) return;
                    if (deviceState != null && serialIn != null) pending += device.ReadToEnd();
                }
                int end;
                while ((end = pending.IndexOf('\n')) >= 0)
                {
                    var line = pending.Substring(0, end);
                    pending = pending.Substring(end + 1);
                    if (!string.IsNullOrWhiteSpace(line)) Play(JObject.Parse(line));
                }
                Thread.Sleep(100);
            }
        }

        private void Play(JObject line)
        {
            if (line.ContainsKey("fiscalInfo")) fiscalInfo = line["fiscalInfo"];
            if (line.ContainsKey("deviceIndex")) deviceIndex = (int)line["deviceIndex"];
            if (line.ContainsKey("connected"))
            {
                connected = (bool)line["connected"];
                deviceState(connected, connected ? (string)line["id"] : null);
            }
            if (line.ContainsKey("type")) serialIn((int)line["type"], (string)line["value"]);
        }
    }
}
