/*
 * Manages a serial-style Bluetooth RFCOMM link to a device, from connecting, through a heartbeat
 * handshake, to raising each received text line as an event. RequestConnect runs ConnectTask on a
 * task, which tries up to three socket-creation methods and starts ConnectedThreadLoop on success.
 * That thread fills a ring of 25 byte slots, first with a short synchronous read and then through
 * chained BeginRead callbacks in rxCallback. ProcessLines runs on its own thread, joins slots into
 * text, splits it on newlines and answers heartbeats until HandshakeCheckCallback marks the link
 * Connected; after that, lines go to NewMessage. All of these threads share _runThread, the ring
 * pointers and _threadSync: clearing the flag and setting the event stops them, and timers tear
 * the link down on handshake failure or 30 seconds of silence.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Android.Util;

using Java.Lang.Reflect;

namespace CyclopsLoggerAndroid
{
	class BluetoothCyclopsComms
	{
		/// <summary>
		/// Connected is set only after the handshake completes, and Failed only when ConnectTask
		/// runs out of socket methods.
		/// </summary>
		public enum ConnectionStates
		{
			Disconnected,
			Connecting,
			Failed,
			Connected
		}

		/// <summary>
		/// Service UUID passed to socket creation in connection methods 0 and 2.
		/// </summary>
		private readonly Java.Util.UUID _SPP_UUID = Java.Util.UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");
		private readonly Java.Util.UUID _SPP_UUID_FALLBACK = Java.Util.UUID.FromString("8ce255c0-200a-11e0-ac64-0800200c9a66");

		private BluetoothAdapter _btAdapter;
		private BluetoothDevice _btDevice;
		private BluetoothSocket _btSocket;

		/// <summary>
		/// Changed through SetConnetionState so that subscribers are notified.
		/// </summary>
		private ConnectionStates _connectionState;
		/// <summary>
		/// Read by the comms loop, ProcessLines and rxCallback. Clearing it, together with setting
		/// _threadSync, ends all of them.
		/// </summary>
		volatile private bool _runThread;

		private Thread _commsThread;
		private Thread _lineProcessor;

		private Stream _outStream;
		private Stream _inStream;

		/// <summary>
		/// Manual-reset event set by each producer after filling a slot and by every shutdown path.
		/// ProcessLines waits on it for up to 2 s; the comms loop in async mode waits up to 3 s.
		/// </summary>
		private ManualResetEvent _threadSync = new ManualResetEvent(false);

		/// <summary>
		/// Lets ConnectedThreadLoop log an exception caused by RequestDisconnect closing the socket
		/// as a requested termination.
		/// </summary>
		private bool _disconnectCalled;

		private object _lockObj = new Object();
		private string _btTargetAddress = "";

		private Timer _connectTimeout;


		public event Action ConnectionStateChange;
		
		public ConnectionStates ConnectionState
		{
			get { return _connectionState; }
		}

		/// <summary>
		/// Returns the device name only while Connected and an empty string in every other state.
		/// </summary>
		public string DeviceFriendlyName
		{
			get
			{
				if (_connectionState == ConnectionStates.Connected)
				{
                    return _btDevice.Name;
				}
				else
					return "";
			}
		}

		/// <summary>
		/// Once true, ConnectedThreadLoop stops reading, and rxCallback drives all further reads.
		/// </summary>
		private bool _asyncMode;

		/// <summary>
		/// Refreshed on every read; the connect-timeout timer compares it against a 30-second
		/// limit.
		/// </summary>
		DateTime lastReceived = DateTime.UtcNow;

		/// <summary>
		/// Ring of slots. The producer advances the write pointer and ProcessLines advances the
		/// read pointer; equal pointers mean nothing is pending.
		/// </summary>
		private volatile byte[][] _lineBuffer;
		private volatile int _lineBufferReadPointer;
		private volatile int _lineBufferWritePointer;
		public delegate void NewMessageDelegate(string MessageText);

		public event NewMessageDelegate NewMessage;

		const int _lineBufferSize = 25;
		/// <summary>
		/// rxCallback logs a warning when more than this many slots are waiting to be processed.
		/// </summary>
		const int _lineBufferWarn = 18;
		/// <summary>
		/// Target of async reads, copied into a ring slot by rxCallback; each slot is also
		/// allocated at this length.
		/// </summary>
		byte[] inBuffer = new byte[6000];

		/// <summary>
		/// True from the start of the comms thread until HandshakeCheckCallback accepts the link;
		/// lines are consumed, not forwarded, while it is set.
		/// </summary>
		private bool waitHandshake;
		/// <summary>
		/// Set to 90% of inBuffer (5400 of 6000 bytes): the most one async read asks for, and the
		/// span cleared in each slot.
		/// </summary>
		int rxSize;
		private Timer _hsCheckTimer;
		/// <summary>
		/// Counts "AT" lines seen during the handshake; at 3 or more, HandshakeCheckCallback stops
		/// the connection.
		/// </summary>
		int hsCount;
		bool _startAsyncFlag;
		private string _stitchedBuffer = "";
		/// <summary>
		/// Set when a heartbeat line is answered and cleared by an "AT" line.
		/// </summary>
		private bool _hsHasHB;

		/// <summary>
		/// Time since the last heartbeat was answered; 700 ms without a new one completes the
		/// handshake.
		/// </summary>
		private Stopwatch hsCheckSw = new Stopwatch();

		/// <summary>
		/// Ring slots are allocated later, in ConnectedThreadLoop, the first time a connection
		/// starts.
		/// </summary>
		public BluetoothCyclopsComms(BluetoothAdapter Adapter)
		{
			_btAdapter = Adapter;
			_runThread = false;

			_outStream = null;

			_connectionState = ConnectionStates.Disconnected;

			_lineBuffer = new byte[_lineBufferSize][];

            _lineBufferReadPointer = 0;
            _lineBufferWritePointer = 0;
		}

		/// <summary>
		/// Best-effort teardown: the empty catch blocks absorb errors such as streams or socket
		/// still being null when no connection was ever made.
		/// </summary>
		~BluetoothCyclopsComms()
		{

			_runThread = false;
			SetConnetionState(ConnectionStates.Disconnected);

			try
			{
				_outStream.Close();
				_inStream.Close();

			}
			catch
			{
			}

            try
            {

                _btSocket.Close();
            }
            catch
            {
            }
		}

		/// <summary>
		/// ASCII-encodes the text and writes it directly. It does nothing when there is no stream
		/// and only logs write errors, so callers never see a failure.
		/// </summary>
		public void Send(string Text)
		{
			if (_outStream != null)
			{
				Log.Debug("CyclopsLogger", "Sending: " + Text);
				byte[] msg = Encoding.ASCII.GetBytes(Text);

				try
				{
					_outStream.Write(msg, 0, msg.Length);
				}
				catch
				{
					Log.Error("CyclopsLogger", "Error sending to device");
				}
			}
		}
		
		/// <summary>
		/// Ignored while Connecting or Connected. From Disconnected or Failed it reports Connecting
		/// and returns at once, because ConnectTask runs on a separate task.
		/// </summary>
		public void RequestConnect(string TargetAddress)
		{
			if (_connectionState == ConnectionStates.Connecting)
				return;

			if (_connectionState == ConnectionStates.Connected)
				return;

			_runThread = false;
			SetConnetionState(ConnectionStates.Connecting);

			_btTargetAddress = TargetAddress;
			new Task(ConnectTask).Start();
		}
		
		/// <summary>
		/// Closing the socket makes a blocked read in ConnectedThreadLoop throw, so that thread
		/// runs its cleanup. Clearing the flag and setting the event then wake ProcessLines and an
		/// async-mode loop so they exit.
		/// </summary>
		public void RequestDisconnect()
		{
			Log.Info("CyclopsLogger", "Disconnect Requested");
			_disconnectCalled = true;

			if (_btSocket != null)
			{

				try
				{
					_btSocket.Close();
					_btDevice.Dispose();
                    
				}
				catch
				{}
			}


            _runThread = false;
			_threadSync.Set();
		}
		
		/// <summary>
		/// Only sets a flag; the comms loop switches to async reads after its next completed read.
		/// </summary>
		public void RunAsyncMode()
		{
			_startAsyncFlag = true;
		}


		/// <summary>
		/// Raises ConnectionStateChange only when the value actually changes, synchronously on
		/// whichever thread called, which may be a task, timer or comms thread.
		/// </summary>
		private void SetConnetionState(ConnectionStates newState)
		{
			var oldState = _connectionState; 
			_connectionState = newState;
			Log.Info("CyclopsLogger", "Connection state changed to " + newState.ToString());
			if ((ConnectionStateChange != null) && (oldState != newState))
			{
				ConnectionStateChange();
			}
		}
		
		/// <summary>
		/// Tries socket methods in order until one connects and the comms thread is running. A
		/// pairing receiver stays registered for the whole attempt so that pairing prompts raised
		/// by the connect call are answered.
		/// </summary>
		private void ConnectTask()
		{
			Log.Info("CyclopsLogger", "Starting Connection to " + _btTargetAddress);

			//if our connection loop is running then kill it
			if (_commsThread != null)
			{
				_runThread = false;
				_commsThread = null;
			}
			
			_btAdapter.CancelDiscovery();

			receiver rcvr = new receiver(this);    


			IntentFilter filter = new IntentFilter("android.bluetooth.device.action.PAIRING_REQUEST");  
			StaticData.ApplicationContext.RegisterReceiver(rcvr, filter);  



			var mf = Build.Manufacturer;
			var md = Build.Model;

			//special case for the compal B15 which has a spp uuid issue
			int startmode = 0;
			// For one manufacturer/model match, attempts begin at method 1 instead of 0, unless
			// the model string also contains "q".
			if ((mf.ToLower().Contains("compal")) && (md.ToLower().Contains("b15")))
			{
				startmode = 1;

				if (md.ToLower().Contains("q"))
				{
					startmode = 0;
				}
			}
			Stopwatch s = new Stopwatch();
            s.Start();

			//run though different connection modes
			for (int i = startmode; i < 3; i++)
			{
				try
				{
					_btDevice = _btAdapter.GetRemoteDevice(_btTargetAddress);
					Log.Debug("CyclopsLogger", "Got Device: " + _btDevice.Name);
					Log.Debug("CyclopsLogger", "Starting Connection Method " + i);

					switch (i)
					{
						case 0:
							_btSocket = _btDevice.CreateInsecureRfcommSocketToServiceRecord(_SPP_UUID);
							break;

						case 1:
							// Looks up createRfcommSocket(int) on the device's Java class and
							// invokes it with channel 1.
							Java.Lang.Class decl = _btDevice.Class;
							Java.Lang.Class[] dpa = new Java.Lang.Class[1];
							dpa[0] = Java.Lang.Integer.Type;
							Java.Lang.Reflect.Method m = decl.GetMethod("createRfcommSocket", dpa);
							Java.Lang.Object[] args = new Java.Lang.Object[1];
							args[0] = 1;
							_btSocket = (BluetoothSocket)m.Invoke(_btDevice, args);
							break;

						case 2:
							_btSocket = _btDevice.CreateRfcommSocketToServiceRecord(_SPP_UUID);
							break;
					}


					Thread.Sleep(400);
					Log.Debug("CyclopsLogger", "Got Socket");

					_btSocket.Connect();
					Log.Debug("CyclopsLogger", "Socket Connected");
					Thread.Sleep(400);

					Log.Info("CyclopsLogger", "Launching Comms Thread");
					// Handshake and mode state are reset before the thread starts, so each new
					// connection begins in synchronous mode with a zero AT count.
					_commsThread = new Thread(ConnectedThreadLoop);
					_commsThread.Name = "Comms RX Thread";
					_runThread = true;

					_asyncMode = false;

                    hsCount = 0;
					hsCheckSw.Stop();
					hsCheckSw.Reset();
					_startAsyncFlag = false;

					_commsThread.Priority = ThreadPriority.Highest;
					_commsThread.Start();
					Log.Info("CyclopsLogger", "Connect Complete");

				}
				catch (Exception ex)
				{
					Log.Error("CyclopsLogger", "Connect Failed: " + ex.Message);
					Log.Error("CyclopsLogger", "Connect Failed: " + ex.StackTrace);
					

					// A failed attempt releases the socket and device and signals any waiting loop
					// before the next method is tried.
					try
					{
						_btSocket.Close();
					}
					catch
					{
						Log.Debug("CyclopsLogger", "Error closing socket");
					}

					_runThread = false;
					_threadSync.Set();

					if (_btSocket != null)
						_btSocket.Dispose();
					if (_btDevice != null)
						_btDevice.Dispose();

					// If method 2 fails within 3 s of the first attempt, setting i to -1 makes the
					// loop's increment restart at method 0. For example, failures finishing at 2.5
					// s go round again, but a failure at 3.2 s ends the loop.
					if ((i == 2) && (s.ElapsedMilliseconds < 3000))
					{
						//the B15 cannot mix the newer and older connection methods in one session so start over from the first method
						i = -1;
					}

					//if it failed lets go around the loop again
					continue;
				}

				//if we have a comms thread then its all good so break out and end this task
				break;
			}

			// A null comms thread means no attempt got as far as creating it. After a successful
			// connect the state stays Connecting until the handshake completes.
			if (_commsThread == null)
			{
				SetConnetionState(ConnectionStates.Failed);
			}
			
			StaticData.ApplicationContext.UnregisterReceiver(rcvr);
			
			Log.Debug("CyclopsLogger", "Connect Thread Finished");
		}

		/// <summary>
		/// Runs every 100 ms on a timer thread. With no current heartbeat it restarts the 700 ms
		/// window while fewer than 3 AT lines have arrived, and stops the link at 3 or more. Once a
		/// heartbeat has gone 700 ms without a newer one, the link becomes Connected if hsCount
		/// &lt; 3 and is otherwise stopped; either way the timer is disabled.
		/// </summary>
		private void HandshakeCheckCallback(Object o)
		{
            if (!_hsHasHB)
            {
				//only give 3 extra chances due to multiple HB stream get in way of response
                if (hsCount < 3)
                {
                    hsCheckSw.Restart();
                    return;
                }
                else
                {
                    hsCheckSw.Stop();
                    _runThread = false;
                    _threadSync.Set();
                }
            }

			if (hsCheckSw.ElapsedMilliseconds > 700)
			{
				if (hsCount < 3)
				{
                    Log.Info("CyclopsLogger", "Handshake Complete");
					waitHandshake = false;
                    SetConnetionState(ConnectionStates.Connected);
                    hsCheckSw.Stop();
                }
                else
                {
                    _runThread = false;
                    _threadSync.Set();
                }
                _hsCheckTimer.Change(-1, -1);
			}
		}

		private void ProcessLines()
		{
			var separator = new char[] { '\r', '\n' };
			var handShake = Encoding.ASCII.GetBytes("*");
				
            string thisline = "";
            bool hsTimerStarted = false;

			while (_runThread)
			{
				//if we are still in handshake mode then set a timer to ensure we get enough heartbeats from the device to validate connection
                if (waitHandshake && !hsTimerStarted)
                {
                    if (_hsCheckTimer == null)
                    {
                        _hsCheckTimer = new Timer(HandshakeCheckCallback);
                    }

                    _hsCheckTimer.Change(100, 100);
                    hsTimerStarted = true;
                }

				while (_lineBufferWritePointer != _lineBufferReadPointer)
				{

					//add rx data to our unterminated string and clear buffer
					_stitchedBuffer += Encoding.ASCII.GetString(_lineBuffer[_lineBufferReadPointer]).Replace("\0", "");
					// Clears the first rxSize bytes, which covers both the 8-byte sync reads and
					// the async copies, so the NUL removal above drops the unused tail the next
					// time the slot is used.
					Array.Clear(_lineBuffer[_lineBufferReadPointer], 0, rxSize);

					// Stripping leading CR/LF means blank lines never reach the line splitter.
					_stitchedBuffer = _stitchedBuffer.TrimStart(separator);

					_lineBufferReadPointer++;
					if (_lineBufferReadPointer == _lineBufferSize)
						_lineBufferReadPointer = 0;

					//no terminated lines yet so look for a hb pulse
					if (waitHandshake && _stitchedBuffer.Length > 3 && _stitchedBuffer.IndexOf('0') == 1)
					{
						hsCheckSw.Reset();
						hsCheckSw.Start();
						try
						{
							_outStream.Write(handShake, 0, handShake.Length);
						}
						catch
						{
						}

						_hsHasHB = true;
					}

					//we have data that includes a terminator so we can send it to the parser
					while (_stitchedBuffer.Contains("\n"))
					{
							int index = _stitchedBuffer.IndexOf('\n');
							thisline = _stitchedBuffer.Substring(0, index).TrimEnd(separator);
							Log.Debug("CyclopsLogger", "Line Received: " + thisline);
							//grab the terminated string and strip from the read line
							_stitchedBuffer = _stitchedBuffer.Substring(index+1).TrimStart(separator);

							if (waitHandshake)
							{
								if (thisline.Length > 3 && thisline.IndexOf('0') == 1)
								{
                                    hsCheckSw.Reset();
                                    hsCheckSw.Start();
                                    try
                                    {
                                        _outStream.Write(handShake, 0, handShake.Length);
                                    }
                                    catch
                                    {
                                    }
                                }
                                else if (thisline.Contains("AT"))
                                {
                                    hsCount++;
									_hsHasHB = false;
                                }
                            }
							else
							{
								// After the handshake, lines of two or more characters are raised
								// on this thread, so NewMessage handlers delay further processing.
								if (thisline.Length > 1)
								{
									if (NewMessage != null)
										NewMessage(thisline);
								}
							}

                    }
				}

				//since comms are received by callback ensure we dont just silently spin away here
                _threadSync.WaitOne(2000);
				// Resetting after the wait means the next pass blocks until a producer sets the
				// event again or 2 s pass.
				_threadSync.Reset();
			}

		}

		/// <summary>
		/// Owns the socket streams for one connection: it starts ProcessLines and the timeout
		/// timer, feeds the ring, and on exit closes and disposes everything before reporting
		/// Disconnected.
		/// </summary>
		private void ConnectedThreadLoop()
		{
			Log.Debug("CyclopsLogger", "Starting Comms Thread");
			
			Task<int> buffTask = null;
			var source = new System.Threading.CancellationTokenSource();
			var token = source.Token;
			
			waitHandshake = true;
			lastReceived = DateTime.UtcNow;
            _hsHasHB = false;
            _disconnectCalled = false;
           
			//kill connection if it doesnt have valid data withtin 30 seconds
			_connectTimeout = new Timer(o =>
			{
				if (waitHandshake)
				{
					//connection closed 
					try
                    {

                        _outStream.Close();
                        _inStream.Close();
                    }
                    catch
                    {
                    }

                    try
                    {
                        _btSocket.Close();
                    }
                    catch
                    {
                    }

                    _runThread = false;

                    Log.Error("CyclopsLogger", "Handshake not negotiated - Connection Terminating");
                    _threadSync.Set();

                }
                else if ((DateTime.UtcNow.Subtract(lastReceived)).TotalSeconds > 30)
                {
                    _runThread = false;
                    Log.Error("CyclopsLogger", "No rx for 30 seconds - disconnecting");
                    try
                    {
                        _inStream.Close();
                        _outStream.Close();
                    }
                    catch
                    {
                    }
                    _threadSync.Set();
                }
			});
			

			try
			{
				_outStream = _btSocket.OutputStream;
				Log.Debug("CyclopsLogger", "Got Output Stream");

				_inStream = _btSocket.InputStream;
				Log.Debug("CyclopsLogger", "Got Input Stream");

				_connectTimeout.Change(10000, 5000);

				Log.Info("CyclopsLogger", "Looking for handshake");

				rxSize = (int)(inBuffer.Length * 0.9);

				// Slots are allocated only once and reused by later connections.
				for (int i = 0; i < _lineBufferSize; i++)
				{
					if (_lineBuffer[i] == null)
					{
						_lineBuffer[i] = new byte[inBuffer.Length];
					}
					Array.Clear(_lineBuffer[i], 0, rxSize);
				}

				_stitchedBuffer = "";
				// Set here, so async mode always begins after the first synchronous read
				// completes.
				_startAsyncFlag = true;

                _lineProcessor = new Thread(ProcessLines);
				_lineProcessor.Start();

				while (_runThread)
				{
					//if in async start the delegate and then wait for main loop
					if (_asyncMode)
					{
						Thread.Sleep(10);
						_threadSync.WaitOne(3000);
						continue;
					}

					if (_runThread)
					{
						//read in data to the current available buffer
						_inStream.Read(_lineBuffer[_lineBufferWritePointer], 0, 8);						
					}

					lastReceived = DateTime.UtcNow;

					#region process rx count

					//increment buffer pointer
					_lineBufferWritePointer++;
					if (_lineBufferWritePointer == _lineBufferSize)
						_lineBufferWritePointer = 0;

					//set thread sync to let processing thread continue
					_threadSync.Set();

					//if on next loop we are to go async then we need to start async and also let the processing thread continue
					if (_startAsyncFlag)
					{
						_startAsyncFlag = false;
						_asyncMode = true;
						Log.Debug("CyclopsLogger", "Starting Async Comms Mode");
						// Starts the chain of async reads, which rxCallback continues.
						if (_runThread)
							_inStream.BeginRead(inBuffer, 0, rxSize, rxCallback, null);
					}

					#endregion
				}

				//close streams and fall out of the thread
				try
				{
					_inStream.Close();
					_outStream.Close();
				}
				catch
				{
				}

				Log.Debug("CyclopsLogger", string.Format("RX Thread Exited OK"));
			}
			catch (Exception ex)
			{
				if (_disconnectCalled)
				{
					Log.Info("CyclopsLogger", "Connection terminated following request");
				}
				else
					Log.Error("CyclopsLogger", "Connection Terminated: " + ex.Message);
			}
			
			//cleanup
			try
			{
				_inStream.Close();
				_outStream.Close();
			}
			catch
			{
			}
			try
			{
				_btSocket.Close();
				_btSocket.Dispose();
			}
			catch
			{
			}

			// Stops the timeout timer before disposal so it cannot act on the streams being torn
			// down below.
			_connectTimeout.Change(-1, -1);
			_connectTimeout.Dispose();


			if ((buffTask != null) && (!buffTask.IsCompleted))
			{
				source.Cancel();
			}

			_runThread = false;
			_btSocket = null;
			_btDevice.Dispose();
			_btDevice = null;
			_outStream.Dispose();
			_inStream.Dispose();

			_inStream = null;
			_outStream = null;

			

			//kill any waiting for work
			_threadSync.Set();
			Log.Debug("CyclopsLogger", "Comms thread finished");

			// Reported last, after all resources are released, so handlers can start a new
			// connection.
			SetConnetionState(ConnectionStates.Disconnected);
		}

		/// <summary>
		/// Completes one async read. An EndRead error is logged and counted as zero bytes, and a
		/// zero count stops the read chain, leaving the comms thread idle until _runThread is
		/// cleared, for example by the 30-second timer.
		/// </summary>
		private void rxCallback(IAsyncResult o)
		{
			int readCount = 0;
			try
			{
				readCount = _inStream.EndRead(o);
			}
			catch(Exception ex)
			{
				Log.Debug("CyclopsLogger", ex.Message);
			}

			if (readCount > 0)
			{
				//copy data to output buffer

				Buffer.BlockCopy(inBuffer, 0, _lineBuffer[_lineBufferWritePointer], 0, readCount);

				lastReceived = DateTime.UtcNow;

				#region process rx count

				//increment buffer pointer
				_lineBufferWritePointer++;

				//calc buffers used
				var buffsInUse = _lineBufferWritePointer - _lineBufferReadPointer;
				//wrap range if required
				if (buffsInUse < 0)
				{
					buffsInUse = _lineBufferSize + buffsInUse;
				}

				if (buffsInUse > _lineBufferWarn)
				{
					Log.Warn("CyclopsLogger", string.Format("Warning: Buffers used: {0}/{1}",buffsInUse, _lineBufferSize));
				}

				if (_lineBufferWritePointer == _lineBufferSize)
					_lineBufferWritePointer = 0;

                // The next read is issued before the processor is woken, so receiving continues
                // while lines are parsed.
                if (_runThread)
                {
                    _inStream.BeginRead(inBuffer, 0, rxSize, rxCallback, null);
                }

				//set thread sync to to let processing thread continue
				_threadSync.Set();

				#endregion
			}
			else
			{
				Log.Debug("CyclopsLogger", string.Format("Zero Read Count"));
			}
		}


		   /// <summary>
		   /// Answers pairing-request broadcasts during ConnectTask by setting a PIN and confirming
		   /// pairing through reflection on the parent's device.
		   /// </summary>
		   class receiver : BroadcastReceiver
		   {
				BluetoothCyclopsComms _parent;
				  
				public receiver(BluetoothCyclopsComms Owner)
				{
					_parent = Owner;
				}
				 
				public override void OnReceive(Context context, Intent intent)  
				{  
					Log.Debug("CyclopsLogger", intent.Action);

					var pin = new byte[] { 0x30, 0x30, 0x30, 0x30 };
					bool result = false;
					int connectCount = 0;
					// Tries up to 7 times, 600 ms apart, and stops at the first attempt where both
					// reflective calls succeed; every failure is swallowed.
					while ((!result) & (connectCount < 7))
					{
						Thread.Sleep(600);

						connectCount++;
						try
						{
							Log.Info("CyclopsLogger", "Connect Loop " + connectCount);
							// "[B" is the JVM class name for byte[], matching setPin's parameter
							// type.
							_parent._btDevice.Class.GetMethod("setPin", new Java.Lang.Class[] { Java.Lang.Class.ForName("[B") })
																						.Invoke(_parent._btDevice, new Java.Lang.Object[]                                                                                  { pin });
							Log.Debug("CyclopsLogger", "Pin Set");
							Thread.Sleep(100);
							_parent._btDevice.Class.GetMethod("setPairingConfirmation", new Java.Lang.Class[] { Java.Lang.Boolean.Type })
												.Invoke(_parent._btDevice, new Java.Lang.Object[] { true });
							result = true;
						}
						catch
						{}
					}

					Log.Debug("CyclopsLogger", "Invoke 1");
					
				}
		   }
		}
}
