using System;
using System.IO;
using AutomatedTestEngine;
using Xunit;

namespace FBDIMM.Tests
{
	// Plans and scope responses the tests build on; later scope lines override earlier ones.
	public static class Data
	{
		// An AMB with a direct connection (CHAN1 - CHAN3 in FUNC2) at 3.2 Gb/s, DUT commands by prompt.
		public const string Plan =
			"version 1.60\nset Fixture=AMB\nset SignalToMeasure=Data\nset Speed=3.2Gb/s\nset Source=5\nset pchkEnableDutControl=False\n";

		// A deep-memory scope seeing real triggers and a 1.6 GHz (3.2 Gb/s 1010) signal of +/-0.45 V.
		public const string Scope =
			":ACQ:POIN? = 128000 | 8000000\n:ACQ:SRAT? = 40E9\n:WAV:POIN? = 128000\n:TER? = 1\n:ATER? = 0\n" +
			":MEAS:VMAX? = 0.45\n:MEAS:VMIN? = -0.45\n:MEAS:RES? = Frequency(1),1.6E9,1.59E9,1.61E9,1.6E9,1E6,100\n";

		// The signal check's frequency of that signal, a swing for data steps, and the same for a clean 133 MHz clock.
		public const string Freq = "Frequency(1),1.6E9,1.59E9,1.61E9,1.6E9,1E6,100";
		public const string Swing = " iSwing=REGULAR iDeemphasisLevel=dB3_5";
		public const string ClockPlan = "version 1.60\nset Fixture=AMB\nset SignalToMeasure=Clock\nset Speed=133MHz\nset Source=5\n";
		public const string ClockFreq = "Frequency(1),133E6,132.9E6,133.1E6,133E6,1E4,100";

		// A run of the plan's settings and these tests on the scope with these extra responses.
		public static HostRun Run(string strTests, string strScope, string strPlan = Plan, string strAnswers = "OK\n")
		{
			// The extra scope lines come after Data.Scope, so any entry they repeat replaces the
			// earlier one. strAnswers holds one line per prompt, taken in order.
			return HostRun.Start(strPlan + strTests + "\n", Scope + strScope, strAnswers);
		}

		// The eye levels a VDiffPp step reads (POS_0 / NEG_0 maxima, then minima), and an idle link's p-p.
		public const string EyeLevels = ":MEAS:HIST:MAX? = 0.45 | -0.35\n:MEAS:HIST:MIN? = 0.35 | -0.45\n";
		public const string IdleResults = ":MEAS:RES? = V p-p(1),0.01,0.009,0.011,0.01,0.001,50\n";

		// The answer of ":MEASure:RESults?" for one measurement.
		public static string Results(string strName, double nCurrent, double nMin, double nMax, double nMean, double nStd, double nCount)
		{
			return strName + "," + nCurrent + "," + nMin + "," + nMax + "," + nMean + "," + nStd + "," + nCount;
		}
	}

	// The host stand-in made in this test process, for the Set Up tab and the app's own types.
	public static class InProcess
	{
		private static Host s_Host;

		public static Host Host
		{
			get
			{
				if (s_Host == null)
				{
					// A fresh folder per test process, so concurrent test runs never share
					// response files.
					string strDir = Path.Combine(Path.GetTempPath(), "fbdimm-inproc-" + Guid.NewGuid().ToString("N"));
					Directory.CreateDirectory(strDir);
					File.WriteAllText(Path.Combine(strDir, "scope.txt"), Data.Scope);
					s_Host = new Host(Path.Combine(strDir, "scope.txt"), Path.Combine(strDir, "report"));
				}
				return s_Host;
			}
		}
	}

	/// <summary>
	/// Tests in this collection share InProcess.Host and static singletons, so xUnit runs the
	/// collection without parallelization.
	/// </summary>
	[CollectionDefinition("in-process", DisableParallelization = true)]
	public class InProcessCollection
	{
	}
}
