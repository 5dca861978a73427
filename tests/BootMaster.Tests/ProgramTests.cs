using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The tests that start dSCRmaster share port 8888, and each copy ends the others: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BootMaster.Tests
{
	public class ProgramTests : IDisposable
	{
		static string Master = Path.Combine(AppContext.BaseDirectory, "dSCRmaster");
		static string Plug = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/device/plug"));
		static HttpClient Http = new HttpClient();
		List<Process> started = new List<Process>();
		StringBuilder output = new StringBuilder();

		Process Start(string fileName, string arguments = "")
		{
			ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
			// Sets BROWSER to the no-op true command, so a browser launch that honours BROWSER
			// opens no window.
			info.Environment["BROWSER"] = "true";
			info.RedirectStandardOutput = true;
			Process process = Process.Start(info);
			// Output events arrive on pool threads while tests read Output, so both sides lock the
			// same builder.
			process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
			process.BeginOutputReadLine();
			started.Add(process);
			return process;
		}

		// Starts dSCRmaster (or a command that starts it) with the board plugged in, once the board answers
		void StartPlugged(string command = null)
		{
			Start(Plug, command ?? Master);
			// At most 100 polls of 100 ms, about 10 s; each Get also retries refused connections.
			for (int i = 0; i < 100 && !Get("/").IsSuccessStatusCode; i++)
				Thread.Sleep(100);
		}

		string Output
		{
			get { lock (output) return output.ToString(); }
		}

		void WaitFor(string text)
		{
			for (int i = 0; i < 100 && !Output.Contains(text); i++)
				Thread.Sleep(100);
			Assert.Contains(text, Output);
		}

		// Retried while the program's listener is not up yet
		static HttpResponseMessage Get(string path)
		{
			// Once i reaches 100 the filter fails and the AggregateException from Result reaches
			// the test, after about 10 s of retries.
			for (int i = 0; ; i++)
			{
				try
				{
					return Http.GetAsync("http://127.0.0.1:8888" + path).Result;
				}
				catch (AggregateException) when (i < 100)
				{
					Thread.Sleep(100);
				}
			}
		}

		public void Dispose()
		{
			// Kills every dSCRmaster on the machine, including copies started through sh, then
			// gives each started process 10 s before killing its whole tree.
			foreach (Process process in Process.GetProcessesByName("dSCRmaster"))
				process.Kill();
			foreach (Process process in started)
			{
				if (!process.WaitForExit(10000))
					process.Kill(true);
			}
		}

		[Fact]
		public async Task WithoutBoardEveryRequestGetsTheNoDevicePage()
		{
			Start(Master);
			HttpResponseMessage response = Get("/");
			Assert.Equal(404, (int)response.StatusCode);
			Assert.Contains("No valid device found", await response.Content.ReadAsStringAsync());
		}

		[Fact]
		public void SecondCopyEndsTheFirst()
		{
			Process first = Start(Master);
			// Waits until the first copy answers, so the second starts against a listening one.
			Get("/");
			Start(Master);
			Assert.True(first.WaitForExit(10000));
		}

		[Fact]
		public void WithoutSerialTrafficItEndsAfterAMinute()
		{
			Process master = Start(Master);
			// Alive at 55 s but gone by 75 s: the timeout falls inside that window.
			Assert.False(master.WaitForExit(55000));
			Assert.True(master.WaitForExit(20000));
			// The untimed WaitForExit also waits for the redirected output to drain before Output
			// is read.
			master.WaitForExit();
			Assert.Equal(1, master.ExitCode);
			Assert.Contains("Browser closed", Output);
		}

		[Fact]
		public async Task GetReachesTheBoardAndItsDataIsAcked()
		{
			StartPlugged();
			Assert.Contains("GET /relay/path?x=1,", await Get("/relay/path?x=1").Content.ReadAsStringAsync());
			WaitFor("board: got 05 ack");
		}

		[Fact]
		public void PortThatFailsToOpenIsTriedAgain()
		{
			// The board's port is listed, but for its first 3 seconds it points at /dev/null, which no serial port opens
			StartPlugged("sh -c \"board=$(readlink /dev/ttyACM0); ln -sfn /dev/null /dev/ttyACM0; " + Master + " & sleep 3; ln -sfn $board /dev/ttyACM0; wait\"");
			Assert.True(Get("/").IsSuccessStatusCode);
		}

		[Fact]
		public async Task ConnectionLeftOpenKeepsItsIdWhenTheCounterWraps()
		{
			StartPlugged();
			using TcpClient idle = new TcpClient("127.0.0.1", 8888);
			// The idle connection stays open through 90 requests, and each must return its own
			// path within 10 s.
			for (int i = 0; i < 90; i++)
				Assert.Contains("GET /" + i + ",", await Http.GetStringAsync("http://127.0.0.1:8888/" + i).WaitAsync(TimeSpan.FromSeconds(10)));
		}

		[Fact]
		public async Task PostBodyOfSeveralChunksReachesTheBoardWhole()
		{
			StartPlugged();
			HttpResponseMessage response = await Http.PostAsync("http://127.0.0.1:8888/form", new StringContent(new string('x', 1600)));
			Assert.Contains("POST /form, 1600 bytes of body", await response.Content.ReadAsStringAsync());
		}

		[Fact]
		public void BrowserClosingBeforeItSendsMakesTheProgramSendClose()
		{
			StartPlugged();
			// Connects and closes without sending a byte.
			new TcpClient("127.0.0.1", 8888).Close();
			WaitFor("board: got 03 close");
		}

		[Fact]
		public void EncodingAvoidsFrameBytesAndDecodesBackAndCrcIsCrc16()
		{
			Type program = Assembly.Load("dSCRmaster").GetType("SimpleWebServer.Program");
			MethodInfo encode = program.GetMethod("Encode45b", BindingFlags.NonPublic | BindingFlags.Static);
			MethodInfo decode = program.GetMethod("Decode4b5", BindingFlags.NonPublic | BindingFlags.Static);
			// Holds each byte the encoded form must avoid, plus bytes with the top bit set; every
			// prefix length from 1 to 9 is tried.
			byte[] sample = { 0x84, 0x1B, 0x0A, 0x97, 0x0D, 0x04, 0x17, 0x9B, 0xFF };
			for (int length = 1; length <= sample.Length; length++)
			{
				byte[] input = sample.Take(length).ToArray();
				byte[] data = (byte[])encode.Invoke(null, new object[] { input });
				Assert.DoesNotContain(data, b => b == 0x04 || b == 0x0A || b == 0x0D || b == 0x17 || b > 0x7F);
				// Decode4b5 returns the decoded length, and the next check shows it rewrites the
				// buffer in place.
				Assert.Equal(length, decode.Invoke(null, new object[] { data, data.Length }));
				Assert.Equal(input, data.Take(length));
			}
			object crc = program.GetField("crc", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			// "123456789" is the customary CRC check input; its result is compared with the given
			// value.
			Assert.Equal(0x4B37, crc.GetType().GetMethod("crc16").Invoke(crc, new object[] { Encoding.ASCII.GetBytes("123456789") }));
		}
	}
}
