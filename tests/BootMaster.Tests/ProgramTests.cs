using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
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
		static HttpClient Http = new HttpClient();
		List<Process> started = new List<Process>();
		StringBuilder output = new StringBuilder();

		Process Start(string fileName, string arguments = "")
		{
			ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
			info.Environment["BROWSER"] = "true";
			info.RedirectStandardOutput = true;
			Process process = Process.Start(info);
			process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
			process.BeginOutputReadLine();
			started.Add(process);
			return process;
		}

		string Output
		{
			get { lock (output) return output.ToString(); }
		}

		// Retried while the program's listener is not up yet
		static HttpResponseMessage Get(string path)
		{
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
			Get("/");
			Start(Master);
			Assert.True(first.WaitForExit(10000));
		}

		[Fact]
		public void WithoutSerialTrafficItEndsAfterAMinute()
		{
			Process master = Start(Master);
			Assert.False(master.WaitForExit(55000));
			Assert.True(master.WaitForExit(20000));
			master.WaitForExit();
			Assert.Equal(1, master.ExitCode);
			Assert.Contains("Browser closed", Output);
		}
	}
}
