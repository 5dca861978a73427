using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;

using System.Collections.Generic;
using System.Management;

namespace SimpleWebServer
{
	class Program
	{
		/// <summary>
		/// Opened and replaced by the request thread; Send_Uart and the DataReceived handler use
		/// whichever instance is current.
		/// </summary>
		static SerialPort Serial;
		/// <summary>
		/// Per-browser-connection state, shared between the accept thread, the socket receive
		/// callback and the serial receive handler.
		/// </summary>
		public class StateObject
		{
			public const int BUFFER_SIZE = 1010;

			public Socket workSocket = null;
			/// <summary>
			/// Stays true until the socket fails, reads zero bytes or the device sends a close; the
			/// accept thread spins on it.
			/// </summary>
			public bool busy = true;
			public bool closed = false;
			/// <summary>
			/// One-byte id sent in every frame for this connection; device frames are matched back
			/// to a connection by it.
			/// </summary>
			public int connection = 0;
			public int total_read = 0;
			public int total_write = 0;
			public byte[] buffer = new byte[BUFFER_SIZE];
			/// <summary>
			/// Collects payload bytes of the current device frame; the last four bytes are the
			/// ASCII hex CRC.
			/// </summary>
			public byte[] uart_buffer = new byte[2048];
			/// <summary>
			/// Set to -1 when a frame header names this connection, so the id byte itself advances
			/// it to 0 without being stored.
			/// </summary>
			public int uart_idx = 0;
			public byte uart_command;
			/// <summary>
			/// Cleared before each request chunk is sent and set when the device answers with
			/// command 3.
			/// </summary>
			public bool acked = false;
		}

		/// <summary>
		/// Parser state for the single serial stream, which carries frames for all connections in
		/// turn.
		/// </summary>
		public class UartStateObject
		{
			public StateObject so = null;
			/// <summary>
			/// 0 expects the command byte, 1 expects the connection id and 2 or more means payload.
			/// </summary>
			public int uart_idx = 0;
			public byte uart_byte;
			public byte socket;
			public bool opened;
			/// <summary>
			/// Seconds since serial data last arrived; it is reset by SerialReceivedHandler.
			/// </summary>
			public int request_count;
		}

		/// <summary>
		/// Table-driven CRC-16 that processes each byte as two 4-bit steps using a 16-entry table.
		/// </summary>
		private class CRC
		{
			public ushort[] crc_table = new ushort[16];

			public CRC()
			{
				crc_table[0x00] = 0x0000;
				crc_table[0x01] = 0xCC01;
				crc_table[0x02] = 0xD801;
				crc_table[0x03] = 0x1400;
				crc_table[0x04] = 0xF001;
				crc_table[0x05] = 0x3C00;
				crc_table[0x06] = 0x2800;
				crc_table[0x07] = 0xE401;
				crc_table[0x08] = 0xA001;
				crc_table[0x09] = 0x6C00;
				crc_table[0x0A] = 0x7800;
				crc_table[0x0B] = 0xB401;
				crc_table[0x0C] = 0x5000;
				crc_table[0x0D] = 0x9C01;
				crc_table[0x0E] = 0x8801;
				crc_table[0x0F] = 0x4400;

			}
			/// <summary>
			/// Starts at 0xFFFF, so an empty array returns 0xFFFF, which formats as "FFFF".
			/// </summary>
			public int crc16(byte[] data)
			{
				int crc = 0xFFFF;

				for (int loop = 0; loop < data.Length; loop++)
				{
					crc ^= data[loop];
					crc = (crc >> 4) ^ crc_table[crc & 0x0f];
					crc = (crc >> 4) ^ crc_table[crc & 0x0f];
				}
				return crc;
			}
		}

		static CRC crc = new CRC();
		static List<StateObject> ConnectionsList = new List<StateObject>();
		static UartStateObject UartState;
		/// <summary>
		/// Rolling offset mixed into new connection ids; it wraps from 86 back to 0 after each
		/// closed connection.
		/// </summary>
		static int conn = 0;

		static void Main(string[] args)
		{
			IPAddress ipAd = IPAddress.Parse("127.0.0.1");
			TcpListener myList;

			Console.WriteLine("Starting ...");
			myList = new TcpListener(ipAd, 8888);

			// Kills other running instances under both process names, skipping this process, and
			// pauses one second after each kill.
			Process cp = Process.GetCurrentProcess();
			Process[] Processes = Process.GetProcessesByName("dSCRmaster.vshost");
			for (int i = 0; i < Processes.Length; i++)
			{
				if (Processes[i].Id != cp.Id)
				{
					Processes[i].Kill();
					Thread.Sleep(1000);
				}
			}
			Processes = Process.GetProcessesByName("dSCRmaster");
			for (int i = 0; i < Processes.Length; i++)
			{
				if (Processes[i].Id != cp.Id)
				{
					Processes[i].Kill();
					Thread.Sleep(1000);
				}
			}

			UartState = new UartStateObject();
			UartState.opened = false;
			// If the port cannot be bound, the process stays alive, sleeping forever.
			try
			{
				myList.Start();
			}
			catch
			{
				Console.WriteLine("Unable to start listener");
				while (true)
				{
					Thread.Sleep(1000);
				}
			}

			// Once per second, rediscovers and opens the device if the port is not open, and
			// checks the inactivity counter.
			Thread request_thread = new Thread(new ThreadStart(delegate
			{
				while (true)
				{
					if (!UartState.opened)
					{
						string comPort = GetStmSerialPort();
						if (comPort != null)
						{
							Console.WriteLine("Device found on " + comPort);
							// 115200 baud with even parity and two stop bits; the short read
							// timeout does not matter here because the handler reads only the
							// bytes already buffered.
							Serial = new SerialPort(comPort, 115200, Parity.Even, 8, StopBits.Two);
							Serial.Handshake = Handshake.None;
							Serial.ReadTimeout = 20;
							Serial.WriteTimeout = 10000;
							Serial.DataReceived += SerialReceivedHandler;
							Thread.Sleep(1000);
							try
							{
								Serial.Open();
								UartState.opened = true;
							}
							catch
							{
								Console.WriteLine("Unable to open " + comPort);
							}
						}
					}
					if (UartState != null)
					{
						// After more than 60 one-second ticks with no serial input, the process
						// closes the port and exits with code 1. This also happens if a device is
						// never found.
						if (UartState.request_count > 60)
						{
							Console.WriteLine("Browser closed");
							try
							{
								Serial.Close();
							}
							catch
							{
							}
							Environment.Exit(1);

						}
					}
					Thread.Sleep(1000);
					UartState.request_count++;
				}
			}));
			request_thread.Start();
			try
			{
				Thread.Sleep(1000);
				// Opens the default browser through the shell on the local listener; failure exits
				// with code -5.
				Process.Start(new ProcessStartInfo("http://localhost:8888") { UseShellExecute = true });
			}
			catch
			{
				Console.WriteLine("Unable to start browser");
				Environment.Exit(-5);
			}
			while (true)
			{
				Socket client;
				// Holds off accepting while more than two connections are still registered.
				while (ConnectionsList.Count > 2)
				{
					Thread.Sleep(100);
				}
				client = myList.AcceptSocket();
				Thread client_thread = new Thread(new ThreadStart(
					delegate
					{
						StateObject so = new StateObject();
						so.workSocket = client;
						lock (ConnectionsList)
						{
							ConnectionsList.Add(so);
							// Ids start at count + conn + 32, for example 1 + 0 + 32 = 33, so they
							// never equal the 0x04 or 0x17 framing bytes. The id is then bumped
							// until no other live connection uses it.
							so.connection = ConnectionsList.Count + conn + 32;
							while (ConnectionsList.Exists(other => other != so && other.connection == so.connection))
								so.connection++;
						}
						Console.WriteLine(String.Format("Connection {0} accepted, total connections {1}", so.connection, ConnectionsList.Count));
						if (UartState.opened)
						{
							// Connect frame telling the device that a new connection id exists.
							byte[] req = new byte[4];
							req[0] = 0x4;
							req[1] = 0x2; // Connect
							req[2] = (byte)so.connection;
							req[3] = 0x17;
							Send_Uart(req, 0, 4);
						}
						client.BeginReceive(so.buffer, 0, StateObject.BUFFER_SIZE, SocketFlags.None, Read_Callback, so);
						// Busy-waits until the receive chain or the device marks the connection
						// finished, then closes the socket and unregisters it.
						while (so.busy && !so.closed)
						{
						}
						client.Close();
						lock (ConnectionsList)
						{
							if (so != null)
							{
								ConnectionsList.Remove(so);
								Console.WriteLine(String.Format("Socket {0} closed, total connections {1}", so.connection, ConnectionsList.Count));
							}
							conn++;
							if (conn > 85) conn = 0;
						}
					}
					));

				client_thread.Start();
			}
		}


		/// <summary>
		/// Serialized by locking UartState. A failed write closes the port and clears opened, so
		/// the request thread will search for the device again.
		/// </summary>
		static void Send_Uart(byte[] dat, int start, int len)	// Send data to Uart
		{
			lock (UartState)
			{
				try
				{
					Serial.Write(dat, start, len);
				}
				catch
				{
					try
					{
						Serial.Close();
					}
					catch
					{
					}
					UartState.opened = false;
				}
			}
		}

		/// <summary>
		/// Always sends a 404 status with Connection:close; it is used only for the no-device page.
		/// </summary>
		static void Send_Header(Socket s, int len)
		{
			string header = string.Format("HTTP/1.1 404 Not Found\r\nConnection:close\r\nContent-Length:{0}\r\nContent-Type: text/html\r\nServer: embOS/IP\r\n\r\n", len);
			s.Send(Encoding.ASCII.GetBytes(header));
		}

		public static void Read_Callback(IAsyncResult ar)
		{

			StateObject state = (StateObject)ar.AsyncState;
			Socket handler = state.workSocket;
			int bytesRead;
			try
			{
				bytesRead = handler.EndReceive(ar);
			}
			catch
			{
				bytesRead = 0;
			}

			if (bytesRead > 0)
			{
				// Logs up to 50 bytes of the receive buffer as text, whatever the actual read
				// length.
				Console.WriteLine(String.Format("Read {0} byte from socket {1} {2}", bytesRead, state.connection, Encoding.UTF8.GetString(state.buffer, 0, 50)));
				byte[] data = new byte[bytesRead];
				state.total_read += bytesRead;
				Array.Copy(state.buffer, data, bytesRead);
				// Without an open device, the browser gets a page with a Refresh button and the
				// socket is closed.
				if (!UartState.opened)
				{
					string s = "<HTML><HEAD><TITLE>404 Not Found</TITLE></HEAD><BODY><H1>No valid device found</H1>";
					s += "<DIV><input type = 'button' value = 'Refresh' onclick='location.reload();'></DIV>";
					s += "</BODY></HTML>";
					try
					{
						Send_Header(handler, s.Length);
						handler.Send(Encoding.UTF8.GetBytes(s));
						handler.Close();
					}
					catch
					{
					}
				}
				else
					state.busy = SendRequest(data, state);
				// SendRequest blocks this callback until the device acks each chunk or times out.
				// Only then is the next receive posted, unless the device has already closed the
				// connection.
				if (!state.closed)
				{
					try
					{
						handler.BeginReceive(state.buffer, 0, StateObject.BUFFER_SIZE, SocketFlags.None, Read_Callback, state);
					}
					catch
					{
						Console.WriteLine(String.Format("Socket {0} read error", state.connection));
						state.busy = false;
					}
				}
			}
			else
			{
				// A zero-byte read or a receive exception is treated as the browser closing. The
				// device is sent a close frame unless it initiated the close itself.
				if (!state.closed)
				{
					Console.WriteLine(String.Format("Socket {0} closed by web", state.connection));
					SendClose(state.connection);
					Console.WriteLine(String.Format("Socket {0} close command sent", state.connection));
				}
				state.busy = false;
			}
		}

		/// <summary>
		/// Close frame uses command 0x03 and is sent only when the port is open.
		/// </summary>
		static bool SendClose(int connection)
		{
			if (UartState.opened)
			{
				Send_Uart(new byte[] { 0x04, 0x03, (byte)connection, 0x17 }, 0, 4);
			}
			return true;
		}

		/// <summary>
		/// Splits the request into chunks of at most 505 bytes and frames each one with command
		/// 0x00. It waits for each ack before sending the next chunk. Without escapes, 505 bytes
		/// encode to 127 five-byte groups, or 635 bytes.
		/// </summary>
		static bool SendRequest(byte[] data, StateObject so)
		{
			byte[] req;
			byte[] decoded;
			int i, chunk, len, len2;
			int max_len = 505;


			req=new byte[1014];

			len = data.Length;
			len2 = 0;
			while (len > 0)
			{
				chunk = len;
				if (chunk > max_len) chunk = max_len;
				decoded = new byte[chunk];
				Array.Copy(data, len2, decoded, 0, chunk);
				byte[] encoded = Encode45b(decoded);

				req[0] = 0x04;
				req[1] = 0x00;	// http request
				req[2] = (byte)so.connection;
				i = 3;
				Array.Copy(encoded, 0, req, i, encoded.Length);
				i += encoded.Length;
				req[i++]= 0x17;

				so.acked = false;
				int len3 = chunk;
				if (len3 > 50) len3 = 50;
				Console.WriteLine(String.Format("Socket {0} request {1} bytes {2}", so.connection, i, Encoding.UTF8.GetString(data, 0, len3)));

				Send_Uart(req, 0, i);
				// Polls for the ack every 10 ms, up to 300 times, which is about 3 seconds.
				for (i = 0; i < 300; i++)
				{
					if (so.acked)
					{
						break;
					}
					Thread.Sleep(10);
				}
				if (i> 290)
					Console.WriteLine(String.Format("Socket {0} no ACK received to request {1}",so.connection, Encoding.UTF8.GetString(data, 0, len3)));

				len -= chunk;
				len2 += chunk;
			}
			return true;
		}

		// Encodes 4 bytes to 5 bytes, all output bytes below 0x80
		static byte[] Encode45b(byte[] Data)
		{
			int Modulo;
			byte Character;
			byte Header;
			int iHeader;
			int Counter;
			int i;

			int DataIdx = 0;
			// Sized for the worst case of one escape per data byte plus one header per group.
			byte[] EncodedData = new byte[Data.Length * 3 + 9];
			int EncodedIdx = 0;

			for (i = 0; i < Data.Length; i++)
			{
				// The header keeps bit 6 set, so it never equals any of the escaped control bytes.
				Header = 0x40;

				for (Counter = 4; Counter > 0; Counter--)
				{
					// The first byte of a group puts its high bit in header bit 3 and the last
					// byte in bit 0. Positions past the end are padded with 0x7E.
					iHeader = Counter - 1;
					// Is valid character avail ?
					if ((i + (4 - Counter)) < Data.Length)
						Character = Data[DataIdx];
					else
						Character = 0x7e; // 1111110

					// Calculate the header at the same time
					if ((Character & 128) > 0)
						Header |= (byte)(1 << iHeader);

					// Stripping the high bit keeps every data byte below 0x80; the bit is restored
					// from the header when decoding.
					Character &= 0x7F;

					// Framing and control bytes are replaced by 0x1B followed by the byte XOR
					// 0x7F. For example, 0x04 is sent as 0x1B 0x7B.
					bool escape = false;
					switch (Character)
					{
						case 0x0A:
						case 0x0D:
						case 0x1b:
						case 0x17:
						case 0x04:
							escape = true;
							break;
					}
					if (escape)
					{
						EncodedData[EncodedIdx++] = 0x1b;
						Character = (byte)(Character ^ 0x7F);
					}
					EncodedData[EncodedIdx++] = Character;
					DataIdx++;

				}
				// Together with the loop increment, this advances i by four per group.
				i += 3;
				if (i >= Data.Length)
				{
					// In the last group, bits 4 and 5 of the header hold Length mod 4; zero means
					// a full group. A 5-byte input gives two groups, and the second header has
					// 0x10 set.
					Modulo = (Data.Length & 3) << 4;
					Header |= (byte)Modulo;
				}
				EncodedData[EncodedIdx++] = Header;
			}

			byte[] OutByte = new byte[EncodedIdx];
			Array.Copy(EncodedData, OutByte, EncodedIdx);

			return OutByte;
		}

		// Decodes 5 bytes to 4, Data is used for input and output
		static int Decode4b5(byte[] Data,int Length)
		{
			int i_dat;
			int i_dat2;
			int i_enc;
			byte header;
			byte[] Encoded = new byte[5];

			i_dat = 0; i_dat2 = 0; i_enc = 0;
			byte i;
			i = 0;
			while (Length > 0)
			{
				// Writes back into the same array. The output index never passes the input index,
				// so unread bytes are not overwritten.
				Encoded[i] = Data[i_dat++];
				// An escape pair counts as two input bytes but yields one encoded byte.
				if (Encoded[i] == 0x1b && i_dat < Data.Length)
				{
					Encoded[i] = (byte)(Data[i_dat++] ^ 0x7F);
					if(Length>0 ) Length--;
				}
				Length--;

				// The fifth byte of a group is the header, which restores the high bits of the
				// four data bytes.
				if (i == 4)
				{
					for (i = 0; i < 4; i++)
					{
						if ((Encoded[4] & (0x08 >> i))>0) 
							Encoded[i] |= 0x80;
					}

					i = 0;

					header = (byte)(Encoded[4] & 0x30);
					// The header's remainder field selects how many bytes of the group count
					// toward the returned length. For the 5-byte example, that is 4 + 1 = 5.
					if (header == 0)
						i_enc += 4;
					else
					{
						i_enc += (Encoded[4]>>4)&3;
					}

					Data[i_dat2++] = Encoded[0];
					Data[i_dat2++] = Encoded[1];
					Data[i_dat2++] = Encoded[2];
					Data[i_dat2++] = Encoded[3];
				}
				else
					i++;
			}
			return i_enc;
		}
		/// <summary>
		/// Returns the name of the first port whose WMI caption contains the STMicroelectronics
		/// virtual COM port text, or null if none matches.
		/// </summary>
		static string GetStmSerialPort()
		{
			string[] comports = SerialPort.GetPortNames();

			var connectionScope = new ManagementObjectSearcher("SELECT * FROM WIN32_SerialPort");

			List<ManagementBaseObject> usbDevices = connectionScope.Get().Cast<ManagementBaseObject>().ToList();

			// Joins the port names with WMI serial-port entries by DeviceID, building
			// "name$caption" strings that are later cut at '$'.
			IEnumerable<string> usbPorts = from n in comports join p in usbDevices on n equals p["DeviceID"].ToString() select n + "$" + p["Caption"];

			foreach (string s in usbPorts)
			{
				if (s.Contains("STMicroelectronics Virtual COM Port"))
					return s.Substring(0, s.IndexOf("$"));
			}
			return null;
		}

		/// <summary>
		/// Reads only the bytes already buffered and feeds them, one at a time, to the frame
		/// parser.
		/// </summary>
		static void SerialReceivedHandler(object sender, SerialDataReceivedEventArgs e)
		{
			SerialPort sp = (SerialPort)sender;

			int i;
			int total = sp.BytesToRead;
			int crc_value;
			byte[] ch = new byte[total];
			sp.Read(ch, 0, total);
			Console.WriteLine(String.Format("{0} bytes received from UART", total));

			// Any serial input resets the inactivity counter.
			UartState.request_count = 0;

			for (i = 0; i < ch.Length; i++)
			{
				// 0x04 starts a new frame and clears the target connection, so the command and id
				// bytes are never stored as payload.
				if (ch[i] == 0x04)
				{
					UartState.uart_idx = 0;
					UartState.so = null;
				}
				else
				{
					if (UartState.uart_idx == 0)
					{
						UartState.uart_byte = ch[i];
						UartState.uart_idx = 1;
					}
					else if (UartState.uart_idx == 1)
					{
						UartState.uart_idx = 2;
						UartState.socket = ch[i];
						lock (ConnectionsList)
						{
							foreach (StateObject so in ConnectionsList)
							{
								if (so != null && so.connection == UartState.socket)
								{
									// An unknown id leaves so null, and the frame's payload is
									// then dropped.
									so.uart_idx = -1;
									so.uart_command = UartState.uart_byte;
									UartState.so = so;
									break;
								}
							}
						}
					}
				}
				// 0x17 ends a frame. The command stored on the connection decides the action: 0 is
				// data, 2 is close and 3 is ack.
				if (ch[i] == 0x17)
				{
					if (UartState.so==null)
					{
						if (UartState.uart_byte == 0)
							Console.WriteLine(String.Format("Fatal error: no socket for socket {0}", UartState.socket));
					}

					if (UartState.so != null)
					{
						// Data frames need at least the four CRC characters. The CRC is computed
						// over the still-encoded payload.
						if (UartState.so.uart_command == 0 && UartState.so.uart_idx >= 4 && UartState.so.uart_idx <= UartState.so.uart_buffer.Length)
						{
							byte[] enc = new byte[UartState.so.uart_idx - 4];
							Array.Copy(UartState.so.uart_buffer, enc, UartState.so.uart_idx - 4);
							crc_value = crc.crc16(enc);
							string crcstring = crc_value.ToString("X4");

							// The device sends the CRC as four uppercase hex characters, matching
							// ToString("X4").
							string trans_crcstring = Encoding.ASCII.GetString(UartState.so.uart_buffer, UartState.so.uart_idx - 4, 4);
							byte[] req = new byte[4];
							req[0] = 4; req[1] = 5; req[2] = (byte)UartState.so.connection; req[3] = 0x17;

							// A good CRC forwards the decoded bytes to the browser and replies
							// with command 5. A mismatch replies with command 6 and forwards
							// nothing.
							if (crcstring == trans_crcstring)
							{
								total = Decode4b5(enc, UartState.so.uart_idx - 4);
								byte[] dec = new Byte[total];
								Array.Copy(enc, dec, total);
								try
								{
									UartState.so.workSocket.Send(dec);
									UartState.so.total_write += total;
								}
								catch
								{
									total = 0;
								}
								Console.WriteLine(String.Format("Socket {0} send {1} bytes", UartState.so.connection, total));
							}
							else
							{
								req[1] = 6;
								Console.WriteLine(String.Format("Socket {0} CRC error {1} != {2}", UartState.so.connection, crcstring, trans_crcstring));
							}
							Send_Uart(req, 0, 4);
						}
						// Marks the connection closed and shuts the socket down. Clearing busy
						// releases the accept thread's wait loop.
						if (UartState.so.uart_command == 2)
						{
							UartState.so.closed = true;
							try
							{
								try
								{
									UartState.so.workSocket.Shutdown(SocketShutdown.Both);
								}
								catch
								{
									Console.WriteLine(String.Format("Socket {0} close error", UartState.so.connection));
								}
							}
							finally
							{
								UartState.so.busy = false;
								Console.WriteLine(string.Format("Socket {0} close command received {1}", UartState.so.connection, UartState.so.busy));
							}
						}
						if (UartState.so.uart_command == 3)
						{
							UartState.so.acked = true;
							Console.WriteLine(string.Format("Socket {0} ack received", UartState.so.connection));
						}

					}
				}
				else
				{
					if (UartState.so != null)
					{
						// Bytes past the 2048-byte buffer are not stored, but the index keeps
						// counting; such a frame then fails the length check at the end marker.
						if(UartState.so.uart_idx>=0 && UartState.so.uart_idx < UartState.so.uart_buffer.Length)
							UartState.so.uart_buffer[UartState.so.uart_idx] = ch[i];
						UartState.so.uart_idx++;
					}
				}
			}
		}
	}
}
