/*
 * Each test starts its own bridge process, writes device lines and commands, and asserts on the
 * replies and events. Because a wait drops every line before its match, each test waits for events
 * in the order the bridge emits them.
 */
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeNex.Tests
{
    public class BridgeTests
    {
        /// <summary>
        /// The code and message as joined by Bridge.Error for commands that need a device.
        /// </summary>
        private const string NoDevice = "BRIDGE_COMMAND_FAILED: PC'ye bagli Token/Beko cihaz bulunamadi.";

        [Fact]
        public void CommandsWithoutDevice()
        {
            // The device file stays empty, so no device ever connects; the argument is expected
            // back as applicationName.
            using var bridge = new Bridge("", "Kasa 1");
            Assert.Equal("Kasa 1", (string)bridge.Event("bridge-ready")["applicationName"]);
            var status = bridge.Send("{'action':'status'}")["result"];
            Assert.False((bool)status["connected"]);
            Assert.Equal(-1, (int)status["deviceIndex"]);
            Assert.Equal(NoDevice, Bridge.Error(bridge.Send("{'action':'refresh'}")));
            Assert.Equal(NoDevice, Bridge.Error(bridge.Send("{'action':'send-basket','basket':{}}")));
            Assert.Equal("UNKNOWN_ACTION: Bilinmeyen komut.", Bridge.Error(bridge.Send("{'action':'print'}")));
            // A raw line has no requestId, so the test waits for any line that carries an error.
            bridge.Process.StandardInput.WriteLine("not json");
            Assert.StartsWith("INVALID_COMMAND: ", Bridge.Error(bridge.Next(line => line["error"] != null)));
            Assert.True((bool)bridge.Send("{'action':'shutdown'}")["ok"]);
            // After shutdown the process is expected to exit within 60 seconds.
            Assert.True(bridge.Process.WaitForExit(60000));
            // With no argument and a null device path, a default application name is expected.
            using var unnamed = new Bridge(null);
            Assert.Equal("VelviDor ERP", (string)unnamed.Event("bridge-ready")["applicationName"]);
        }

        [Fact]
        public void DeviceConnects()
        {
            using var bridge = new Bridge();
            // The device plays fiscalInfo and deviceIndex before it fires the connection callback,
            // so the state event already sees them.
            bridge.Device("{'connected':true,'id':'TK0001','deviceIndex':2,'fiscalInfo':{'z':1}}");
            Assert.Equal("TK0001", (string)bridge.Event("device-state")["terminalId"]);
            bridge.Event("fiscal-info");
            var status = bridge.Send("{'action':'status'}")["result"];
            Assert.Equal("TK0001", (string)status["terminalId"]);
            Assert.Equal(2, (int)status["deviceIndex"]);
            Assert.Equal(1, (int)status["fiscalInfo"]["z"]);

            // One line both updates fiscal info and delivers a type 1 message; waiting for
            // device-message makes sure the line was played before refresh.
            bridge.Device("{'fiscalInfo':{'z':2},'type':1,'value':'x'}");
            bridge.Event("device-message");
            Assert.Equal(2, (int)bridge.Send("{'action':'refresh'}")["result"]["fiscalInfo"]["z"]);

            Assert.Equal(0, (int)bridge.Send("{'action':'send-basket','basket':{'items':[7]}}")["result"]["sendStatus"]);
            // The device echoes an accepted basket to standard error in compact form, which is
            // read asynchronously, hence the polling.
            Assert.True(SpinWait.SpinUntil(() => bridge.Errors.Contains("{\"items\":[7]}"), 60000));
            Assert.Equal("BRIDGE_COMMAND_FAILED: Sepet bilgisi bulunamadi.", Bridge.Error(bridge.Send("{'action':'send-basket'}")));
        }

        [Fact]
        public void DeviceMessagesBecomeEvents()
        {
            using var bridge = new Bridge();
            // Type 3 with a JSON value is expected as receipt data, type 9 as basket-error, and
            // any other type as device-message.
            bridge.Device("{'type':3,'value':'{\"no\":5}'}");
            bridge.Device("{'type':9,'value':'sepet hatali'}");
            bridge.Device("{'type':4,'value':'merhaba'}");
            Assert.Equal(5, (int)bridge.Event("receipt")["data"]["no"]);
            Assert.Equal("sepet hatali", (string)bridge.Event("basket-error")["raw"]);
            var message = bridge.Event("device-message");
            Assert.Equal(4, (int)message["messageType"]);
            Assert.Equal("merhaba", (string)message["raw"]);
        }

        [Fact]
        public void DeviceGoes()
        {
            using var bridge = new Bridge();
            bridge.Device("{'connected':true,'id':'TK0001','fiscalInfo':{'z':1}}");
            bridge.Event("fiscal-info");
            bridge.Device("{'connected':false}");
            Assert.False((bool)bridge.Event("device-state")["connected"]);
            var status = bridge.Send("{'action':'status'}")["result"];
            // After disconnect terminalId is expected as an explicit JSON null, while fiscalInfo
            // is absent altogether.
            Assert.Equal(JTokenType.Null, status["terminalId"].Type);
            Assert.Null(status["fiscalInfo"]);

            // Fiscal info given as a plain string rather than an object is expected to raise
            // device-error.
            bridge.Device("{'connected':true,'id':'TK0002','fiscalInfo':'bozuk'}");
            Assert.NotNull(bridge.Event("device-error")["message"]);
        }

        [Fact]
        public void DeviceFileThatCannotBeOpened()
        {
            // FileMode.Open throws FileNotFoundException for a missing path; the bridge is
            // expected to report the exception type and exit.
            using var bridge = new Bridge(System.IO.Path.GetTempPath() + "no-such-device.jsonl");
            Assert.Equal("FileNotFoundException", (string)bridge.Event("bridge-error")["code"]);
            Assert.True(bridge.Process.WaitForExit(60000));
        }
    }
}
