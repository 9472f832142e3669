/*
 * Checks what a whole host run does around each test step: presetting the scope, configuring
 * triggers, thresholds and sources, reporting the setup and logging lifecycle events. The plans
 * extend the shared base plan with "set" lines, and the "OK" answer satisfies the prompt the run
 * puts to the user. A helper reads the run log's ET lines to show how much each test reuses from
 * the test before it, and a last test checks that reused acquisitions digitize again without
 * restarting the DUT.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static FBDIMM.Tests.Data;

namespace FBDIMM.Tests
{
	// Job 6: the run lifecycle, PreRun / PreTrial / PreTest / PostTest, as the host runs a plan.
	public class RunTests
	{
		private const string VDiffPp = "CustVDiffPpTest iSwing=REGULAR iDeemphasisLevel=dB3_5";

		[Fact]
		public void ARunPresetsConfiguresMeasuresReportsAndLogs()
		{
			// XmtRegularSwingTriggerLevel=50 is in millivolts, giving the 0.05 V trigger level
			// checked below.
			HostRun run = HostRun.Start(Data.Plan + "set XmtRegularSwingTriggerLevel=50\ntest 20000 VDiffPp " + VDiffPp + " limit MeasVDiffPP_worst 0.6 1.2\n",
				Data.Scope + EyeLevels, "OK\n");
			Assert.Equal(0, run.ExitCode);
			Assert.Contains("Test 20000 VDiffPp (trial 1): PASS: MeasVDiffPP_worst = 0.7 within [0.6, 1.2]", run.Output);
			Assert.Contains("  MeasUI = 3.125E-10", run.Output);
			Assert.Contains("> :SYSTEM:PRESET", run.Transcript);
			Assert.Contains("> :FUNC2:SUBT CHAN1,CHAN3", run.Transcript);
			Assert.Contains("> :TRIG:LEV CHAN1,0.05", run.Transcript);
			Assert.Contains("  report: Speed: 3.22GHz\n  report: Pattern: 0x0002CD0D\n  report: Deembed: 0dB\n  report: Thresh: Middle +/- 40%\n  report: Depth : 128Kpts", run.Output);
			// The run log must hold, for test 20000 in this order, an ER line, an ET line that
			// reuses nothing (Aru NONE), an XT line and an XR line.
			Assert.Matches(new Regex("^ER: Tid 20000,.*\n(.*\n)*ET: Tid 20000,.*Aru NONE,(.*\n)*XT: Tid 20000,(.*\n)*XR: Tid 20000,", RegexOptions.Multiline), run.RunLog);
			// The default 40% gives thresholds of 0.36 V either side of 0, implying a 0.9 V
			// amplitude.
			Assert.Contains("> :MEAS:DEF THR,VOLT,0.36,0,-0.36,ALL", run.Transcript);

			// The thresholds lie the configured percentage of the amplitude either side of the middle.
			run = HostRun.Start(Data.Plan + "set MeasurementThresholdPercentage=5\ntest 20000 VDiffPp " + VDiffPp + "\n", Data.Scope + EyeLevels, "OK\n");
			// With 5%, the same 0.9 V amplitude gives 0.045 V.
			Assert.Contains("> :MEAS:DEF THR,VOLT,0.045,0,-0.045,ALL", run.Transcript);
			Assert.Contains("  report: Thresh: Middle +/- 5%", run.Output);
		}

		[Theory]
		[InlineData("1", "> :MEAS:VPP CHAN1", "CHAN1:PROB:EXT:GAIN")]
		[InlineData("4", "> :MEAS:VPP CHAN4", "CHAN4:PROB:EXT:GAIN")]
		[InlineData("6", "> :FUNC3:SUBT CHAN2,CHAN4", "> :MEAS:VPP FUNC3")]
		[InlineData("7", "> :FUNCtion1:ADD WMEM1, CHAN1", "> :WMEM1:XRANGE 500E-12")]
		public void TheSourceSettingChoosesProbeDirectConnectOrWaveformMemory(string strSource, string strExpected1, string strExpected2)
		{
			// Sources 1 and 4 measure one channel through a probe gain, 6 builds FUNC3 from
			// channels 2 and 4, and 7 adds a waveform memory to channel 1.
			HostRun run = HostRun.Start(Data.Plan + "set Source=" + strSource + "\ntest 20300 Idle CustVxIdleDiffTest\n",
				Data.Scope + Data.IdleResults, "OK\n");
			Assert.Contains("Test 20300 Idle (trial 1): PASS", run.Output);
			Assert.Contains(strExpected1, run.Transcript);
			Assert.Contains(strExpected2, run.Transcript);
		}

		[Fact]
		public void AMotherboardTriggersAtTheReceiverLevelAndReportsSsc()
		{
			// A plan without pchkEnableDutControl gets the defaults' False: a motherboard has no DUT console.
			HostRun run = HostRun.Start(Data.Plan.Replace("set pchkEnableDutControl=False\n", "") + "set Fixture=Motherboard\nset RcvTriggerLevel=20\nset XmtRegularSwingTriggerLevel=50\nset PromptPatternChange=False\n" +
				"test 30000 VDiffPp " + VDiffPp + "\n", Data.Scope + EyeLevels, "OK\n");
			// On a motherboard the trigger uses RcvTriggerLevel (20 mV gives 0.02 V) and never the
			// transmitter's 50 mV.
			Assert.DoesNotContain("Console", run.Output);
			Assert.Contains("Test 30000 VDiffPp (trial 1): PASS", run.Output);
			Assert.Contains("> :TRIG:LEV CHAN1,0.02", run.Transcript);
			Assert.DoesNotContain("CHAN1,0.05", run.Transcript);
			Assert.Contains("  report: Pattern: (disabled)", run.Output);
			Assert.Contains("  report: SSC: Off", run.Output);
		}

		// The reuse each test of this plan gets from the test before it, from the run log.
		private static string[] Reuse(params int[] anIds)
		{
			// One Idle test per id, in the order given, so each test's reuse depends on the id
			// just before it.
			string strPlan = Data.Plan + string.Concat(anIds.Select(n => "test " + n + " Idle CustVxIdleDiffTest\n"));
			HostRun run = HostRun.Start(strPlan, Data.Scope + Data.IdleResults, "OK\n");
			// Each ET line yields "id reuse", for example "400 SETUP".
			return Regex.Matches(run.RunLog, "^ET: Tid (\\d+),.*Aru (\\w+),", RegexOptions.Multiline).Cast<Match>()
				.Select(m => m.Groups[1].Value + " " + m.Groups[2].Value).ToArray();
		}

		[Fact]
		public void ReuseFollowsTheTestIdPairs()
		{
			// The first id of each pair reuses nothing and its partner reuses setup, acquisition
			// or measurement. An unrelated id in between, such as 1 after 400, starts again at
			// NONE.
			Assert.Equal(new[] { "300 NONE", "400 SETUP", "1 NONE", "500 ACQUISITION", "600 SETUP", "700 ACQUISITION", "750 SETUP",
				"800 ACQUISITION", "900 ACQUISITION", "905 ACQUISITION", "1100 ACQUISITION", "10305 NONE", "10405 SETUP",
				"12400 NONE", "12600 MEASUREMENT", "21900 NONE", "21930 ACQUISITION", "20300 NONE", "20700 ACQUISITION",
				"20005 NONE", "20600 ACQUISITION", "21405 ACQUISITION", "25020 NONE", "25120 ACQUISITION", "21005 NONE", "21105 ACQUISITION" },
				Reuse(300, 400, 1, 500, 600, 700, 750, 800, 900, 905, 1100, 10305, 10405, 12400, 12600, 21900, 21930, 20300, 20700,
					20005, 20600, 21405, 25020, 25120, 21005, 21105));
			Assert.Equal(new[] { "31410 NONE", "31440 ACQUISITION", "31525 NONE", "31625 ACQUISITION", "30810 NONE", "31010 MEASUREMENT",
				"30915 NONE", "31115 MEASUREMENT", "35005 NONE", "35105 ACQUISITION", "30105 NONE", "30205 ACQUISITION", "10200 NONE", "10500 ACQUISITION" },
				Reuse(31410, 31440, 31525, 31625, 30810, 31010, 30915, 31115, 35005, 35105, 30105, 30205, 10200, 10500));
		}

		[Fact]
		public void AReusedAcquisitionDigitizesAgainWithoutTheDut()
		{
			// Each query has four replies, two for each of the two tests.
			HostRun run = HostRun.Start(Data.Plan + "test 20300 VDiffPp " + VDiffPp + "\ntest 20700 VDiffPp " + VDiffPp + "\n",
				Data.Scope + ":MEAS:HIST:MAX? = 0.45 | -0.35 | 0.45 | -0.35\n:MEAS:HIST:MIN? = 0.35 | -0.45 | 0.35 | -0.45\n", "OK\n");
			Assert.Contains("Test 20700 VDiffPp (trial 1): PASS", run.Output);
			// The second test, which reuses the acquisition, still turns both channels on and
			// digitizes again.
			Assert.Contains("> :CHAN1:DISP ON\n> :CHAN3:DISP ON\n> :DIG CHAN1,CHAN3", run.Transcript.Replace("\r", ""));
			// IBIST is started only once across the two tests.
			Assert.Single(Regex.Matches(run.Output, "Start IBIST"));
		}
	}
}
