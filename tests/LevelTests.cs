/*
 * Checks the level, eye, common-mode, idle, single-ended, mask and clock-level tests by running
 * the host on short plans with canned scope replies. Each test gives a plan line with its settings
 * and limit, then asserts the measured variables and verdict in the output and the commands in the
 * transcript. Several tests run a second or third time with a changed plan to reach a failure
 * branch or another speed. The expected "worst" value is the reading nearest to its limits or
 * outside them.
 */
using Xunit;
using static FBDIMM.Tests.Data;

namespace FBDIMM.Tests
{
	// Jobs 9-31, first half: eye, level and mask tests, each from its step as the host runs it.
	public class LevelTests
	{
		/// <summary>
		/// The ":MEAS:RES?" reply for a clock run, carrying a 133 MHz frequency for the signal
		/// check.
		/// </summary>
		private const string ClockScope = ":MEAS:RES? = Frequency(1),133E6,132.9E6,133.1E6,133E6,1E4,100\n";

		// ":MEASure:RESults?" holding the frequency of the signal check and one measurement.
		private static string Results(string strName, double nCurrent, double nMin, double nMax, double nMean, double nStd, double nCount)
		{
			// The frequency comes first in the reply, ahead of the measurement under test.
			return ":MEAS:RES? = " + Freq + "," + Data.Results(strName, nCurrent, nMin, nMax, nMean, nStd, nCount) + "\n";
		}

		[Fact]
		public void VDiffPpTakesTheWorstOfTheFourEyeLevels()
		{
			// Each query has two replies separated by " | ", given in turn. The expected max 0.92
			// and min 0.72 are twice the largest (0.46) and smallest (0.36) level magnitude of the
			// four.
			string strLevels = ":MEAS:HIST:MAX? = 0.46 | -0.36\n:MEAS:HIST:MIN? = 0.38 | -0.44\n";
			HostRun run = Run("test 20000 VDiffPp CustVDiffPpTest" + Swing + " limit MeasVDiffPP_worst 0.6 1.2", strLevels);
			Assert.Contains("Test 20000 VDiffPp (trial 1): PASS: MeasVDiffPP_worst = 0.72", run.Output);
			Assert.Contains("  MeasVDiffPP_max = 0.92\n  MeasVDiffPP_min = 0.72\n", run.Output);
			Assert.Contains("> :HISTogram:MODE WAVeform;:HISTogram:AXIS VERTical", run.Transcript);

			// Against [0.6, 1.2] the worst was the min, 0.72, which is 0.12 from its bound while
			// 0.92 is 0.28 from its bound; against [0.5, 0.9] the max, 0.92, lies outside, so it
			// becomes the worst and fails.
			run = Run("test 20000 VDiffPp CustVDiffPpTest" + Swing + " limit MeasVDiffPP_worst 0.5 0.9", strLevels);
			Assert.Contains("FAIL: MeasVDiffPP_worst = 0.92 within [0.5, 0.9] is false", run.Output);
		}

		[Fact]
		public void AnUnknownSwingNameFailsOnlyThatTest()
		{
			// A bad parameter fails only the test it is on; the next test in the plan still runs
			// and passes.
			HostRun run = Run("test 20000 VDiffPp CustVDiffPpTest iSwing=HUGE iDeemphasisLevel=dB3_5\ntest 20005 Idle CustVxIdleDiffTest",
				":MEAS:RES? = " + Data.Results("V p-p(FUNC2)", 0.01, 0.009, 0.011, 0.01, 0.001, 50) + "\n");
			Assert.Contains("[INTERNAL_ERROR_LEVEL] Unknown Swing parameter: HUGE", run.Output);
			Assert.Contains("Test 20000 VDiffPp (trial 1): FAIL: step failed", run.Output);
			Assert.Contains("Test 20005 Idle (trial 1): PASS", run.Output);
		}

		[Fact]
		public void TTxEyeMinMeasuresTheEyeOpening()
		{
			// The second reply of each query is a time. The eye width 2.7E-10 is the span from
			// -1.3E-10 to 1.4E-10.
			HostRun run = Run("test 20005 TTxEye CustTTxEyeMinTest" + Swing,
				":MEAS:HIST:MIN? = 0.36 | 1.4E-10\n:MEAS:HIST:MAX? = -0.34 | -1.3E-10\n");
			Assert.Contains("  MeasVDiffPP_min = 0.68\n  MeasTTxEye_min = 2.7E-10\n", run.Output);
			Assert.Contains("> :HISTogram:WINDow:X1Position -60;:HISTogram:WINDow:X2Position -40", run.Transcript);
		}

		[Fact]
		public void VTxDeTakesTheWorstDeemphasisAndShowsItInContext()
		{
			// Against [-4.5, -2.5] the worst is the max, -2.7, which is 0.2 from the upper bound,
			// while the min, -3.6, is 0.9 from the lower one.
			HostRun run = Run("test 20100 VTxDe CustVTxDeTest" + Swing + " limit MeasVTxDe_worst -4.5 -2.5",
				Results("Deemphasis(FUNC2)", -3.5, -3.6, -2.7, -3.4, 0.1, 1000));
			Assert.Contains("PASS: MeasVTxDe_worst = -2.7", run.Output);
			Assert.Contains("> :MEAS:DEEMPHASIS FUNC2", run.Transcript);
			Assert.Contains("> :MEASure:CLOCk:METHod SOPLL,3.2E+09,11E+06,0.54", run.Transcript);
			Assert.Contains("> :SYSTem:DSP 'Worst case: MAX of MEAS1'", run.Transcript);
			Assert.Contains("> :MEAS:CLOCK ON,FUNC2", run.Transcript);
		}

		[Fact]
		public void VcmMeasuresTheCommonModeOfADirectConnection()
		{
			// The six statistics of the reply map in order to current, min, max, mean, std and
			// count.
			HostRun run = Run("test 20200 Vcm CustVcmTest" + Swing, Results("DCVrms(FUNC2)", 0.9, 0.88, 0.92, 0.9, 0.01, 200));
			Assert.Contains("  MeasVCM_current = 0.9\n  MeasVCM_min = 0.88\n  MeasVCM_max = 0.92\n  MeasVCM_mean = 0.9\n  MeasVCM_std = 0.01\n  MeasVCM_count = 200\n", run.Output);
			Assert.Contains("> :FUNC2:COMM CHAN1,CHAN3", run.Transcript);
			Assert.Contains("Pattern = 0x00AAAAAA", run.Output);

			// Setting Source=2 makes the run measure through a differential probe, which cannot
			// give common mode, so the step fails.
			run = Run("test 20200 Vcm CustVcmTest" + Swing, "", Data.Plan + "set Source=2\n");
			Assert.Contains("[Failure] Cannot perform common mode test using diff probe. Please connect both channels directly.", run.Output);
			Assert.Contains("Test 20200 Vcm (trial 1): FAIL: step failed", run.Output);
		}

		[Fact]
		public void VcmAcRunsOnDataAndOnClocks()
		{
			HostRun run = Run("test 20205 VcmAc CustVcmAcTest" + Swing, Results("ACVrms(FUNC2)", 0.02, 0.01, 0.03, 0.02, 0.005, 200));
			Assert.Contains("  MeasVCMAC_max = 0.03\n", run.Output);
			Assert.Contains("> :MEAS:VRMS DISP,AC,FUNC2", run.Transcript);

			// A clock run needs the frequency ahead of the AC measurement in the same reply.
			string strClock = ":MEAS:RES? = Frequency(1),133E6,132.9E6,133.1E6,133E6,1E4,100,ACVrms(FUNC2),0.02,0.01,0.03,0.02,0.005,200\n";
			// A clean clock passes with no question put to the user; a reference clock on a
			// motherboard prints an instruction about SSC instead.
			run = Run("test 1 VcmAc CustVcmAcTest iSignal=CLEAN_CLOCK", strClock, ClockPlan);
			Assert.Contains("Test 1 VcmAc (trial 1): PASS", run.Output);
			Assert.DoesNotContain("[Ask]", run.Output);
			run = Run("test 10000 VcmAc CustVcmAcTest iSignal=REF_CLOCK", strClock, ClockPlan + "set Fixture=Motherboard\n");
			Assert.Contains("Configure the reference clock with SSC = OFF", run.Output);
			Assert.Contains("Test 10000 VcmAc (trial 1): PASS", run.Output);
		}

		[Fact]
		public void IdleTestsMeasureEachHalfOfTheIdleLink()
		{
			// Three tests share one reply text, each taking the next " | " part: a channel
			// maximum, a channel average and a differential peak-to-peak.
			HostRun run = Run("test 20300 IdleSe CustVxIdleSeTest iSignalHalf=POSITIVE\ntest 20305 IdleSeDc CustVxIdleSeDcTest iSignalHalf=NEGATIVE\ntest 20350 IdleDiff CustVxIdleDiffTest",
				":MEAS:RES? = V max(1),0.02,0.01,0.03,0.02,0.005,50 | V avg(3),0.9,0.89,0.91,0.9,0.004,50 | V p-p(FUNC2),0.01,0.009,0.011,0.01,0.001,50\n");
			Assert.Contains("  MeasVtxIdleSe_max = 0.03\n", run.Output);
			Assert.Contains("> :MEAS:VMAX CHAN1", run.Transcript);
			Assert.Contains("  MeasVtxIdleSeDc_mean = 0.9\n", run.Output);
			Assert.Contains("> :MEAS:VAV DISP,CHAN3", run.Transcript);
			Assert.Contains("  MeasVtxIdleDiff_current = 0.01\n", run.Output);
			Assert.Contains("> :MEAS:VPP FUNC2", run.Transcript);
			Assert.Contains("Test 20350 IdleDiff (trial 1): PASS", run.Output);
		}

		[Fact]
		public void VxSeMeasuresTheChosenSingleEndedChannel()
		{
			HostRun run = Run("test 20400 VxSe CustVxSeTest iSignalHalf=NEGATIVE" + Swing, Results("V p-p(3)", 0.45, 0.44, 0.46, 0.45, 0.004, 80));
			Assert.Contains("  MeasVxSe_min = 0.44\n", run.Output);
			Assert.Contains("> :MEAS:VPP CHAN3", run.Transcript);
		}

		[Fact]
		public void MaskTestLoadsTheAuthoritysMaskAndCountsFailures()
		{
			// With the default 3.2 Gb/s the unit interval is 312.5 ps, so the mask starts at minus
			// half a UI (-156.25E-12) and spans one UI (312.5E-12).
			HostRun run = Run("test 21200 Mask CustMaskTest iTxRx=TX iBitType=TRANSITION" + Swing + " limit MaskFailures 0 0",
				":MTES:COUN:FAIL? TOTAL = 0\n:MTES:COUN:WAV? = 500\n");
			Assert.Contains("Test 21200 Mask (trial 1): PASS: MaskFailures = 0", run.Output);
			Assert.Contains("  MaskWaveforms = 500\n  report: Authority: SIGTEST", run.Output);
			Assert.Contains("/masks/FBD_SIGTEST_TX_REGULAR_3.5dB_TRANSITION.msk'", run.Transcript);
			Assert.Contains("> :MTES:SCAL:X1 -156.25E-12\n> :MTES:SCAL:XDEL 312.5E-12", run.Transcript.Replace("\r", ""));
			Assert.Contains("> :MTES:FOLD:BITS TRANSITION", run.Transcript);
			Assert.Contains("> :CHAN1:PROB:EXT:GAIN 0,DEC", run.Transcript);

			// At 4.8 Gb/s the UI is 1/4.8E9 = 2.0833E-10 s, so X1 becomes -104.17E-12. The JEDEC
			// receiver mask file carries neither the swing nor the bit type in its name.
			run = Run("test 21300 Mask CustMaskTest iTxRx=RX iBitType=DEEMPHASIS" + Swing, ":MTES:COUN:FAIL? TOTAL = 3\n:MTES:COUN:WAV? = 500\n",
				Data.Plan + "set Authority=JEDEC\nset Speed=4.8Gb/s\nset pchkVerifySpeed=False\n");
			Assert.Contains("/masks/FBD_JEDEC_RX.msk'", run.Transcript);
			Assert.Contains("> :MTES:SCAL:X1 -104.17E-12", run.Transcript);
			Assert.Contains("  MaskFailures = 3\n", run.Output);
			Assert.Contains("  MeasUI = 2.0833333333333334E-10\n", run.Output);

			// At 4.0 Gb/s the UI is 250 ps, giving X1 -125E-12 and XDEL 250E-12.
			run = Run("test 21200 Mask CustMaskTest iTxRx=TX iBitType=TRANSITION" + Swing, ":MTES:COUN:FAIL? TOTAL = 0\n:MTES:COUN:WAV? = 500\n",
				Data.Plan + "set Speed=4.0Gb/s\nset pchkVerifySpeed=False\n");
			Assert.Contains("> :MTES:SCAL:X1 -125E-12\n> :MTES:SCAL:XDEL 250E-12", run.Transcript.Replace("\r", ""));
		}

		[Fact]
		public void ClockHighAndLowLevelsOfReferenceAndCleanClocks()
		{
			// A reference clock on a motherboard reports its level statistics without a limit; a
			// clean clock with a limit also gets a worst value.
			string strLevels = ":MEAS:HIST:MIN? = 0.3 | -0.42\n:MEAS:HIST:MAX? = 0.41 | -0.31\n";
			HostRun run = Run("test 10600 High CustClkDiffVHighLowTest iSignal=REF_CLOCK iHighLow=HIGH", ClockScope + strLevels, ClockPlan + "set Fixture=Motherboard\n");
			Assert.Contains("  MeasClkDiffHigh_min = 0.3\n", run.Output);
			run = Run("test 10700 Low CustClkDiffVHighLowTest iSignal=REF_CLOCK iHighLow=LOW", ClockScope + ":MEAS:HIST:MAX? = -0.31\n", ClockPlan + "set Fixture=Motherboard\n");
			Assert.Contains("  MeasClkDiffLow_max = -0.31\n", run.Output);

			// Against [0.15, 0.45] the worst high is 0.41, which is 0.04 from the top, while 0.3
			// is 0.15 from the bottom.
			run = Run("test 600 High CustClkDiffVHighLowTest iSignal=CLEAN_CLOCK iHighLow=HIGH limit MeasClkDiffHigh_worst 0.15 0.45", ClockScope + strLevels, ClockPlan);
			Assert.Contains("PASS: MeasClkDiffHigh_worst = 0.41", run.Output);
			// Against [-0.45, -0.15] the worst low is -0.42, which is 0.03 from the bottom, while
			// -0.31 is 0.16 from the top.
			run = Run("test 700 Low CustClkDiffVHighLowTest iSignal=CLEAN_CLOCK iHighLow=LOW limit MeasClkDiffLow_worst -0.45 -0.15", ClockScope + ":MEAS:HIST:MAX? = -0.31\n:MEAS:HIST:MIN? = -0.42\n", ClockPlan);
			Assert.Contains("PASS: MeasClkDiffLow_worst = -0.42", run.Output);
		}

		[Fact]
		public void ClockSingleEndedMaximumNeedsBothChannels()
		{
			// The single-ended maximum follows the frequency in the same ":MEAS:RES?" reply.
			string strScope = ":MEAS:RES? = Frequency(1),133E6,132.9E6,133.1E6,133E6,1E4,100,V max(1),0.8,0.79,0.82,0.8,0.01,90\n";
			HostRun run = Run("test 800 SeMax CustClkSeVMinMaxTest iSignalHalf=POSITIVE iMinMax=MAX", strScope, ClockPlan);
			Assert.Contains("  MeasClkSeV_max = 0.82\n", run.Output);
			Assert.Contains("> :MEASure:VMAX CHAN1", run.Transcript);

			// With Source=3 the run is set up for a differential probe, which has no single
			// channel to measure.
			run = Run("test 800 SeMax CustClkSeVMinMaxTest iSignalHalf=POSITIVE iMinMax=MAX", strScope, ClockPlan + "set Source=3\n");
			Assert.Contains("Cannot perform single-ended test using diff probe.", run.Output);
		}
	}
}
