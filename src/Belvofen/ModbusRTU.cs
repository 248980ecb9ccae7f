using System;
using System.IO.Ports;

namespace Belvofen
{
	/// <summary>
	/// Modbus RTU master over a serial port. Each call sends one request and
	/// waits for its reply (0 = success, otherwise see LastError).
	/// </summary>
	public class ModbusRTU
	{
		#region Variables

		// SendFc / SendFc16 results
		private const int ResOk = 0;
		private const int ResNotOpen = 1;
		private const int ResIoError = 2;
		private const int ResTimeOut = 3;
		private const int ResBadReply = 4;
		private const int ResException = 5;

		private SerialPort _serialPort = null;
		private int _nReadTimeout = 1000;
		private int _nWriteTimeout = 1000;
		private string _sLastError = "";
		private readonly object _lock = new object();

		#endregion

		#region Properties

		// Time (ms) for the whole reply to arrive
		public int ReadTimeout { get { return _nReadTimeout; } set { _nReadTimeout = value; } }
		public int WriteTimeout
		{
			get { return _nWriteTimeout; }
			set
			{
				_nWriteTimeout = value;
				if (_serialPort != null) _serialPort.WriteTimeout = value;
			}
		}
		public string LastError { get { return _sLastError; } }

		#endregion

		/// <summary>
		/// Opens the serial port
		/// </summary>
		/// <returns>false with LastError set on failure</returns>
		public bool Open(string portName, int baudRate, int databits, Parity parity, StopBits stopBits)
		{
			Close();
			_sLastError = "";

			SerialPort serialPort = new SerialPort(portName, baudRate, parity, databits, stopBits);
			try
			{
				serialPort.Handshake = Handshake.None;
				serialPort.ReadTimeout = _nReadTimeout;
				serialPort.WriteTimeout = _nWriteTimeout;
				serialPort.Open();
			}
			catch (Exception ex)
			{
				serialPort.Dispose();
				_sLastError = "Can't open " + portName + ": " + ex.Message;
				return false;
			}

			_serialPort = serialPort;
			return true;
		}

		public void Close()
		{
			lock (_lock)
			{
				if (_serialPort == null) return;
				try
				{
					_serialPort.Close();
				}
				catch (Exception)
				{
					// closing anyway
				}
				_serialPort = null;
			}
		}

		#region Modbus function codes

		/// <summary>
		/// Read Holding (type 3) or Input (type 4) Registers
		/// </summary>
		/// <returns>0 on success, otherwise an error code with LastError set</returns>
		public int SendFc(byte type, byte address, ushort start, ushort registers, out short[] values)
		{
			values = null;

			if (type != 3 && type != 4)
			{
				_sLastError = "Unsupported function code " + type + "!";
				return ResBadReply;
			}

			byte[] reply;
			int nRes = Transact(MakeRequest(address, type, start, registers, null), 5 + 2 * registers, out reply);
			if (nRes != ResOk) return nRes;

			if (reply[2] != 2 * registers)
			{
				_sLastError = "Wrong byte count " + reply[2] + " in reply!";
				return ResBadReply;
			}

			values = new short[registers];
			for (int i = 0; i < registers; i++)
			{
				values[i] = (short)(reply[3 + i * 2] << 8 | reply[4 + i * 2]);
			}

			_sLastError = "";
			return ResOk;
		}

		/// <summary>
		/// Write Multiple Registers
		/// </summary>
		/// <param name="bUnused">not used (Modbus.cs passes false)</param>
		/// <returns>0 on success, otherwise an error code with LastError set</returns>
		public int SendFc16(byte address, ushort start, ushort qty, short[] values, bool bUnused)
		{
			byte[] data = new byte[qty * 2];
			for (int i = 0; i < qty; i++)
			{
				// big-endian on the wire
				data[i * 2] = (byte)(values[i] >> 8);
				data[i * 2 + 1] = (byte)values[i];
			}

			byte[] reply;
			int nRes = Transact(MakeRequest(address, 16, start, qty, data), 8, out reply);
			if (nRes != ResOk) return nRes;

			// Echo of start and quantity
			if ((reply[2] << 8 | reply[3]) != start || (reply[4] << 8 | reply[5]) != qty)
			{
				_sLastError = "Wrong start/quantity echo in reply!";
				return ResBadReply;
			}

			_sLastError = "";
			return ResOk;
		}

		#endregion

		#region Helpers

		// address, function, start, count [, byte count, data], CRC
		private static byte[] MakeRequest(byte address, byte function, ushort start, ushort count, byte[] data)
		{
			int nLength = 6 + (data != null ? 1 + data.Length : 0);
			byte[] frame = new byte[nLength + 2];
			frame[0] = address;
			frame[1] = function;
			frame[2] = (byte)(start >> 8);
			frame[3] = (byte)start;
			frame[4] = (byte)(count >> 8);
			frame[5] = (byte)count;
			if (data != null)
			{
				frame[6] = (byte)data.Length;
				data.CopyTo(frame, 7);
			}

			ushort crc = Crc16(frame, nLength);
			frame[nLength] = (byte)crc;          // CRC low byte first
			frame[nLength + 1] = (byte)(crc >> 8);
			return frame;
		}

		// CRC-16/MODBUS of the first nLength bytes
		private static ushort Crc16(byte[] buf, int nLength)
		{
			ushort crc = 0xFFFF;
			for (int i = 0; i < nLength; i++)
			{
				crc ^= buf[i];
				for (int bit = 0; bit < 8; bit++)
				{
					if ((crc & 1) != 0) crc = (ushort)((crc >> 1) ^ 0xA001);
					else crc = (ushort)(crc >> 1);
				}
			}
			return crc;
		}

		// Sends the request and reads a reply of nExpected bytes (5 if it is an exception),
		// then checks CRC, address and function
		private int Transact(byte[] request, int nExpected, out byte[] reply)
		{
			reply = null;

			lock (_lock)
			{
				if (_serialPort == null || !_serialPort.IsOpen)
				{
					_sLastError = "Port not open!";
					return ResNotOpen;
				}

				byte[] buf = new byte[Math.Max(nExpected, 5)];
				int nGot = 0;
				try
				{
					_serialPort.DiscardInBuffer();
					_serialPort.Write(request, 0, request.Length);

					DateTime tEnd = DateTime.UtcNow.AddMilliseconds(_nReadTimeout);
					while (nGot < nExpected)
					{
						int nLeft = (int)(tEnd - DateTime.UtcNow).TotalMilliseconds;
						if (nLeft <= 0) break;
						_serialPort.ReadTimeout = nLeft;

						try
						{
							nGot += _serialPort.Read(buf, nGot, nExpected - nGot);
						}
						catch (TimeoutException)
						{
							break;
						}

						// Exception reply: address, function | 0x80, code, CRC
						if (nGot >= 2 && (buf[1] & 0x80) != 0) nExpected = 5;
					}
				}
				catch (Exception ex)
				{
					_sLastError = "Serial port error: " + ex.Message;
					return ResIoError;
				}

				if (nGot < nExpected)
				{
					_sLastError = "Time-out! (" + nGot + " of " + nExpected + " bytes)";
					return ResTimeOut;
				}

				ushort crc = Crc16(buf, nExpected - 2);
				if (buf[nExpected - 2] != (byte)crc || buf[nExpected - 1] != (byte)(crc >> 8))
				{
					_sLastError = "CRC error in reply!";
					return ResBadReply;
				}
				if (buf[0] != request[0] || (buf[1] & 0x7F) != request[1])
				{
					_sLastError = "Reply from address " + buf[0] + ", function " + (buf[1] & 0x7F) + " does not match the request!";
					return ResBadReply;
				}
				if ((buf[1] & 0x80) != 0)
				{
					_sLastError = "Exception " + buf[2] + " from the slave!";
					return ResException;
				}

				reply = buf;
				return ResOk;
			}
		}

		#endregion
	}
}
