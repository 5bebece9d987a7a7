// Stand-in for Windows' audio endpoints behind NAudio.Wasapi on Linux: the devices are files in a folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    /// <summary>
    /// The folder of the stand-in devices (env AUDIO_DEVICES_DIR, else "audio-devices" in the temp folder).
    /// devices.txt: a line per device, "capture|render TAB id TAB rate TAB friendly name".
    /// defaults.txt: a line per default, "capture|render TAB console|multimedia|communications TAB id".
    /// A capture device plays WavPath(id) once; a render device writes what it plays to WavPath(id).
    /// </summary>
    public static class StandInDevices
    {
        public static string Folder
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("AUDIO_DEVICES_DIR");
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Path.GetTempPath(), "audio-devices");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>The device id with every char outside [A-Za-z0-9._-] replaced by '_'.</summary>
        public static string SafeName(string id) => Regex.Replace(id, "[^A-Za-z0-9._-]", "_");

        public static string WavPath(string id) => Path.Combine(Folder, SafeName(id) + ".wav");

        internal static List<MMDevice> List()
        {
            var file = Path.Combine(Folder, "devices.txt");
            if (!File.Exists(file))
                File.WriteAllLines(file, new[]
                {
                    "capture\t{0.0.1.00000000}.{6b7c1f20-3a9d-4e51-8c2a-0f4d9e1a7b01}\t48000\tMicrophone (Stand-in USB Mic)",
                    "render\t{0.0.0.00000000}.{6b7c1f20-3a9d-4e51-8c2a-0f4d9e1a7b02}\t48000\tHeadphones (Stand-in Audio)",
                    "render\t{0.0.0.00000000}.{6b7c1f20-3a9d-4e51-8c2a-0f4d9e1a7b03}\t48000\tCABLE Input (VB-Audio Virtual Cable)",
                    "capture\t{0.0.1.00000000}.{6b7c1f20-3a9d-4e51-8c2a-0f4d9e1a7b04}\t48000\tCABLE Output (VB-Audio Virtual Cable)",
                });
            var devices = new List<MMDevice>();
            foreach (var line in File.ReadAllLines(file))
            {
                var f = line.Split(new[] { '\t' }, 4);
                if (f.Length == 4 && Flow(f[0]) is DataFlow flow && int.TryParse(f[2], out var rate))
                    devices.Add(new MMDevice(f[1], f[3].Trim(), flow, rate));
            }
            return devices;
        }

        // The line of defaults.txt for the flow and role when it names a listed device of that flow,
        // else the first device of the flow that is not a VB-Audio cable; null when the flow has none.
        internal static MMDevice Default(List<MMDevice> devices, DataFlow flow, Role role)
        {
            var file = Path.Combine(Folder, "defaults.txt");
            var mine = devices.Where(d => d.DataFlow == flow).ToList();
            if (File.Exists(file))
                foreach (var line in File.ReadAllLines(file))
                {
                    var f = line.Split('\t');
                    if (f.Length == 3 && Flow(f[0]) == flow && string.Equals(f[1], role.ToString(), StringComparison.OrdinalIgnoreCase)
                        && mine.FirstOrDefault(d => d.ID == f[2].Trim()) is MMDevice named)
                        return named;
                }
            return mine.FirstOrDefault(d => d.FriendlyName.IndexOf("VB-Audio", StringComparison.OrdinalIgnoreCase) < 0)
                ?? mine.FirstOrDefault();
        }

        internal static Dictionary<(DataFlow, Role), string> Defaults()
        {
            var devices = List();
            var all = new Dictionary<(DataFlow, Role), string>();
            foreach (var flow in new[] { DataFlow.Render, DataFlow.Capture })
                foreach (Role role in Enum.GetValues(typeof(Role)))
                    all[(flow, role)] = Default(devices, flow, role)?.ID;
            return all;
        }

        private static DataFlow? Flow(string s) =>
            s == "capture" ? DataFlow.Capture : s == "render" ? DataFlow.Render : (DataFlow?)null;

        // Calls block(frames) about every 10 ms with the frames that elapsed since the last call by the
        // clock, so it keeps real time without drifting; returns when running() turns false.
        internal static void RealTime(int rate, Func<bool> running, Action<int> block)
        {
            var clock = Stopwatch.StartNew();
            long done = 0;
            while (true)
            {
                Thread.Sleep(10);
                if (!running()) return;
                long due = (long)(clock.Elapsed.TotalSeconds * rate);
                if (due > done) block((int)(due - done));
                done = due;
            }
        }

        // Raises a stopped event as NAudio does: on the SynchronizationContext of the creator, if it had one.
        internal static void RaiseStopped(SynchronizationContext context, EventHandler<StoppedEventArgs> handler, object sender, Exception error)
        {
            if (handler == null) return;
            if (context == null) handler(sender, new StoppedEventArgs(error));
            else context.Post(_ => handler(sender, new StoppedEventArgs(error)), null);
        }
    }
}
