/*
 * Relays newline-delimited JSON commands from standard input to the integration hub singleton and
 * writes responses and unsolicited events back to standard output as single prefixed JSON lines.
 * Main obtains the hub instance, registers the device-state and serial-input callbacks, announces
 * readiness, then blocks in ReadCommands until input closes or a shutdown command arrives. The
 * callbacks run outside the command loop and share the connection flag, terminal id and cached
 * fiscal info with it through StateLock. All output from either side goes through Emit, whose lock
 * keeps lines from interleaving.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LandeNex
{
    internal static class Program
    {
        /// <summary>
        /// Every line Emit writes begins with this prefix, followed by one compact JSON object.
        /// </summary>
        private const string OutputPrefix = "VELVIDOR_FISCAL:";
        private static readonly object OutputLock = new object();
        private static readonly object StateLock = new object();
        private static IntegrationHub.POSCommunication communication;
        /// <summary>
        /// Volatile because RequireConnection and StatusPayload read it from the command loop
        /// without taking StateLock, while the device callback writes it.
        /// </summary>
        private static volatile bool connected;
        private static string terminalId;
        private static string fiscalInfo;

        [STAThread]
        private static void Main(string[] args)
        {
            Console.InputEncoding = Encoding.UTF8;
            Console.OutputEncoding = Encoding.UTF8;
            // The trimmed first argument names the application passed to getInstance; a missing or
            // blank argument falls back to the default name.
            var applicationName = args.Length > 0 && !string.IsNullOrWhiteSpace(args[0])
                ? args[0].Trim()
                : "VelviDor ERP";

            try
            {
                communication = IntegrationHub.POSCommunication.getInstance(applicationName);
                communication.setDeviceStateCallback(DeviceStateCallback);
                communication.setSerialInCallback(SerialInCallback);
                EmitEvent("bridge-ready", new JObject { ["applicationName"] = applicationName });
                ReadCommands();
            }
            catch (Exception exception)
            {
                // Setup failures and anything escaping the command loop are reported as a
                // bridge-error event carrying the exception type name and message.
                EmitEvent("bridge-error", ErrorPayload(exception));
            }
            finally
            {
                // The hub instance is released on every exit path, and a failure there is
                // swallowed so it cannot replace the error already reported.
                try { communication?.deleteCommunication(); } catch { }
            }
        }

        private static void ReadCommands()
        {
            string line;
            // ReadLine returns null once standard input is closed, which ends the loop just as the
            // shutdown command does.
            while ((line = Console.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                JObject payload;
                // A line that is not a JSON object gets a failed response with a null requestId,
                // because no id can be read from it.
                try { payload = JObject.Parse(line); }
                catch (Exception exception) { EmitResponse(null, false, null, "INVALID_COMMAND", exception.Message); continue; }

                var requestId = payload.Value<string>("requestId");
                // A missing action becomes an empty string, which falls through to the
                // UNKNOWN_ACTION response.
                var action = payload.Value<string>("action") ?? string.Empty;
                try
                {
                    switch (action)
                    {
                        case "status":
                            EmitResponse(requestId, true, StatusPayload(), null, null);
                            break;
                        case "refresh":
                            RequireConnection();
                            ReadFiscalInfo();
                            EmitResponse(requestId, true, StatusPayload(), null, null);
                            break;
                        case "send-basket":
                            RequireConnection();
                            var basket = payload["basket"];
                            // The basket must be a JSON object; it is re-serialized without
                            // indentation before being handed to the hub.
                            if (basket == null || basket.Type != JTokenType.Object) throw new InvalidOperationException("Sepet bilgisi bulunamadi.");
                            var result = communication.sendBasket(basket.ToString(Formatting.None));
                            EmitResponse(requestId, true, new JObject { ["sendStatus"] = result }, null, null);
                            break;
                        case "shutdown":
                            EmitResponse(requestId, true, new JObject(), null, null);
                            // Returning here ends ReadCommands after the acknowledgement, so
                            // Main's finally block then deletes the communication.
                            return;
                        default:
                            EmitResponse(requestId, false, null, "UNKNOWN_ACTION", "Bilinmeyen komut.");
                            break;
                    }
                }
                catch (Exception exception)
                {
                    // Failures inside a command, including RequireConnection throwing, answer with
                    // the same requestId and the loop keeps reading.
                    EmitResponse(requestId, false, null, "BRIDGE_COMMAND_FAILED", exception.Message);
                }
            }
        }

        private static void DeviceStateCallback(bool isConnected, string id)
        {
            // The three fields change together under the lock; a disconnect clears the terminal id
            // and cached fiscal info.
            lock (StateLock)
            {
                connected = isConnected;
                terminalId = isConnected ? id : null;
                if (!isConnected) fiscalInfo = null;
            }
            EmitEvent("device-state", StatusPayload());
            if (isConnected)
            {
                // The fiscal read runs on the thread pool, so the callback returns right after the
                // device-state event; success and failure each produce their own event.
                Task.Run(() =>
                {
                    try { ReadFiscalInfo(); EmitEvent("fiscal-info", StatusPayload()); }
                    catch (Exception exception) { EmitEvent("device-error", ErrorPayload(exception)); }
                });
            }
        }

        private static void SerialInCallback(int type, string value)
        {
            var payload = new JObject { ["messageType"] = type };
            if (!string.IsNullOrWhiteSpace(value))
            {
                // A value that parses as JSON is embedded as data; otherwise the original text
                // goes out under raw.
                try { payload["data"] = JToken.Parse(value); }
                catch { payload["raw"] = value; }
            }
            // Message type 9 maps to basket-error, 3 to receipt, and every other type to
            // device-message.
            EmitEvent(type == 9 ? "basket-error" : type == 3 ? "receipt" : "device-message", payload);
        }

        private static void ReadFiscalInfo()
        {
            RequireConnection();
            var info = communication.getFiscalInfo();
            if (string.IsNullOrWhiteSpace(info)) throw new InvalidOperationException("Cihaz mali kisim bilgisi dondurmedi.");
            // The parse only checks that the reply is valid JSON before it is cached; an invalid
            // reply throws here and leaves the previous value in place. A device that went away
            // during the read throws too, so its reply is not cached after the disconnect.
            JToken.Parse(info);
            lock (StateLock) { RequireConnection(); fiscalInfo = info; }
        }

        private static void RequireConnection()
        {
            if (!connected) throw new InvalidOperationException("PC'ye bagli Token/Beko cihaz bulunamadi.");
        }

        private static JObject StatusPayload()
        {
            // deviceIndex is -1 whenever the device is not connected, and getActiveDeviceIndex is
            // only called while it is.
            var payload = new JObject { ["supported"] = true, ["connected"] = connected, ["terminalId"] = terminalId, ["deviceIndex"] = connected ? communication.getActiveDeviceIndex() : -1 };
            // Fiscal info is cached as text and parsed again here so it is embedded as a JSON
            // value, not a string.
            if (!string.IsNullOrWhiteSpace(fiscalInfo)) payload["fiscalInfo"] = JToken.Parse(fiscalInfo);
            return payload;
        }

        private static JObject ErrorPayload(Exception exception)
        {
            // A blank exception message is replaced by a fixed fallback text.
            return new JObject { ["code"] = exception.GetType().Name, ["message"] = string.IsNullOrWhiteSpace(exception.Message) ? "Token Integration Hub hatasi." : exception.Message };
        }

        private static void EmitResponse(string requestId, bool ok, JToken result, string code, string message)
        {
            var payload = new JObject { ["kind"] = "response", ["requestId"] = requestId, ["ok"] = ok, ["result"] = result };
            // The error object is added only for failures; every failing call passes a null
            // result.
            if (!ok) payload["error"] = new JObject { ["code"] = code, ["message"] = message };
            Emit(payload);
        }

        private static void EmitEvent(string eventName, JToken data)
        {
            Emit(new JObject { ["kind"] = "event", ["event"] = eventName, ["data"] = data });
        }

        private static void Emit(JObject payload)
        {
            lock (OutputLock)
            {
                Console.WriteLine(OutputPrefix + payload.ToString(Formatting.None));
                // Flushing after each line lets the reading process receive each message as soon
                // as it is written.
                Console.Out.Flush();
            }
        }
    }
}
