/*
 * A Modbus master that reads holding or input registers and writes multiple registers on a device,
 * over either TCP or a serial RTU line, chosen by which Open overload was last called. Each public
 * call is routed by the current connection type to the TCP or RTU helper object. For TCP, a
 * request is sent with a fresh transaction id, and the reply arrives through events that fill
 * shared reply fields. A polling wait then checks those fields. Failures on both transports count
 * toward a consecutive-error limit that closes the link once exceeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Net;

namespace Belvofen
{
	public class Modbus 
	{
		#region Variables

		/// <summary>
		/// Set from the transport's result in Open and cleared by every Close, including the
		/// automatic closes after too many errors.
		/// </summary>
		private bool _bConnected = false;
		private ConnType _connType = ConnType.None;
		/// <summary>
		/// Incremented before each TCP request and compared with the id reported by the response
		/// event to pair a reply with its request.
		/// </summary>
		private ushort _nTransactionId = 0;
		/// <summary>
		/// Reset to zero by Open and by every successful request, so only an unbroken run of
		/// failures can trigger the automatic Close.
		/// </summary>
		private int _nConsecutiveErrors = 0;

		/// <summary>
		/// Reply fields written by the TCP event handlers and read by TCPWaitAnswer and TCPSendFc;
		/// each request clears them under the lock before sending.
		/// </summary>
		private byte[] _naRetData = null;
		private byte _nRetExcpetion = 0;
		private ushort _nRetTransactionId = 0;
			
		#endregion

		#region Properties

		/// <summary>
		/// Milliseconds; it is copied into the transports when Open is called and is read again by
		/// every TCP wait.
		/// </summary>
		public int TimeOut { get { return _nTimeOut; } set { _nTimeOut = value; } }
		public bool Connected { get { return _bConnected; } }
		public string TcpIpAddress { get { return _sIpAddress; } }
		public int TcpIpPort { get { return _nPort; } }
		public string ComPort { get { return _sComPort; } }
		public string LastError { get { return _sLastError; } }
		public int MaxRetries { get { return _nMaxRetries; } set { _nMaxRetries = value; } }
		public ConnType ConnectionType { get { return _connType; } set { _connType = value; } }
		private ModbusTCP _modbusTCP = new ModbusTCP();
		private ModbusRTU _modbusRTU = new ModbusRTU();

		private string _sIpAddress = "";
		private int _nPort = 502;

		private string _sComPort = "";
		private string _sLastError = "";
		private int _nMaxRetries = 3;
		private int _nTimeOut = 3000;
		#endregion

		/// <summary>
		/// Конструктор класса
		/// </summary>
		public Modbus()
		{
			// Without these subscriptions the reply fields would never change, and every TCP
			// request would end in a time-out.
			_modbusTCP.OnResponseData += new ModbusTCP.ResponseData(ModbusTCP_OnResponseData);
			_modbusTCP.OnException += new ModbusTCP.ExceptionData(ModbusTCP_OnException);
		}
		/// <summary>
		/// Устновить соединение с блоком по TCP/IP
		/// </summary>
		/// <param name="sIpAddress">IP-адрес устройства</param>
		/// <param name="nPort">Порт устройства</param>
		/// <returns>успешно?</returns>
		public bool Open(string sIpAddress, int nPort)
		{
			// Close runs while _connType still holds the previous type, so the old TCP or serial
			// link is released before the type is switched.
			Close();
			_connType = ConnType.TCP;
			_sIpAddress = sIpAddress;
			_nPort = nPort;

			_nRetExcpetion = 0;
			_sLastError = "";

			_nConsecutiveErrors = 0;

			try
			{
				if (_modbusTCP.connected) Close();
				_modbusTCP.connect(sIpAddress, (ushort)_nPort, true);
				// Timeout is given to the TCP object only after connecting, so a later change of
				// TimeOut affects only the polling wait until the next Open.
				_modbusTCP.timeout = (ushort)_nTimeOut;
				_bConnected = _modbusTCP.connected;
			}
			catch (System.Exception ex)
			{
				_bConnected = false;
				_sLastError = ex.Message;
			}

			return _bConnected;
		}

		/// <summary>
		/// Устновить соединение с блоком по последовательному порту
		/// </summary>
		/// <param name="sPortName">Имя порта</param>
		/// <param name="nBaudRate">BaudRate</param>
		/// <param name="nDatabits">DataBits</param>
		/// <param name="parity">Parity</param>
		/// <param name="stopBits">StopBits</param>
		/// <returns></returns>
		public bool Open(string sPortName, int nBaudRate, int nDatabits, Parity parity, StopBits stopBits)
		{
			Close();
			_connType = ConnType.RTU;

			_sLastError = "";

			_nConsecutiveErrors = 0;

			_sComPort = sPortName;

			// Serial timeouts must be set before Open so the port is opened with them.
			_modbusRTU.ReadTimeout = _nTimeOut;
			_modbusRTU.WriteTimeout = _nTimeOut;

			_bConnected = _modbusRTU.Open(sPortName, nBaudRate, nDatabits, parity, stopBits);

			if (!_bConnected) _sLastError = _modbusRTU.LastError;
			
			return _bConnected;
		}


		/// <summary>
		/// Закрыть соединение
		/// </summary>
		/// <returns>успешно?</returns>
		public bool Close()
		{
			// With ConnType.None nothing is released, and the method only clears the flag.
			if (_connType == ConnType.TCP)
			{
				if (_modbusTCP.connected) _modbusTCP.disconnect();
			}
			else if (_connType == ConnType.RTU)
			{
				_modbusRTU.Close();
			}

			_bConnected = false;

			return true;
		}
		#region Modbus function codes

		/// <summary>
		/// Read Holding Registers-function with address, number of start 
		/// </summary>
		/// <param name="address">Slave address</param>
		/// <param name="start">Startregister</param>
		/// <param name="registers">Number of registers</param>
		/// <returns>Successfull Modbus query respond</returns>
		public bool SendFc3(byte address, ushort start, ushort registers, out short[] values)
		{
			return SendFc(3, address, start, registers, out values);
		}
		/// <summary>
		/// Read Input Registers-function with address, number of start 
		/// </summary>
		/// <param name="address">Slave address</param>
		/// <param name="start">Startregister</param>
		/// <param name="registers">Number of registers</param>
		/// <returns>Successfull Modbus query respond</returns>
		public bool SendFc4(byte address, ushort start, ushort registers, out short[] values)
		{
			return SendFc(4, address, start, registers, out values);
		}

		// Modbus function codes for main work
		private bool SendFc(byte type, byte address, ushort start, ushort registers, out short[] values)
		{
			// The out value stays null on every failure path and whenever the connection type is
			// None.
			values = null;

			if (_connType == ConnType.TCP)
			{
				return TCPSendFc(type, address, start, registers, out values);
			}
			if (_connType == ConnType.RTU)
			{
				int nRes = _modbusRTU.SendFc(type, address, start, registers, out values);
				if (nRes!=0)
				{
					_sLastError = _modbusRTU.LastError;
					// With MaxRetries 3, the first three consecutive failures return false and
					// keep the port open, and the fourth closes it.
					if (++_nConsecutiveErrors > _nMaxRetries) Close();
					return false;
				}

				_nConsecutiveErrors = 0;
				return true;
			}
						
			return false;

		}

		/// <summary>
		/// Wtite Holding Registers-function with address, number of start and data to write
		/// </summary>
		/// <param name="address">Slave address</param>
		/// <param name="start">Startregister</param>
		/// <param name="values">Data to write</param>
		/// <returns>Successfull Modbus query respond</returns>
		public bool SendFc16(byte address, ushort start, short[] values)
		{

			if (_connType == ConnType.TCP)
			{
				return TCPSendFc16(address, start, values);
			}
			if (_connType == ConnType.RTU)
			{
				// The register count sent is the array length, so a null array throws here rather
				// than returning false.
				ushort qty = (ushort)values.Length;

				if (_modbusRTU.SendFc16(address, start, qty, values, false) != 0)
				{
					_sLastError = _modbusRTU.LastError;
					if (++_nConsecutiveErrors > _nMaxRetries) Close();
					return false;
				}

				_nConsecutiveErrors = 0;
				return true;
			}
						
			return false;
		}


		#endregion

		#region TCP helpers
		// Evets during modbus tcp communication
		private void ModbusTCP_OnException(ushort id, byte unit, byte function, byte exception)
		{
			string exc = "";
			// Codes up to 10 are Modbus exception codes. 253 to 255 are connection states reported
			// by the TCP layer, and any other code leaves LastError empty.
			switch (exception)
			{
				// http://www.modbus.org/docs/Modbus_Application_Protocol_V1_1b.pdf Page:49 Section:7
				case 1: exc += "Illegal function!"; break;
				case 2: exc += "Illegal data adress!"; break;
				case 3: exc += "Illegal data value!"; break;
				case 4: exc += "Slave device failure!"; break;
				case 5: exc += "Acknoledge!"; break;
				case 10: exc += "Gateway path unavailbale!";break;
				case 255: exc += "Slave timed out!"; break;
				case 254: exc += "Connection is lost!"; break;
				case 253: exc += "Not connected!"; break;
			}

			_sLastError = exc;
			_nRetExcpetion = exception; 
		}

		// Modbus data received from device is stored for the waiting request
		private void ModbusTCP_OnResponseData(ushort id, byte unit, byte function, byte[] data)
		{
			// A reply is stored only if it answers the request currently waited on. A copy is kept
			// so the buffer is not shared with the caller of the event.
			if (_nTransactionId == id)
			{
				if (data != null && data.Length > 0)
				{
					_naRetData = new byte[data.Length];
					data.CopyTo(_naRetData, 0);
				}
			}
			else
			{
				// Code 11 makes the pending wait fail, because TCPWaitAnswer treats any non-zero
				// exception as an error.
				_nRetExcpetion = 11;
				_sLastError = "Unexpected transtaction Id!";
			}

			// Stored even for a mismatched id, which lets the wait see that some reply arrived.
			_nRetTransactionId = id;
		}


		private bool TCPSendFc(byte type, byte address, ushort start, ushort registers, out short[] values)
		{
			_nRetExcpetion = 0;
			_sLastError = "";
			values = null;

			if (_modbusTCP == null || !_modbusTCP.connected)
			{
				_sLastError = "Not connected.";
				return false;
			}

			lock (_modbusTCP)
			{
				// The lock keeps two callers from interleaving transaction ids and reply fields on
				// the shared TCP object.
				++_nTransactionId;
				_naRetData = null;
				_nRetExcpetion = 0;
				_nRetTransactionId = 0;

				try
				{
					if (type == 3) _modbusTCP.ReadHoldingRegister(_nTransactionId, address, start, registers);
					else if (type == 4) _modbusTCP.ReadInputRegister(_nTransactionId, address, start, registers);

					if (!TCPWaitAnswer()) return false;
				}
				catch (System.Exception ex)
				{
					_sLastError = ex.Message;
					Close();
					return false;
				}
			}

			// Each byte pair, high byte first, forms one signed register; for example 0x01,0x2C
			// gives 300 and 0xFF,0xFE gives -2.
			if (_naRetData != null && _naRetData.Length >= 2)
			{
				// The count rounds up, so for an even length it is simply half the byte count.
				int res = ((_naRetData.Length / 2) + Convert.ToInt16((_naRetData.Length % 2 > 0)));
				values = new short[res];
				for (int i = 0; i < res; i++)
				{
					values[i] = (short)(_naRetData[i * 2] * 256 + _naRetData[i * 2 + 1]);
				}

			}

			return true;
		}

		private bool TCPSendFc16(byte address, ushort start, short[] values)
		{
			_nRetExcpetion = 0;
			_sLastError = "";

			if (_modbusTCP == null || !_modbusTCP.connected)
			{
				_sLastError = "Not connected.";
				return false;
			}
			lock (_modbusTCP)
			{
				++_nTransactionId;
				_naRetData = null;
				_nRetExcpetion = 0;
				_nRetTransactionId = 0;

				try
				{
					byte[] vals = new byte[values.Length * 2];
					for (int i = 0; i < values.Length; i++)
					{
						// HostToNetworkOrder puts the short into big-endian order, so val[0] is
						// the high byte; for example 300 becomes 0x01,0x2C as Modbus expects.
						byte[] val = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(values[i]));

						vals[i * 2] = val[0];
						vals[i * 2 + 1] = val[1];
					}
					_modbusTCP.WriteMultipleRegister(_nTransactionId, address, start, vals);

					if (!TCPWaitAnswer()) return false;

				}
				
				catch (System.Exception ex)
				{
					_sLastError = ex.Message;
					Close();
					return false;
				}
			}
			return true;
		}

		private bool TCPWaitAnswer()
		{
			// Polls every 5 ms until the reply id matches or TimeOut elapses. A device exception
			// other than 253 or 254 does not end the loop early; it is only judged after the loop.
			DateTime tStart = DateTime.Now;
			
			while ((DateTime.Now - tStart).TotalMilliseconds < _nTimeOut)
			{
				Thread.Sleep(5);

				// Lost or absent connection ends the wait at once and closes without counting
				// toward the retry limit.
				if (_nRetExcpetion == 254 || _nRetExcpetion == 253)
				{
					Close();
					return false;
				}

				if (_nRetTransactionId == _nTransactionId)
				{
					break;
				}


			}

			// No reply and no exception means nothing arrived within TimeOut, which counts as one
			// consecutive error.
			if ((_nRetExcpetion == 0 && _nRetTransactionId == 0))
			{
				_sLastError = "Time-out!";
				if (++_nConsecutiveErrors > _nMaxRetries) Close();
				return false;
			}
			else if (_nRetExcpetion != 0 || _nRetTransactionId != _nTransactionId)
			{
				if (++_nConsecutiveErrors > _nMaxRetries) Close();
				return false;
			}
			
			_nConsecutiveErrors = 0;
			return true;
		}
		#endregion

		/// <summary>
		/// With None, both SendFc and SendFc16 return false without setting LastError.
		/// </summary>
		public enum ConnType { None, RTU, TCP };
	}
}
