using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static FBDIMM.Tests.Data;

namespace FBDIMM.Tests
{
	// Jobs 7 and 8: DUT control (IBIST, electrical idle, SSC, the CTC failure path) and the signal
	// check of the first acquisition, as the host runs a plan.
	public class DutControlTests
	{

		/// <summary>
		/// Builds one plan line for a VDiffPp test with the given swing and a fixed 3.5 dB
		/// deemphasis, so callers vary only the ID and swing.
		/// </summary>
		private static string VDiffPp(int nId, string strSwing)
		{
			return "test " + nId + " VDiffPp CustVDiffPpTest iSwing=" + strSwing + " iDeemphasisLevel=dB3_5\n";
		}

		[Fact]
		public void IbistIsPromptedOnceAndItsRegisterWritesLogged()
		{
			// Both tests use the same swing and deemphasis, so one OK answer must cover the whole
			// run. The eye-level answers are listed twice so each test reads its own four levels.
			HostRun run = HostRun.Start(Data.Plan + VDiffPp(20000, "SMALL") + VDiffPp(20005, "SMALL"),
				Data.Scope + ":MEAS:HIST:MAX? = 0.45 | -0.35 | 0.45 | -0.35\n:MEAS:HIST:MIN? = 0.35 | -0.45 | 0.35 | -0.45\n", "OK\n");
			Assert.Single(Regex.Matches(run.Output, "Start IBIST with the following parameters:\n\nSwing size = small\nDeemphasis level = 3.5dB\nPattern = 0x0002CD0D"));
			// Order matters here. The two byte registers are written twice, once per test, then
			// the pattern goes out as a dword to two addresses. The regex takes each "DC: " line
			// without a trailing \r.
			Assert.Equal(new[] {
				"DC: LLWriteRegister(CTC.SLTTYP_TESTSLOTS,0xb0,1,0x54,AMBREGS.ACCFLGS_WRTBYTE,0x1b)",
				"DC: LLWriteRegister(CTC.SLTTYP_TESTSLOTS,0xb0,1,0x55,AMBREGS.ACCFLGS_WRTBYTE,0x1b)",
				"DC: LLWriteRegister(CTC.SLTTYP_TESTSLOTS,0xb0,1,0x54,AMBREGS.ACCFLGS_WRTBYTE,0x1b)",
				"DC: LLWriteRegister(CTC.SLTTYP_TESTSLOTS,0xb0,1,0x55,AMBREGS.ACCFLGS_WRTBYTE,0x1b)",
				"DC: LLWriteRegister(CTC.SLTTYP_TESTSLOTS,0xb0,6,0x88,AMBREGS.ACCFLGS_WRTDWORD,0x0002cd0d)",
				"DC: LLWriteRegister(CTC.SLTTYP_TESTSLOTS,0xb0,6,0xC8,AMBREGS.ACCFLGS_WRTDWORD,0x0002cd0d)" },
				Regex.Matches(run.RunLog, "^DC: .*?(?=\r?$)", RegexOptions.Multiline).Cast<Match>().Select(m => m.Value));
		}

		[Fact]
		public void ANewSwingAndDeemphasisWriteNewRegisterValues()
		{
			// Changing swing and deemphasis between tests brings a second IBIST prompt, so two OK
			// answers are queued. The logged byte values differ from the 0x1b seen with SMALL and
			// 3.5 dB.
			HostRun run = HostRun.Start(Data.Plan + VDiffPp(20000, "LARGE") + "test 20005 VDiffPp CustVDiffPpTest iSwing=REGULAR iDeemphasisLevel=dB9_5\n",
				Data.Scope + ":MEAS:HIST:MAX? = 0.45 | -0.35 | 0.45 | -0.35\n:MEAS:HIST:MIN? = 0.35 | -0.45 | 0.35 | -0.45\n", "OK\nOK\n");
			Assert.Equal(2, Regex.Matches(run.Output, "Start IBIST").Count);
			Assert.Contains("DC: LLWriteRegister(CTC.SLTTYP_TESTSLOTS,0xb0,1,0x54,AMBREGS.ACCFLGS_WRTBYTE,0x03)", run.RunLog);
			Assert.Contains("DC: LLWriteRegister(CTC.SLTTYP_TESTSLOTS,0xb0,1,0x55,AMBREGS.ACCFLGS_WRTBYTE,0x0f)", run.RunLog);
		}

		[Fact]
		public void ElectricalIdleResetsTheAmb()
		{
			// IdleResults gives a 0.01 V p-p link, which passes. The transcript holding no :TER?
			// shows the trigger check was skipped.
			HostRun run = HostRun.Start(Data.Plan + "test 20300 Idle CustVxIdleDiffTest\n", Data.Scope + IdleResults, "OK\n");
			Assert.Contains("[Ask] Configure DUT: Reset the AMB. [OK/Cancel]", run.Output);
			Assert.Contains("Test 20300 Idle (trial 1): PASS", run.Output);
			Assert.DoesNotContain(":TER?", run.Transcript);	// no signal check on an idle link
		}

		[Fact]
		public void AnsweringCancelToAPromptCancelsTheTest()
		{
			// A Cancel answer both fails the test and makes the run end with exit code 1.
			HostRun run = HostRun.Start(Data.Plan + "test 20300 Idle CustVxIdleDiffTest\n", Data.Scope + IdleResults, "Cancel\n");
			Assert.Contains("Test 20300 Idle (trial 1): FAIL: step cancelled", run.Output);
			Assert.Equal(1, run.ExitCode);
		}

		[Fact]
		public void AReferenceClockAsksForItsSscSetting()
		{
			// Later set lines override the plan's AMB data settings, turning it into a Motherboard
			// clock at 133 MHz. The frequency override matches that speed.
			string strPlan = Data.Plan + "set Fixture=Motherboard\nset SignalToMeasure=Clock\nset Speed=133MHz\ntest 10300 Freq CustClkFrequencyTest\n";
			string strScope = Data.Scope + ":MEAS:RES? = Frequency(1),133E6,132.9E6,133.1E6,133E6,1E4,100\n";
			HostRun run = HostRun.Start(strPlan, strScope, "OK\n");
			Assert.Contains("[Ask] Configuration change needed: Configure the reference clock with SSC = OFF [OK/Cancel]", run.Output);
			Assert.Contains("Test 10300 Freq (trial 1): PASS", run.Output);
			// The reported sample rate follows the scripted :ACQ:SRAT? answer of 40E9.
			Assert.Contains("  report: SampleRate: 40GSa/s", run.Output);

			run = HostRun.Start(strPlan, strScope, "Cancel\n");
			Assert.Contains("Test 10300 Freq (trial 1): FAIL: step cancelled", run.Output);
		}

		[Fact]
		public void AutomatedControlWithoutAConsoleFallsBackToPromptsOnIgnore()
		{
			// With automation on but no DUT console, Ignore falls back to prompts, and OK then
			// answers the reset prompt. Abort instead ends the run in PreRun.
			string strPlan = Data.Plan + "set pchkEnableDutControl=True\nset AutomateDutCommands=True\ntest 20300 Idle CustVxIdleDiffTest\n";
			HostRun run = HostRun.Start(strPlan, Data.Scope + IdleResults, "Ignore\nOK\n");
			Assert.Contains("[Ask] DUT Control Problem: Could not initialize DUT console.", run.Output);
			Assert.Contains("Restore the file:", run.Output);
			Assert.Contains("Reset the AMB.", run.Output);
			Assert.Contains("Test 20300 Idle (trial 1): PASS", run.Output);
			Assert.Contains("Dce False,Dac False", run.RunLog);

			run = HostRun.Start(strPlan, Data.Scope + IdleResults, "Abort\n");
			Assert.Contains("Run aborted: PreRun cancelled", run.Output);
			Assert.Equal(1, run.ExitCode);
		}

		[Fact]
		public void NoRealTriggersAsksRetryOrCancel()
		{
			string strPlan = Data.Plan + VDiffPp(20000, "REGULAR");
			// The trigger answers start with no real triggers and later report them. After one
			// Retry the message must have appeared only once.
			HostRun run = HostRun.Start(strPlan, Data.Scope + EyeLevels + ":TER? = 0 | 0 | 1\n:ATER? = 1 | 1 | 0\n", "OK\nRetry\n");
			Assert.Single(Regex.Matches(run.Output, "No real triggers detected on CHAN1"));
			Assert.Contains("Test 20000 VDiffPp (trial 1): PASS", run.Output);

			run = HostRun.Start(strPlan, Data.Scope + EyeLevels + ":TER? = 0\n:ATER? = 1\n", "OK\nCancel\n");
			Assert.Contains("Test 20000 VDiffPp (trial 1): FAIL: step cancelled", run.Output);
		}

		[Fact]
		public void OptimizedTriggerLevelComesFromTheChannelAverage()
		{
			// With OptimizeTriggerLevel set, each channel's average voltage becomes its trigger
			// level. So 0.012 and -0.011 appear in :TRIG:LEV.
			HostRun run = HostRun.Start(Data.Plan + "set OptimizeTriggerLevel=True\n" + VDiffPp(20000, "REGULAR"),
				Data.Scope + EyeLevels + ":MEAS:VAV? DISP,CHAN1 = 0.012\n:MEAS:VAV? DISP,CHAN3 = -0.011\n", "OK\n");
			Assert.Contains("> :TRIG:LEV CHAN1,0.012", run.Transcript);
			Assert.Contains("> :TRIG:LEV CHAN3,-0.011", run.Transcript);
			Assert.Contains("Test 20000 VDiffPp (trial 1): PASS", run.Output);
		}

		[Fact]
		public void AWrongSpeedAsksAbortRetryOrIgnore()
		{
			string strPlan = Data.Plan + VDiffPp(20000, "REGULAR");
			// A measured 2E9 Hz is reported as 4 Gbs against the 3.2Gbs selected, since the 1.6E9
			// Hz data signal stands for 3.2 Gb/s.
			string strSlow = Data.Scope + EyeLevels + ":MEAS:RES? = Frequency(1),2E9,2E9,2E9,2E9,0,100\n";
			HostRun run = HostRun.Start(strPlan, strSlow, "OK\nIgnore\nIgnore\n");
			Assert.Contains("Selected speed is 3.2Gbs\nMeasured speed on CHAN1 is: 4 Gbs", run.Output);
			Assert.Contains("Test 20000 VDiffPp (trial 1): PASS", run.Output);

			run = HostRun.Start(strPlan, strSlow, "OK\nAbort\n");
			Assert.Contains("Test 20000 VDiffPp (trial 1): FAIL: step cancelled", run.Output);

			// The first frequency answer is wrong and the second is right, so one Retry clears the
			// speed question.
			run = HostRun.Start(strPlan, Data.Scope + EyeLevels + ":MEAS:RES? = Frequency(1),2E9,2E9,2E9,2E9,0,100 | Frequency(1),1.6E9,1.6E9,1.6E9,1.6E9,0,100\n", "OK\nRetry\n");
			Assert.Single(Regex.Matches(run.Output, "Measured speed on CHAN1"));
			Assert.Contains("Test 20000 VDiffPp (trial 1): PASS", run.Output);

			// With speed checking off, no question is asked and the wrong speed is only reported.
			run = HostRun.Start(strPlan + "set pchkVerifySpeed=False\n", strSlow, "OK\n");
			Assert.DoesNotContain("Measured speed", run.Output);
			Assert.Contains("  report: Speed: 4.00GHz", run.Output);
		}
	}
}
