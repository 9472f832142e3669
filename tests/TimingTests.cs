/*
 * Checks the edge, edge-rate, crossing, duty, frequency, jitter and SSC tests by running the host
 * on short plans with canned scope replies. Small helpers read a reported variable back as a
 * number and count commands in the transcript, so assertions can check derived values and how
 * often the scope was queried. The expected numbers are traced from the canned replies, and
 * "worst" is the reading nearest to, or outside, its limits. The SSC tests also run SigTest,
 * either the SigTest.exe next to the tests or a shell script standing in for it, on a template
 * written to a temporary file.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static FBDIMM.Tests.Data;

namespace FBDIMM.Tests
{
	// Jobs 9-31, second half: edge, timing, jitter and SSC tests, each from its step as the host runs it.
	public class TimingTests
	{
		private const string Edges = ",Rise time(FUNC2),6E-11,5E-11,7E-11,6E-11,5E-12,500,Fall time(FUNC2),7E-11,6E-11,8E-11,7E-11,5E-12,500";

		/// <summary>
		/// Reads the value from a "  name = value" output line. It fails with the whole output when
		/// the name is missing and parses with the invariant culture, so "5E-11" reads the same on
		/// every system.
		/// </summary>
		private static double Var(HostRun run, string strName)
		{
			Match match = Regex.Match(run.Output, "^  " + strName + " = (\\S+)$", RegexOptions.Multiline);
			Assert.True(match.Success, strName + " not set in:\n" + run.Output);
			return double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
		}

		private static int Count(string strText, string strPart)
		{
			// The part is escaped, so it is counted as literal text and not as a pattern.
			return Regex.Matches(strText, Regex.Escape(strPart)).Count;
		}

		[Fact]
		public void TEdgeMeasuresBetweenTwentyAndEightyPercent()
		{
			// The top 0.4 and base -0.4 give a 0.8 V amplitude, so the 20% and 80% thresholds are
			// -0.4 + 0.16 = -0.24 and -0.4 + 0.64 = 0.24. Against [4E-11, 1E-10] the worst is the
			// min, 5E-11, which is 1E-11 from the bound, while the max, 7E-11, is 3E-11 from its
			// bound.
			HostRun run = Run("test 20500 TEdge CustTEdgeTest iEdge=Ris" + Swing + " limit MeasTEdge_worst 4E-11 1E-10",
				":MEAS:VTOP? = 0.4\n:MEAS:VBAS? = -0.4\n:MEAS:RES? = " + Freq + Edges + "\n");
			Assert.Contains("PASS: MeasTEdge_worst = 5E-11", run.Output);
			Assert.Equal(6E-11, Var(run, "MeasTEdge_mean"));
			Assert.Contains("> :MEAS:DEF THR,VOLT,0.24,0,-0.24,ALL\n> :MEAS:JITT:STAT ON", run.Transcript.Replace("\r", ""));
			Assert.Contains("> :MEAS:Ris FUNC2", run.Transcript);
			Assert.Contains("  report: Thresh: 80%,20%", run.Output);
		}

		[Fact]
		public void TEdgeMismatchUsesCachedMeansAndMeasuresMissingOnes()
		{
			string strScope = ":MEAS:VTOP? = 0.4\n:MEAS:VBAS? = -0.4\n:MEAS:RES? = " + Freq + Edges + "\n";
			string strMismatch = "test 20610 Mismatch CustTEdgeMismatchTest" + Swing;
			// After the rise and fall tests, the mismatch uses their cached means, so each edge is
			// measured once; 7E-11 minus 6E-11 gives 1E-11.
			HostRun run = Run("test 20500 Rise CustTEdgeTest iEdge=Ris" + Swing + "\ntest 20600 Fall CustTEdgeTest iEdge=Fall" + Swing + "\n" + strMismatch, strScope);
			Assert.Equal(1, Count(run.Transcript, ":MEAS:Ris FUNC2"));
			Assert.Equal(1, Count(run.Transcript, ":MEAS:Fall FUNC2"));
			Assert.Equal(1E-11, Var(run, "MeasTEdge_mismatch"), 15);

			// Run alone, the mismatch measures both edges itself.
			run = Run(strMismatch, strScope);
			Assert.Equal(1, Count(run.Transcript.Replace("\r", ""), "> :DIG\n"));	// the fall time from the rise time's acquisition
			Assert.Equal(6E-11, Var(run, "MeasTEdge_risemean"));
			Assert.Equal(7E-11, Var(run, "MeasTEdge_fallmean"));
			Assert.Equal(1, Count(run.Transcript, ":MEAS:Ris FUNC2"));
			Assert.Equal(1, Count(run.Transcript, ":MEAS:Fall FUNC2"));

			// Each trial starts with empty caches.
			run = Run("trials 2\ntest 20600 Fall CustTEdgeTest iEdge=Fall" + Swing + "\n" + strMismatch, strScope);
			// In each of the two trials the fall test measures the fall, while the mismatch must
			// measure the rise itself, so the rise is measured twice.
			Assert.Equal(2, Count(run.Transcript, ":MEAS:Ris FUNC2"));
			Assert.Contains("Test 20610 Mismatch (trial 2): PASS", run.Output);
		}

		[Fact]
		public void ErDiffGivesEdgeRatesAtPlusMinus150mV()
		{
			// The thresholds at ±0.15 V span 0.3 V, so a rate is 0.3 V divided by the edge time,
			// in V/ns.
			HostRun run = Run("test 300 ErDiff CustErDiffTest iSignal=CLEAN_CLOCK iEdge=Ris limit MeasEr_worst 3 8",
				":MEAS:RES? = " + ClockFreq + ",Rise time(FUNC2),6E-11,5E-11,7.5E-11,6E-11,5E-12,400\n", ClockPlan);
			// Mean 0.3/6E-11 gives 5. The slowest edge, 7.5E-11, gives the min of 4, and the
			// fastest, 5E-11, gives the max of 6. Against [3, 8] the worst is 4, which is 1 from
			// its bound, while 6 is 2 from its bound.
			Assert.Equal(5, Var(run, "MeasEr_mean"), 9);
			Assert.Equal(4, Var(run, "MeasEr_min"), 9);
			Assert.Equal(6, Var(run, "MeasEr_max"), 9);
			Assert.Equal(60, Var(run, "MeasEr_std"), 9);	// V/ns, as the others
			Assert.Equal(4, Var(run, "MeasEr_worst"), 9);
			Assert.Contains("> :MEAS:DEF THR,VOLT,0.15,0,-0.15,ALL", run.Transcript);
		}

		private const string Crossing = ":MEAS:HIST:MIN? = 0.3\n:MEAS:HIST:MAX? = 0.4\n:MEAS:HIST:MEAN? = 0.35\n:MEAS:HIST:MEDIAN? = 0.36\n" +
			":MEAS:HIST:STDD? = 0.01\n:MEAS:HIST:HITS? = 1000\n:MEAS:HIST:PP? = 0.1\n";

		[Fact]
		public void VCrossAndItsDeltaComeFromTheCrossingHistogram()
		{
			// Against [0.25, 0.55] the worst crossing is the min, 0.3, which is 0.05 from the
			// bound, while 0.4 is 0.15 from its bound. The delta is the histogram's peak-to-peak,
			// 0.1.
			HostRun run = Run("test 1100 VCross CustVCrossTest limit MeasVCross_worst 0.25 0.55\ntest 1105 Delta CustVCrossDeltaTest limit MeasVCross_pp 0 0.14",
				Crossing + ":MEAS:RES? = " + ClockFreq + ",Rise time(FUNC2),6E-11,5E-11,7.5E-11,6E-11,5E-12,400\n", ClockPlan);
			Assert.Contains("PASS: MeasVCross_worst = 0.3 within", run.Output);
			Assert.Equal(0.36, Var(run, "MeasVCross_median"));
			Assert.Equal(1000, Var(run, "MeasVCross_count"));
			Assert.Contains("Test 1105 Delta (trial 1): PASS: MeasVCross_pp = 0.1", run.Output);
			Assert.Contains("> :HISTogram:WINDow:SOURce CHAN1", run.Transcript);
			Assert.Contains("> :TIM:RANG 1.5E-10", run.Transcript);	// one edge of 75 ps on screen

			// With Source=1 the crossing cannot be taken, so the test stops with a failure.
			run = Run("test 1100 VCross CustVCrossTest", Crossing, ClockPlan + "set Source=1\n");
			Assert.Contains("Cannot perform crossing-point test using diff probe.", run.Output);
		}

		[Fact]
		public void ErMismatchComparesTheSingleEndedEdgeRatesAroundTheCrossing()
		{
			// The thresholds centre on the median crossing of 0.36 V, ±75 mV. Over their 0.15 V
			// span, rise times of 5E-11 and 4E-11 give rates of 3 and 3.75, and the slowest fall,
			// 6E-11, gives 2.5.
			HostRun run = Run("test 1100 VCross CustVCrossTest\ntest 1110 ErMismatch CustErMismatchTest",
				Crossing + ":MEAS:RES? = " + ClockFreq + ",Rise time(1),4.5E-11,4E-11,5E-11,4.5E-11,2E-12,400,Fall time(3),5.5E-11,5E-11,6E-11,5.5E-11,2E-12,400\n", ClockPlan);
			Assert.Equal(3, Var(run, "PosEnd_risemin"), 9);
			Assert.Equal(3.75, Var(run, "PosEnd_risemax"), 9);
			Assert.Equal(2.5, Var(run, "NegEnd_fallmin"), 9);
			Assert.Equal(50, Var(run, "MeasEr_mismatch"), 9);
			Assert.Contains("> :MEAS:DEF THR,VOLT,0.435,0.36,0.285,ALL", run.Transcript);
			Assert.Contains("  report: Thresh: 360mV +/- 75.000mV", run.Output);
		}

		[Fact]
		public void DutyAndClockFrequencyTakeTheirWorstCase()
		{
			// With 200 MHz in the plan the UI becomes 1/200E6 = 5E-09.
			HostRun run = Run("test 900 Duty CustDutyTest limit MeasDuty_worst 45 55\ntest 1000 Freq CustClkFrequencyTest limit MeasClkFreq_worst 199.5E6 201E6",
				":MEAS:RES? = Frequency(1),200E6,199.9E6,200.1E6,200E6,1E4,100,Duty cycle(FUNC2),50,48,53,50.2,1,300\n", ClockPlan.Replace("133MHz", "200MHz"));
			Assert.Contains("Test filter: Device=AMB, Signal=CLEAN_CLOCK, Speed=200MHz: 200,", run.Output);
			Assert.Contains("  MeasUI = 5E-09", run.Output);
			// Against [45, 55] the worst duty is 53, which is 2 from the top, while 48 is 3 from
			// the bottom.
			Assert.Contains("Test 900 Duty (trial 1): PASS: MeasDuty_worst = 53 within", run.Output);
			Assert.Contains("> :MEAS:DUTY FUNC2,Ris", run.Transcript);
			// Against [199.5E6, 201E6] the worst frequency is the min, 199.9E6, which is 0.4 MHz
			// from the bound, while the max is 0.9 MHz from its bound.
			Assert.Contains("Test 1000 Freq (trial 1): PASS: MeasClkFreq_worst = 199900000 within", run.Output);
			Assert.Contains("> :MEASure:FREQuency FUNC2,RISing", run.Transcript);
		}

		private const string Jitter = "TJ(1E-12),3.1E-11,1,RJ(rms),2E-12,1,DJ(d-d),4E-12,1,Transitions,600,1";

		[Fact]
		public void DataJitterAcquiresUntilEnoughTransitions()
		{
			string strPlan = Data.Plan + "set NumDataTransitions=1\n";
			// The first reply counts 600 transitions and the second 1200. Two queries are sent,
			// and the reported values come from the second reply.
			HostRun run = Run("test 21600 Jitter CustDataJitterTest" + Swing + " limit MeasTJ_current 0 4E-11",
				":MEAS:RJDJ:ALL? = " + Jitter + " | TJ(1E-12),3.2E-11,1,RJ(rms),2.1E-12,1,DJ(d-d),4.1E-12,1,Transitions,1200,1\n", strPlan);
			Assert.Contains("PASS: MeasTJ_current = 3.2E-11", run.Output);
			Assert.Equal(2.1E-12, Var(run, "MeasRJ_current"));
			Assert.Equal(4.1E-12, Var(run, "MeasDJ_current"));
			Assert.Equal(1200, Var(run, "MeasJitter_transitions"));
			Assert.Equal(2, Count(run.Transcript, "> :MEAS:RJDJ:ALL?"));
			Assert.Contains("> :ACQuire:POINts 2000000", run.Transcript);

			// A zero in the last field of the Transitions entry makes the step report the failure.
			run = Run("test 21600 Jitter CustDataJitterTest" + Swing, ":MEAS:RJDJ:ALL? = " + Jitter.Replace("600,1", "600,0") + "\n", strPlan);
			Assert.Contains("[Failure] Unable to perform BER E12 jitter measurement.", run.Output);
			Assert.Contains("Test 21600 Jitter (trial 1): FAIL: step failed", run.Output);
		}

		[Fact]
		public void RefClkJitterFiltersTheCollectedTieSamples()
		{
			// Samples alternate between +1 ps and -1 ps, so the peak-to-peak is 2 ps and, with a
			// mean of zero, the AC rms is 1 ps.
			string strSamples = string.Join(",", Enumerable.Range(0, 600).Select(i => i % 2 == 0 ? "1E-12" : "-1E-12"));
			HostRun run = Run("test 31400 RefClkJitter CustRefClkJitterTest",
				":MEAS:RES? = " + ClockFreq + ",TIE(FUNC2),1E-12,-1E-12,1E-12,0,1E-12,500\n:MEAS:FREQ? FUNC2,RISing = 33E3\n" +
				":WAV:DATA? = " + strSamples + "\n:WAV:XOR? = 0\n:WAV:XINC? = 7.5E-9\n:WAV:YOR? = 0\n:WAV:YINC? = 1\n",
				ClockPlan + "set Fixture=Motherboard\nset NumClockUI=1\nset ShowJitterFilterPlot=5\n");
			Assert.Contains("Configure the reference clock with SSC = ON", run.Output);
			Assert.Equal(1000, Var(run, "MeasTie_count"));
			// Both the unfiltered values are rescaled to picoseconds before comparison.
			Assert.Equal(2, Var(run, "MeasRefClkJit_pp") * 1E12, 9);
			Assert.Equal(1, Var(run, "MeasRefClkJit_acrms") * 1E12, 9);
			Assert.True(Var(run, "MeasRefClkJit_ppfiltered") > 0);
			Assert.True(Var(run, "MeasRefClkJit_acrmsfiltered") > 0);
			// The waveform data is read twice.
			Assert.Equal(2, Count(run.Transcript, "> :WAVeform:DATA?"));
			Assert.Contains("  image: Reference Clock Filter Response. ", run.Output);
			Assert.Contains("  image: Reference Clock Unfiltered and Filtered TIE Waveforms. ", run.Output);
			Assert.True(File.Exists(Path.Combine(run.ReportDir, "TieSpectra.png")));
		}

		private static string SigTestPlan(string strTemplate)
		{
			// Each call writes its template to a new temporary file and points the plan at it and
			// at the SigTest.exe next to the tests.
			string strFile = Path.Combine(Path.GetTempPath(), "fbdimm-" + Guid.NewGuid().ToString("N") + ".dat");
			File.WriteAllText(strFile, strTemplate);
			return Data.Plan + "set SigTest=" + Path.Combine(HostRun.AppDir, "SigTest.exe") + "\nset SigTestTemplate=" + strFile + "\n";
		}

		private const string SscTest = "test 25000 SscOn CustSscOnTest limit SSCOnResult 1 1";
		private const string Square = ":WAV:DATA? = 0.4,0.4,-0.4,-0.4,0.4,0.4,-0.4,-0.4,0.4,0.4\n";

		[Fact]
		public void SscOnStoresTheWaveformAndRunsSigTest()
		{
			// The square wave spans 0.8 V between ±0.4 and changes sign every two samples.
			HostRun run = Run(SscTest, Square, SigTestPlan("MinSwing=0.5\nMaxSwing=1.2\n"));
			Assert.Contains("Test 25000 SscOn (trial 1): PASS: SSCOnResult = 1", run.Output);
			Assert.Contains("> :DISK:STORe FUNC2,'" + run.ReportDir + "/25000_1_SscOn.csv',TEXT,CSV", run.Transcript);
			Assert.Contains("  image: SSC On Eye. " + run.ReportDir + "/25000_1_SscOnEye.png", run.Output);
			string strHtml = File.ReadAllText(Path.Combine(run.ReportDir, "25000_1_SscOn.html"));
			Assert.Contains("<img src=\".\\25000_1_SscOnTransitionEye.png\"/>", strHtml);
			Assert.Contains("Unit interval: 50.00 ps", strHtml);	// two samples of 25 ps between crossings

			// The same 0.8 V swing lies below this template's 0.9 minimum, and the test fails.
			run = Run(SscTest, Square, SigTestPlan("MinSwing=0.9\nMaxSwing=1.2\n"));
			Assert.Contains("FAIL: SSCOnResult = 0", run.Output);

			// A SigTest that ends without a verdict (its page holds only an error) fails the test.
			string strNoVerdict = Path.Combine(Path.GetTempPath(), "fbdimm-" + Guid.NewGuid().ToString("N") + ".sh");
			// A shell script takes SigTest's place: it finds the argument after "/s", drops ".csv"
			// to get the base name, and writes a page holding only an error beside two empty
			// images.
			File.WriteAllText(strNoVerdict, "#!/bin/sh\nwhile [ $# -gt 0 ]; do [ \"$1\" = /s ] && BASE=\"${2%.csv}\"; shift; done\n" +
				"echo '<p>Error: template not read</p>' > \"$BASE.html\"; : > \"${BASE}Eye.png\"; : > \"${BASE}TransitionEye.png\"\n");
			// The script must be executable to start in SigTest's place.
			Process.Start("chmod", "+x " + strNoVerdict).WaitForExit();
			// Swaps the SigTest path in the plan for the script.
			run = Run(SscTest, Square, SigTestPlan("MinSwing=0.5\nMaxSwing=1.2\n").Replace(Path.Combine(HostRun.AppDir, "SigTest.exe"), strNoVerdict));
			Assert.Contains("FAIL: SSCOnResult = 0", run.Output);
		}

		[Fact]
		public void AnIrregularSigTestPassIsTheUsersCall()
		{
			string strFlat = ":WAV:DATA? = 0,0.8,0,0.8\n";
			// When the pass looks irregular the user is asked; the answers end with Yes, and the
			// pass stands.
			HostRun run = Run(SscTest, strFlat, SigTestPlan("MinSwing=0.5\nMaxSwing=1.2\n"), "OK\nYes\n");
			Assert.Contains("[Ask] Possible SigTest Problem: SigTest is reporting 'Pass'; however the results look irregular.", run.Output);
			Assert.Contains("PASS: SSCOnResult = 1", run.Output);

			// Without a Yes answer the same result becomes a failure.
			run = Run(SscTest, strFlat, SigTestPlan("MinSwing=0.5\nMaxSwing=1.2\n"), "OK\n");
			Assert.Contains("FAIL: SSCOnResult = 0", run.Output);
		}

		[Fact]
		public void SscOnNeedsSigTestAndItsTemplate()
		{
			// The base plan names no SigTest, so the step fails at once.
			HostRun run = Run(SscTest, Square);
			Assert.Contains("[Failure] Invalid SigTest.exe location.", run.Output);
			// A real SigTest with a template path that does not exist fails on the template.
			run = Run(SscTest, Square, Data.Plan + "set SigTest=" + Path.Combine(HostRun.AppDir, "SigTest.exe") + "\nset SigTestTemplate=/nonexistent.dat\n");
			Assert.Contains("[Failure] Invalid SigTest template file location.", run.Output);
			Assert.Contains("Test 25000 SscOn (trial 1): FAIL: step failed", run.Output);
		}
	}
}
