using System;
using System.Net.Sockets;
using System.Threading;

namespace Belvofen
{
	/// <summary>
	/// Modbus TCP master. Requests are sent by the calling thread, replies are read
	/// by a background thread and handed back through OnResponseData / OnException.
	/// </summary>
	public class ModbusTCP
	{
		public delegate void ResponseData(ushort id, byte unit, byte function, byte[] data);
		/// <summary>
		/// exception is a Modbus code, or one of the own codes 253..255.
		/// </summary>
		public delegate void ExceptionData(ushort id, byte unit, byte function, byte exception);

		public event ResponseData OnResponseData;
		public event ExceptionData OnException;

		#region Variables

		// Own exception codes, next to the Modbus ones (1..11)
		private const byte ExcNotConnected = 253;
		private const byte ExcConnectionLost = 254;
		private const byte ExcTimeOut = 255;

		private volatile TcpClient _tcpClient = null;
		private Thread _thReceive = null;
		private volatile bool _bConnected = false;
		/// <summary>
		/// Default 3000 ms; as a ushort it cannot exceed 65535 ms.
		/// </summary>
		private ushort _nTimeOut = 3000;

		// Request waiting for its reply (for the time-out check)
		private readonly object _lock = new object();
		private bool _bPending = false;
		private ushort _nPendingId = 0;
		private byte _nPendingUnit = 0;
		private byte _nPendingFunction = 0;
		private DateTime _tSent = DateTime.MinValue;

		#endregion

		#region Properties

		public bool connected { get { return _bConnected; } }

		// Socket send/receive time-out and reply time-out (ms)
		public ushort timeout
		{
			get { return _nTimeOut; }
			set
			{
				_nTimeOut = value;
				TcpClient tcpClient = _tcpClient;
				if (tcpClient != null)
				{
					tcpClient.SendTimeout = value;
					tcpClient.ReceiveTimeout = value;
				}
			}
		}

		#endregion

		/// <summary>
		/// Connects to the slave and starts the receive thread
		/// </summary>
		/// <param name="ip">IP address or host name</param>
		/// <param name="port">TCP port</param>
		/// <param name="noSyncConnection">must be true: replies always come asynchronously
		/// from the receive thread (a synchronous mode is not implemented)</param>
		public void connect(string ip, ushort port, bool noSyncConnection)
		{
			if (!noSyncConnection) throw new NotSupportedException("ModbusTCP: only noSyncConnection = true is implemented");

			disconnect();

			TcpClient tcpClient = new TcpClient();
			try
			{
				// Don't wait for the OS connect time-out (minutes) on an unreachable host
				IAsyncResult ar = tcpClient.BeginConnect(ip, port, null, null);
				// A time-out of 0 waits without limit.
				if (!ar.AsyncWaitHandle.WaitOne(_nTimeOut > 0 ? _nTimeOut : Timeout.Infinite))
					throw new TimeoutException("Connect to " + ip + ":" + port + " timed out");
				tcpClient.EndConnect(ar);

				tcpClient.NoDelay = true;
				tcpClient.SendTimeout = _nTimeOut;
				tcpClient.ReceiveTimeout = _nTimeOut;
			}
			catch (Exception)
			{
				// On any failure the half-connected client is closed before rethrowing.
				tcpClient.Close();
				throw;
			}

			// A request pending on the old connection must not be timed out on the new one.
			lock (_lock) _bPending = false;
			// Set before the thread starts, since ReceiveLoop runs only while _tcpClient is the
			// client it was given.
			_tcpClient = tcpClient;
			_bConnected = true;

			_thReceive = new Thread(ReceiveLoop);
			_thReceive.IsBackground = true;
			_thReceive.Name = "ModbusTCP receive";
			_thReceive.Start(tcpClient);
		}

		/// <summary>
		/// Closes the connection; the receive thread ends by itself
		/// </summary>
		public void disconnect()
		{
			TcpClient tcpClient = _tcpClient;
			// The receive loop sees the flag or the changed client and ends, and Close makes its
			// blocked Receive fail.
			_bConnected = false;
			_tcpClient = null;
			_thReceive = null;

			if (tcpClient != null) tcpClient.Close();
		}

		#region Modbus function codes

		// FC3
		public void ReadHoldingRegister(ushort id, byte unit, ushort startAddress, ushort numInputs)
		{
			Send(id, unit, 3, new byte[] { 3, Hi(startAddress), Lo(startAddress), Hi(numInputs), Lo(numInputs) });
		}

		// FC4
		public void ReadInputRegister(ushort id, byte unit, ushort startAddress, ushort numInputs)
		{
			Send(id, unit, 4, new byte[] { 4, Hi(startAddress), Lo(startAddress), Hi(numInputs), Lo(numInputs) });
		}

		// FC16, values are big-endian register bytes
		public void WriteMultipleRegister(ushort id, byte unit, ushort startAddress, byte[] values)
		{
			// An odd byte count drops the last byte from the quantity, e.g. 5 bytes give 2
			// registers. The byte count field holds at most 255.
			ushort nQty = (ushort)(values.Length / 2);
			byte[] pdu = new byte[6 + values.Length];
			pdu[0] = 16;
			pdu[1] = Hi(startAddress);
			pdu[2] = Lo(startAddress);
			pdu[3] = Hi(nQty);
			pdu[4] = Lo(nQty);
			pdu[5] = (byte)values.Length;
			values.CopyTo(pdu, 6);

			Send(id, unit, 16, pdu);
		}

		#endregion

		#region Helpers

		private static byte Hi(ushort n) { return (byte)(n >> 8); }
		private static byte Lo(ushort n) { return (byte)(n & 0xFF); }

		// MBAP header + PDU to the slave
		private void Send(ushort id, byte unit, byte function, byte[] pdu)
		{
			TcpClient tcpClient = _tcpClient;
			if (!_bConnected || tcpClient == null)
			{
				RaiseException(id, unit, function, ExcNotConnected);
				return;
			}

			byte[] frame = new byte[7 + pdu.Length];
			frame[0] = Hi(id);
			frame[1] = Lo(id);
			frame[2] = 0;                       // protocol id
			frame[3] = 0;
			// The MBAP length counts the unit byte plus the PDU, e.g. a 5-byte FC3 PDU gives 6.
			frame[4] = Hi((ushort)(pdu.Length + 1)); // unit + PDU
			frame[5] = Lo((ushort)(pdu.Length + 1));
			frame[6] = unit;
			pdu.CopyTo(frame, 7);

			// Set before sending, so an immediate reply finds its request pending. Only one
			// request is tracked, and each Send replaces the previous one.
			lock (_lock)
			{
				_bPending = true;
				_nPendingId = id;
				_nPendingUnit = unit;
				_nPendingFunction = function;
				_tSent = DateTime.UtcNow;
			}

			try
			{
				tcpClient.Client.Send(frame);
			}
			catch (Exception)
			{
				// A failed send is reported through ConnectionLost, with this request already
				// pending.
				ConnectionLost(tcpClient);
			}
		}

		// Receive thread: one reply frame after the other, until the connection is gone
		private void ReceiveLoop(object oClient)
		{
			TcpClient tcpClient = (TcpClient)oClient;

			while (_bConnected && _tcpClient == tcpClient)
			{
				byte[] header = new byte[7];
				int nGot = Read(tcpClient, header);

				// Closed or replaced by disconnect()/connect() meanwhile
				if (nGot < 0 || _tcpClient != tcpClient) break;
				if (nGot == 0)
				{
					// Read time-out with nothing received
					CheckTimeOut();
					continue;
				}

				// Length = unit + PDU, PDU is at least function + 1 byte, at most 253 bytes
				int nLength = header[4] << 8 | header[5];
				if (nGot < header.Length || header[2] != 0 || header[3] != 0 || nLength < 3 || nLength > 254)
				{
					// Lost the framing: no way to find the next frame
					ConnectionLost(tcpClient);
					break;
				}

				// The unit byte is in the header, so the PDU is the length minus one.
				byte[] pdu = new byte[nLength - 1];
				if (Read(tcpClient, pdu) < pdu.Length)
				{
					ConnectionLost(tcpClient);
					break;
				}

				Dispatch((ushort)(header[0] << 8 | header[1]), header[6], pdu);
			}
		}

		// Fills buf; returns the bytes read (fewer after a time-out), -1 when the connection is gone
		private int Read(TcpClient tcpClient, byte[] buf)
		{
			int nGot = 0;
			while (nGot < buf.Length)
			{
				int n;
				try
				{
					n = tcpClient.Client.Receive(buf, nGot, buf.Length - nGot, SocketFlags.None);
				}
				catch (SocketException ex)
				{
					// A time-out returns the partial count; a partial header then fails the
					// framing check and drops the connection.
					if (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock) return nGot;
					ConnectionLost(tcpClient);
					return -1;
				}
				catch (ObjectDisposedException)
				{
					return -1;
				}

				if (n == 0)
				{
					// Closed by the slave
					ConnectionLost(tcpClient);
					return -1;
				}
				nGot += n;
			}
			return nGot;
		}

		// Reply PDU to the events
		private void Dispatch(ushort id, byte unit, byte[] pdu)
		{
			lock (_lock)
			{
				// A reply with another id leaves the pending request waiting for its time-out.
				if (_bPending && _nPendingId == id) _bPending = false;
			}

			byte function = pdu[0];
			if ((function & 0x80) != 0)
			{
				RaiseException(id, unit, (byte)(function & 0x7F), pdu[1]);
				return;
			}

			byte[] data;
			if (function == 3 || function == 4)
			{
				// Register bytes after the byte count
				data = new byte[Math.Min(pdu[1], pdu.Length - 2)];
				// The byte count is capped by what was received, so a short PDU is never read past
				// its end.
				Array.Copy(pdu, 2, data, 0, data.Length);
			}
			else
			{
				// FC16: start + quantity echo; others: the PDU after the function code
				data = new byte[pdu.Length - 1];
				Array.Copy(pdu, 1, data, 0, data.Length);
			}

			ResponseData handler = OnResponseData;
			if (handler != null) handler(id, unit, function, data);
		}

		// Called on each receive time-out (every 'timeout' ms while idle), so a missing
		// reply is reported between 2 and 3 time-outs after its request was sent: after
		// the waiting request has given up with its own time-out
		private void CheckTimeOut()
		{
			ushort id;
			byte unit, function;
			lock (_lock)
			{
				// With a 3000 ms time-out, the loss is reported at the first idle read time-out
				// that ends at least 6000 ms after sending.
				if (!_bPending || (DateTime.UtcNow - _tSent).TotalMilliseconds < 2 * _nTimeOut) return;
				_bPending = false;
				id = _nPendingId;
				unit = _nPendingUnit;
				function = _nPendingFunction;
			}
			RaiseException(id, unit, function, ExcTimeOut);
		}

		// Connection broken under us (not by disconnect): close it and report 254
		private void ConnectionLost(TcpClient tcpClient)
		{
			ushort id;
			byte unit, function;
			lock (_lock)
			{
				if (!_bConnected || _tcpClient != tcpClient) return;
				if (!_bPending)
				{
					// Idle: the next request finds the socket closed and reports the loss (Modbus closes on it)
					tcpClient.Close();
					return;
				}
				_bConnected = false;
				_bPending = false;
				id = _nPendingId;
				unit = _nPendingUnit;
				function = _nPendingFunction;
			}
			tcpClient.Close();
			RaiseException(id, unit, function, ExcConnectionLost);
		}

		private void RaiseException(ushort id, byte unit, byte function, byte exception)
		{
			ExceptionData handler = OnException;
			if (handler != null) handler(id, unit, function, exception);
		}

		#endregion
	}
}
