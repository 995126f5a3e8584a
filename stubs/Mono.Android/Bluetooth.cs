// Stand-in of the Android host (Mono.Android), not Android: Android.Bluetooth. BT_ADAPTER (on, off, none) says
// whether there is an adapter and whether it is on; BT_DEVICES lists the devices in range as name|address|host:port
// separated by ';'. An RFCOMM socket is a TCP connection to its device's host:port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace Android.Bluetooth
{
    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionDiscoveryFinished = "android.bluetooth.adapter.action.DISCOVERY_FINISHED";
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";

        const int DiscoveryDelayMs = 300;

        static readonly object _defaultLock = new object();
        static BluetoothAdapter _default;
        static bool _created;

        readonly object _sync = new object();
        bool _enabled;
        CancellationTokenSource _discovery;

        BluetoothAdapter(bool enabled)
        {
            _enabled = enabled;
        }

        /// <summary>The adapter, made on first use from BT_ADAPTER; null when BT_ADAPTER is none.</summary>
        public static BluetoothAdapter DefaultAdapter
        {
            get
            {
                lock (_defaultLock)
                {
                    if (!_created)
                    {
                        string mode = (System.Environment.GetEnvironmentVariable("BT_ADAPTER") ?? "on").Trim().ToLowerInvariant();
                        _default = mode == "none" ? null : new BluetoothAdapter(mode != "off");
                        _created = true;
                    }
                    return _default;
                }
            }
        }

        /// <summary>Host: drops the adapter (its discovery stops unannounced); the next use reads BT_ADAPTER again.</summary>
        internal static void Reset()
        {
            lock (_defaultLock)
            {
                _default?.StopDiscovery(null, false);
                _default = null;
                _created = false;
            }
        }

        public bool IsEnabled
        {
            get { lock (_sync) return _enabled; }
        }

        public bool IsDiscovering
        {
            get { lock (_sync) return _discovery != null; }
        }

        /// <summary>Turns the adapter on (the host calls this when the user agrees to enable Bluetooth).</summary>
        public bool Enable()
        {
            lock (_sync) _enabled = true;
            return true;
        }

        /// <summary>After a short scan: one ActionFound per device in BT_DEVICES, then ActionDiscoveryFinished.</summary>
        public bool StartDiscovery()
        {
            CancellationTokenSource run;
            lock (_sync)
            {
                if (!_enabled) return false;
                if (_discovery != null) return true;
                _discovery = run = new CancellationTokenSource();
            }
            List<BluetoothDevice> devices = BluetoothDevice.InRange(this);
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(DiscoveryDelayMs, run.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                foreach (BluetoothDevice device in devices)
                {
                    if (run.IsCancellationRequested) return;
                    Host.SendBroadcast(new Intent(BluetoothDevice.ActionFound).PutExtra(BluetoothDevice.ExtraDevice, device));
                }
                StopDiscovery(run, true);
            });
            return true;
        }

        /// <summary>Stops a running discovery, which then announces ActionDiscoveryFinished (as Android does).</summary>
        public bool CancelDiscovery()
        {
            if (!IsEnabled) return false;
            StopDiscovery(null, true);
            return true;
        }

        /// <summary>The device of BT_DEVICES with that address, else a device nothing answers for.</summary>
        public BluetoothDevice GetRemoteDevice(string address) =>
            BluetoothDevice.InRange(this).Find(d => string.Equals(d.Address, address, StringComparison.OrdinalIgnoreCase))
            ?? new BluetoothDevice(this, null, address, null, 0);

        /// <summary>Ends the running discovery (only if it is that run, when given), announcing it when asked.</summary>
        void StopDiscovery(CancellationTokenSource run, bool announce)
        {
            lock (_sync)
            {
                if (_discovery == null || (run != null && _discovery != run)) return;
                _discovery.Cancel();
                _discovery = null;
            }
            if (announce) Host.SendBroadcast(new Intent(ActionDiscoveryFinished));
        }
    }

    public sealed class BluetoothDevice : Java.Lang.Object
    {
        public const string ActionFound = "android.bluetooth.device.action.FOUND";
        public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";

        const string DefaultDevices = "CYCLOPS 100L|00:12:6F:00:00:01|127.0.0.1:7001";

        internal BluetoothDevice(BluetoothAdapter adapter, string name, string address, string host, int port)
        {
            Adapter = adapter;
            Name = name;
            Address = address;
            Host = host;
            Port = port;
        }

        public string Name { get; }
        public string Address { get; }

        internal BluetoothAdapter Adapter { get; }
        internal string Host { get; }
        internal int Port { get; }

        public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID uuid) => CreateSocket();
        public BluetoothSocket CreateInsecureRfcommSocketToServiceRecord(Java.Util.UUID uuid) => CreateSocket();

        BluetoothSocket CreateSocket()
        {
            if (!Adapter.IsEnabled) throw new IOException("Bluetooth is not enabled");
            return new BluetoothSocket(this);
        }

        /// <summary>The devices of BT_DEVICES (read now): name|address|host:port; an empty name is no name.</summary>
        internal static List<BluetoothDevice> InRange(BluetoothAdapter adapter)
        {
            var devices = new List<BluetoothDevice>();
            string list = System.Environment.GetEnvironmentVariable("BT_DEVICES") ?? DefaultDevices;
            foreach (string entry in list.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string[] parts = entry.Split('|', StringSplitOptions.TrimEntries);
                if (parts.Length < 2) continue;
                string endpoint = parts.Length > 2 ? parts[2] : "", host = null;
                int colon = endpoint.LastIndexOf(':');
                if (colon > 0 && int.TryParse(endpoint.Substring(colon + 1), out int port)) host = endpoint.Substring(0, colon);
                else port = 0;
                devices.Add(new BluetoothDevice(adapter, parts[0].Length == 0 ? null : parts[0], parts[1], host, port));
            }
            return devices;
        }
    }

    /// <summary>An RFCOMM socket: Connect opens a TCP connection to the device's host:port.</summary>
    public sealed class BluetoothSocket : Java.Lang.Object
    {
        const string ConnectFailed = "read failed, socket might closed or timeout, read ret: -1";
        const int ConnectTimeoutMs = 5000;

        readonly BluetoothDevice _device;
        readonly object _sync = new object();
        readonly CancellationTokenSource _closing = new CancellationTokenSource();
        TcpClient _client;
        NetworkStream _network;
        bool _closed;

        internal BluetoothSocket(BluetoothDevice device)
        {
            _device = device;
            InputStream = new RfcommStream(this, true);
            OutputStream = new RfcommStream(this, false);
        }

        public Stream InputStream { get; }
        public Stream OutputStream { get; }

        /// <summary>Connects, or throws an IOException when the adapter is off or nothing answers at the device's endpoint.</summary>
        public void Connect()
        {
            var client = new TcpClient { NoDelay = true };
            try
            {
                lock (_sync)
                {
                    if (_closed) throw new IOException("socket closed");
                    if (_network != null) throw new IOException("socket already connected");
                }
                if (!_device.Adapter.IsEnabled || _device.Host == null) throw new IOException(ConnectFailed);
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token))
                {
                    timeout.CancelAfter(ConnectTimeoutMs);
                    client.ConnectAsync(_device.Host, _device.Port, timeout.Token).AsTask().GetAwaiter().GetResult();
                }
                lock (_sync)
                {
                    if (_closed) throw new IOException("socket closed");
                    _client = client;
                    _network = client.GetStream();
                }
            }
            catch (Exception e)
            {
                client.Dispose();
                if (e is IOException) throw;
                throw new IOException(ConnectFailed, e);
            }
        }

        /// <summary>Closes the connection (both streams); a blocked read then fails. Closing again does nothing.</summary>
        public void Close()
        {
            lock (_sync)
            {
                if (_closed) return;
                _closed = true;
                _closing.Cancel();
                _client?.Dispose();
            }
        }

        internal NetworkStream Network
        {
            get
            {
                lock (_sync)
                {
                    if (_closed) throw new IOException("socket closed");
                    return _network ?? throw new IOException("socket not connected");
                }
            }
        }
    }

    /// <summary>
    /// One direction of an RFCOMM socket, as Xamarin's InputStreamInvoker/OutputStreamInvoker: failures are
    /// IOExceptions, a link the other side ended too (Android's read throws "bt socket closed, read return: -1"
    /// rather than returning 0), and closing either stream closes the socket.
    /// </summary>
    sealed class RfcommStream : Stream
    {
        readonly BluetoothSocket _socket;
        readonly bool _input;

        internal RfcommStream(BluetoothSocket socket, bool input)
        {
            _socket = socket;
            _input = input;
        }

        public override bool CanRead => _input;
        public override bool CanWrite => !_input;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Flush() { }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!_input) throw new NotSupportedException();
            int read;
            try
            {
                read = _socket.Network.Read(buffer, offset, count);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
            {
                throw new IOException(e.Message, e);
            }
            if (read == 0 && count > 0) throw new IOException("bt socket closed, read return: -1");
            return read;
        }

        /// <summary>
        /// Waits for data without holding a thread (a blocked read would hold one of the pool's few); the callback
        /// always comes on another thread, never inside BeginRead, as with Xamarin's stream.
        /// </summary>
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state) =>
            TaskToAsyncResult.Begin(ReadLater(buffer, offset, count), callback, state);

        async Task<int> ReadLater(byte[] buffer, int offset, int count)
        {
            await Task.Yield();
            return await ReadAsync(buffer, offset, count);
        }

        public override int EndRead(IAsyncResult asyncResult) => TaskToAsyncResult.End<int>(asyncResult);

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            if (!_input) throw new NotSupportedException();
            int read;
            try
            {
                read = await _socket.Network.ReadAsync(buffer, offset, count, cancellationToken);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
            {
                throw new IOException(e.Message, e);
            }
            if (read == 0 && count > 0) throw new IOException("bt socket closed, read return: -1");
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_input) throw new NotSupportedException();
            try
            {
                _socket.Network.Write(buffer, offset, count);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
            {
                throw new IOException(e.Message, e);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _socket.Close();
            base.Dispose(disposing);
        }
    }
}
