// Stand-in for NAudio.Wasapi's NAudio.CoreAudioApi types (device enumerator, devices, audio client) on Linux.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    public enum Role { Console, Multimedia, Communications }

    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

    public enum AudioClientShareMode { Shared, Exclusive }

    public struct PropertyKey { }

    public class MMDeviceEnumerator : IDisposable
    {
        private readonly List<IMMNotificationClient> clients = new List<IMMNotificationClient>();
        private Thread poller;
        private Dictionary<(DataFlow, Role), string> known;

        /// <summary>
        /// Every listed device counts as active here. A mask that has the Active bit gives all
        /// devices of the flow, and one without it gives none, whereas NAudio returns the endpoints
        /// whose real state matches the mask.
        /// </summary>
        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask) =>
            new MMDeviceCollection(StandInDevices.List().Where(d =>
                (dataFlow == DataFlow.All || d.DataFlow == dataFlow) && (dwStateMask & DeviceState.Active) != 0).ToList());

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
            StandInDevices.Default(StandInDevices.List(), dataFlow, role) ?? throw NotFound();

        public MMDevice GetDevice(string id) =>
            StandInDevices.List().FirstOrDefault(d => d.ID == id) ?? throw NotFound();

        private static COMException NotFound() => new COMException("Element not found.", unchecked((int)0x80070490));

        // Windows calls the clients when a default changes; here a background thread polls defaults.txt
        // every 250 ms while a client is registered.
        public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            lock (clients)
            {
                clients.Add(client);
                if (poller == null)
                {
                    known = StandInDevices.Defaults();
                    poller = new Thread(Poll) { IsBackground = true };
                    poller.Start();
                }
            }
            return 0;
        }

        public int UnregisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            lock (clients) clients.Remove(client);
            return 0;
        }

        private void Poll()
        {
            while (true)
            {
                Thread.Sleep(250);
                IMMNotificationClient[] now;
                lock (clients)
                {
                    if (clients.Count == 0) { poller = null; return; }
                    now = clients.ToArray();
                }
                Dictionary<(DataFlow, Role), string> current;
                try { current = StandInDevices.Defaults(); } catch (IOException) { continue; }
                // Only OnDefaultDeviceChanged is ever raised here, and only by polling. The added,
                // removed, state and property callbacks that Windows delivers never come.
                foreach (var pair in current)
                    if (known[pair.Key] != pair.Value)
                        foreach (var client in now) client.OnDefaultDeviceChanged(pair.Key.Item1, pair.Key.Item2, pair.Value);
                known = current;
            }
        }

        public void Dispose()
        {
            lock (clients) clients.Clear();
        }
    }

    public class MMDeviceCollection : IEnumerable<MMDevice>
    {
        private readonly List<MMDevice> devices;

        internal MMDeviceCollection(List<MMDevice> devices) => this.devices = devices;

        public IEnumerator<MMDevice> GetEnumerator() => devices.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MMDevice : IDisposable
    {
        internal readonly int Rate;

        internal MMDevice(string id, string friendlyName, DataFlow dataFlow, int rate)
        {
            ID = id;
            FriendlyName = friendlyName;
            DataFlow = dataFlow;
            Rate = rate;
        }

        public string ID { get; }
        public string FriendlyName { get; }
        public DataFlow DataFlow { get; }
        public AudioClient AudioClient => new AudioClient(Rate);
        public void Dispose() { }
    }

    public class AudioClient : IDisposable
    {
        private readonly int rate;

        internal AudioClient(int rate) => this.rate = rate;

        // Windows' shared-mode mix format: WAVEFORMATEXTENSIBLE, 32-bit IEEE float, stereo.
        public WaveFormat MixFormat => new WaveFormatExtensible(rate, 32, 2);
        public void Dispose() { }
    }
}

namespace NAudio.CoreAudioApi.Interfaces
{
    public interface IMMNotificationClient
    {
        void OnDeviceStateChanged(string deviceId, DeviceState newState);
        void OnDeviceAdded(string pwstrDeviceId);
        void OnDeviceRemoved(string deviceId);
        void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);
        void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key);
    }
}
