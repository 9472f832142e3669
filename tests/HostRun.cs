/*
 * Runs the host as a separate process for one test: writes the plan and scope response texts into
 * a fresh temporary folder, starts AteHost.exe under mono in that folder with the answers on
 * standard input, and waits for it to finish. Its combined standard output and error, its exit
 * code, and the transcript and run log it leaves in the report folder are then kept on the
 * returned object for assertions.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace FBDIMM.Tests
{
	// One run of the host stand-in (AteHost.exe under Mono) on a plan and a scope response file.
	public class HostRun
	{
		public string Output;
		public string Transcript;
		public string RunLog;
		public string ReportDir;
		public int ExitCode;

		public static string AppDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

		public static HostRun Start(string strPlan, string strScope, string strAnswers = "", string strReportDir = null)
		{
			// A new GUID per run gives each run its own folder, so runs cannot read each other's
			// plan, scope or report files.
			string strDir = Path.Combine(Path.GetTempPath(), "fbdimm-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(strDir);
			File.WriteAllText(Path.Combine(strDir, "plan.txt"), strPlan);
			File.WriteAllText(Path.Combine(strDir, "scope.txt"), strScope);
			HostRun run = new HostRun();
			run.ReportDir = strReportDir ?? Path.Combine(strDir, "report");

			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDir, "AteHost.exe") + "\" --plan plan.txt --scope scope.txt --report \"" + run.ReportDir + "\"");
			info.WorkingDirectory = strDir;
			info.UseShellExecute = false;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			using (Process process = Process.Start(info))
			{
				System.Text.StringBuilder output = new System.Text.StringBuilder();
				// Output and error lines arrive on separate threads, so the shared builder is
				// locked; a null line marks the end of a stream.
				DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) lock (output) output.Append(e.Data + "\n"); };
				process.OutputDataReceived += collect;
				process.ErrorDataReceived += collect;
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
				// Closing standard input after the answers lets the host reach the end of input
				// instead of blocking on an open pipe.
				process.StandardInput.Write(strAnswers);
				process.StandardInput.Close();
				if (!process.WaitForExit(120000))
					process.Kill();	// a run waiting on a question it has no answer for
				// The wait without a timeout also waits for the redirected output to drain, so the
				// text read next is complete even after a kill.
				process.WaitForExit();
				run.Output = output.ToString();
				run.ExitCode = process.ExitCode;
			}
			// A missing report file reads as empty, so an assertion on it fails by its content
			// rather than by an exception.
			run.Transcript = Read(Path.Combine(run.ReportDir, "ScopeTranscript.txt"));
			run.RunLog = Read(Path.Combine(run.ReportDir, "RunLog.txt"));
			return run;
		}

		private static string Read(string strFile)
		{
			return File.Exists(strFile) ? File.ReadAllText(strFile) : "";
		}

		public override string ToString()
		{
			return Output;
		}
	}
}
