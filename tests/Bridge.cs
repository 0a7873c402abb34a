/*
 * Runs the built LandeNex.dll under dotnet as a child process and drives it over its standard
 * streams, with INTEGRATION_HUB_DEVICE pointing at a device file the test appends JSON lines to.
 * Output lines that carry the VELVIDOR_FISCAL: prefix are parsed and queued. Send writes a command
 * tagged with a fresh requestId to standard input and waits for the reply with that id, while
 * Event waits for a named event. Standard error is gathered in Errors.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LandeNex.Tests
{
    /// <summary>The built bridge in its own process, driven as the ERP drives it, with a device file.</summary>
    internal sealed class Bridge : IDisposable
    {
        private readonly BlockingCollection<JObject> lines = new BlockingCollection<JObject>();
        public readonly Process Process;
        public readonly string DeviceFile = Path.GetTempFileName();
        public string Errors = string.Empty;

        /// <param name="deviceFile">"" for a new empty device file, null for none.</param>
        public Bridge(string deviceFile = "", params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LandeNex.dll"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            // An empty string picks the temp file made for this instance; any other value, null
            // included, is passed on as it is.
            start.Environment["INTEGRATION_HUB_DEVICE"] = deviceFile == "" ? DeviceFile : deviceFile;
            Process = Process.Start(start);
            // The prefix "VELVIDOR_FISCAL:" is 16 characters long, so Substring(16) keeps only the
            // JSON after it; lines without it are dropped.
            Process.OutputDataReceived += (_, e) =>
            {
                // Null data means standard output has closed; completing the queue makes Next fail
                // at once instead of waiting out its minute.
                if (e.Data == null) lines.CompleteAdding();
                else if (e.Data.StartsWith("VELVIDOR_FISCAL:")) lines.Add(JObject.Parse(e.Data.Substring(16)));
            };
            // Lines are joined with no separator, so text from neighbouring lines runs together.
            Process.ErrorDataReceived += (_, e) => Errors += e.Data;
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        public void Device(string line) => File.AppendAllText(DeviceFile, JObject.Parse(line).ToString(Formatting.None) + "\n");

        public JObject Event(string name) => (JObject)Next(line => (string)line["event"] == name)["data"];

        public JObject Send(string command)
        {
            var line = JObject.Parse(command);
            // The id is written into the command so its reply can be matched.
            var id = line["requestId"] = Guid.NewGuid().ToString();
            Process.StandardInput.WriteLine(line.ToString(Formatting.None));
            return Next(response => (string)response["requestId"] == (string)id);
        }

        /// <summary>Waits up to a minute for a matching line, passing over the others.</summary>
        public JObject Next(Func<JObject, bool> match)
        {
            // Each take removes the line, so lines that don't match are lost, and waits must
            // follow the order in which the bridge emits lines.
            while (lines.TryTake(out var line, TimeSpan.FromMinutes(1)))
            {
                if (match(line)) return line;
            }
            throw new TimeoutException("No such line came.");
        }

        /// <summary>
        /// For example, code UNKNOWN_ACTION and message "Bilinmeyen komut." become "UNKNOWN_ACTION:
        /// Bilinmeyen komut.".
        /// </summary>
        public static string Error(JObject response) => response["error"]["code"] + ": " + response["error"]["message"];

        public void Dispose()
        {
            // Deletes the temp file even when the bridge was given another path.
            if (!Process.HasExited) Process.Kill();
            File.Delete(DeviceFile);
        }
    }
}
