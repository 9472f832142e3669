/*
 * Caches run-level and per-trial state for a signal compliance application, and turns each test
 * into a sequence of oscilloscope commands and DUT requests whose results land in evaluator
 * variables. A single instance, created when the class is first used, is reached through I(); its
 * constructor probes the scope for its maximum memory depth and sample rate. The framework is
 * expected to call PreRun once, then PreTrial, PreTest, one test method and PostTest for each
 * test, and PostTest calls PostRun after the last test. PreTest compares the previous and current
 * test IDs through DetermineReusability and sets a reuse level. Each test method checks that level
 * to skip acquisition, display setup or measurement that an earlier test in the trial already did.
 * Acquire runs a small state machine that checks the signal on a short acquisition before the
 * first real one, and again whenever the swing changes while trigger optimization is on.
 */
using System;
using TestStepLib;
using System.Collections;
using System.Windows.Forms;
using AgtAppUtilClass.AnalysisType;

namespace Agilent.Velmevio.Apps.FBDIMM
{
	/// <summary>
	/// Application data cache and abstraction layer of commands to instrument.
	/// Singeton.
	/// </summary>
	public class AppModel
	{
		/// <summary>
		/// Gets a string, as displayed on the scope, showing the source
		/// of the differential signal used for cross hair measurements.
		/// </summary>
		public string SourceString
		{
			get
			{
				// Set in PreRun from the Source setting: CHANn for a diff probe, FUNC2 or FUNC3
				// for a direct channel pair, FUNC2 for waveform memory; empty before the first
				// PreRun.
				return m_strDiffSource;
			}
		}

		/// <summary>
		/// Get access to internal evaluator in case auxiliary test
		/// steps need access to the equation variables used
		/// by the compliance testing application model.
		/// </summary>
		public TestStepLib.Evaluator Eval
		{
			get
			{
				// Null until PreRun stores the evaluator passed in; every test method writes its
				// results through this reference.
				return m_Eval;
			}
		}			

		/// <summary>
		/// Setting the speed also derives the unit interval from the speed and from the DUT signal
		/// type as read at that moment, so the signal must be chosen before the speed; PreRun then
		/// publishes the unit interval as MeasUI.
		/// </summary>
		public FBDType.ESpeed Speed
		{
			get
			{
				return m_eSpeed;
			}
			set
			{
				m_eSpeed = value;
				// Data signals use one bit period of the line rate, other signals one period of
				// the matching clock; a speed outside the three cases leaves the previous unit
				// interval unchanged.
				switch (m_eSpeed)
				{
					case FBDType.ESpeed.Gbs_3_2:
						if (DutModel.I().Signal == FBDType.ESignal.DATA)
						{
							// For example 1 / 3.2e9 gives 312.5 ps, the same width MaskTest sets
							// as the mask's XDEL at this speed.
							m_nUnitInterval = 1 / 3.2e9;
						}
						else
						{
							// 1 / 133e6 is about 7.52 ns per clock period.
							m_nUnitInterval = 1 / 133e6;
						}
						break;
					case FBDType.ESpeed.Gbs_4_0:
						if (DutModel.I().Signal == FBDType.ESignal.DATA)
						{
							m_nUnitInterval = 1 / 4.0e9;
						}
						else
						{
							m_nUnitInterval = 1 / 167e6;
						}
						break;
					case FBDType.ESpeed.Gbs_4_8:
						if (DutModel.I().Signal == FBDType.ESignal.DATA)
						{
							m_nUnitInterval = 1 / 4.8e9;
						}
						else
						{
							m_nUnitInterval = 1 / 200e6;
						}
						break;
				}
			}
		}

		/// <summary>
		/// Seconds per unit interval as last derived by the Speed setter; zero until Speed is first
		/// set.
		/// </summary>
		public double UnitInterval 
		{ 
			get
			{
				return m_nUnitInterval; 
			}
		}

		/// <summary>
		/// When false, CheckFrequency still measures and stores the speed but accepts whatever it
		/// finds, even after a failed measurement.
		/// </summary>
		public bool VerifySpeed 
		{
			get
			{
				return m_bVerifySpeed;
			}
			set
			{
				m_bVerifySpeed = value;
			}
		}

		/// <summary>
		/// Set by PreRun and replaced by each PreTest; reuse decisions, logging and reporting all
		/// read its test ID.
		/// </summary>
		public TestStepLib.Steps.TestStep CurrentTestStep
		{
			get
			{
				return m_CurrentTestStep;
			}
		}

		/// <summary>
		/// Largest memory depth the scope accepted when asked for 2E+09 points during construction.
		/// </summary>
		public double MaxMemory
		{
			get
			{
				return m_nMaxMemory;
			}
		}

		/// <summary>
		/// True when that maximum depth is at least 1999000 points.
		/// </summary>
		public bool DeepMemory
		{
			get
			{
				return m_bDeepMemory;
			}
		}

		/// <summary>
		/// Highest sample rate the scope accepted when asked for 40 GSa/s during construction.
		/// </summary>
		public double MaxSampleRate
		{
			get
			{
				return m_nMaxSampleRate;
			}
		}

		private static AgtAppUtilClass.Sicl Scope
		{
			get
			{
				// Every scope command in this class goes through this framework connection.
				return AgilentATE.Framework.FW.IO.Scope;
			}
		}

		/// <summary>
		/// Returns the instance created by the static initializer; there is no lazy construction,
		/// so the scope is queried the first time the class is touched.
		/// </summary>
		public static AppModel I()
		{
			return s_obj;
		}

		/// <summary>
		/// Writes one log line with the tag, the current test ID and a comma-separated list of
		/// short-coded values: keys starting with C are mostly configuration values, A keys are
		/// this model's cached fields and D keys come from the DUT model. It dereferences the
		/// current test step, so it may only run after PreRun or PreTest has set one; PreRun,
		/// PreTest, PostTest and PostRun pass the tags ER, ET, XT and XR.
		/// </summary>
		public void LogRunSettings(string strDescription)
		{
			// The scope timeout is logged divided by N_TIME_1_MIN; all values use their default
			// string form.
			FBDUtils.WriteToLog(
				strDescription + ": " +
				"Tid " + m_CurrentTestStep.Test.Header.ID + "," +
				"Cfx " + FBDUtils.GetConfigVal("Fixture") + "," +
				"CSg " + FBDUtils.GetConfigVal("SignalToMeasure") + "," +
				"Cvs " + VerifySpeed + "," +
				"CSp " + FBDUtils.GetConfigVal("Speed") + "," +
				"Ccdfs " + DutModel.I().DutControlEnabled + "," +
				"Cadc " + DutModel.I().AutomateDutControl + "," +
				"Cef " + FBDUtils.GetConfigVal("CtcEnvironment") + "," +
				"Ckcot " + DutModel.I().KeepConsoleOnTop + "," +
				"Cse " + FBDUtils.GetConfigVal("SigTest") + "," +
				"Cst " + FBDUtils.GetConfigVal("SigTestTemplate") + "," +
				"Csr " + FBDUtils.GetConfigVal("Source") + "," +
				"Cmd " + FBDUtils.GetConfigVal("MemoryDepth") + "," +
				"CdDe " + FBDUtils.GetConfigVal("Deembed") + "," +
				"Cut" + FBDUtils.GetConfigVal("UpperThreshold") + "," +
				"Cmt" + FBDUtils.GetConfigVal("MiddleThreshold") + "," +
				"Clt" + FBDUtils.GetConfigVal("LowerThreshold") + "," +
				"Cot " + FBDUtils.GetConfigVal("OptimizeTriggerLevel") + "," +
				"Csw " + FBDUtils.GetConfigVal("ShowWorstInContext") + "," +
				"Cuf " + FBDUtils.GetConfigVal("ScaleWithFullAcq") + "," +
				"Cln " + FBDUtils.GetConfigVal("Lane") + "," +
				"Cpt " + FBDUtils.GetConfigVal("Pattern") + "," +
				"Cg1 " + FBDUtils.GetConfigVal("JitterGraph1") + "," +
				"Cg2 " + FBDUtils.GetConfigVal("JitterGraph2") + "," +
				"Cg3 " + FBDUtils.GetConfigVal("JitterGraph3") + "," +
				"Cg4 " + FBDUtils.GetConfigVal("JitterGraph4") + "," +
				"Ctl " + FBDUtils.GetConfigVal("XmtLargeSwingTriggerLevel") + "," +
				"Ctr " + FBDUtils.GetConfigVal("XmtRegularSwingTriggerLevel") + "," +
				"Cts " + FBDUtils.GetConfigVal("XmtSmallSwingTriggerLevel") + "," +
				"Ctc " + FBDUtils.GetConfigVal("ClockTriggerLevel") + "," +
				"Ctv " + FBDUtils.GetConfigVal("RcvTriggerLevel") + "," +
				"Cau " + FBDUtils.GetConfigVal("Authority") + "," +
				"Cnu " + FBDUtils.GetConfigVal("NumClockUI") + "," +
				"Csh " + FBDUtils.GetConfigVal("ShowJitterFilterPlot") + "," +
				"Aru " + m_eReuse + "," +
				"Asp " + m_eSpeed + "," +
				"Ads " + m_strDiffSource + "," +
				"Ass " + m_strSeSource + "," +
				"Amf " + m_strMagnifyFunc + "," +
				"Aui " + m_nUnitInterval + "," +
				"Ams " + m_nMeasuredSpeed + "," +
				"Ats " + m_strTriggerSource + "," +
				"Atl " + m_strTriggerLevel + "," +
				"Acp " + m_strChannelPair + "," +
				"Alc " + m_strLowerChannel + "," +
				"Auc " + m_strUpperChannel + "," +
				"Alm " + m_nLastAcqMemoryDepth + "," +
				"Als " + m_nLastSampleRate + "," +
				"Ald " + m_nLastDeembed + "," +
				"Alh " + m_eLastSignalHalf + "," +
				"Ade " + m_nProbeExternalGain + "," +
				"Avs " + m_bVerifySpeed + "," +
				"Apid " + m_PreviousTestId + "," +
				"Atg " + m_nIbistLargeSwingTriggerLevel + "," +
				"Atr " + m_nIbistRegularSwingTriggerLevel + "," +
				"Atm " + m_nIbistSmallSwingTriggerLevel + "," +
				"Atc " + m_nClockTriggerLevel + "," +
				"Aotl " + m_nOptimumTriggerLevelLowerChannel + "," +
				"Aotu " + m_nOptimumTriggerLevelUpperChannel + "," +
				"Ato " + Scope.Timeout / FBDType.N_TIME_1_MIN + "," +
				"Dsc " + DutModel.I().DutSupportsCtc + "," +
				"Dce " + DutModel.I().DutControlEnabled + "," +
				"Dac " + DutModel.I().AutomateDutControl + "," +
				"Dkt " + DutModel.I().KeepConsoleOnTop + "," +
				"Dpt " + DutModel.I().Pattern + "," +
				"Dss " + DutModel.I().SSC + "," +
				"Dei " + DutModel.I().EI + "," +
				"Dfx " + DutModel.I().Fixture + "," +
				"Dsg " + DutModel.I().Signal + "." 
			);
		}

		/// <summary>
		/// Compares the previous test ID, recorded by PostTest, with the current test's ID and
		/// returns how much of the previous test's scope state can be reused. The branches are
		/// tested in order and the first match wins; each pair is directional, so the same two
		/// tests run the other way round get NONE. With no current step, or for the first test of a
		/// run, where PreRun has set the previous ID to 0, the answer is NONE.
		/// </summary>
		public FBDType.EReuse DetermineReusability()
		{
			// Guard for a missing step, since every branch below reads the current test's header.
			if (m_CurrentTestStep == null)
			{
				return FBDType.EReuse.NONE;
			}

			// Default when no pair matches, for example previous 300 followed by current 405.
			FBDType.EReuse eReuse = FBDType.EReuse.NONE;

			// (DLL, MATLAB)
			if (
				(m_PreviousTestId == 300 && m_CurrentTestStep.Test.Header.ID == 400) ||
				(m_PreviousTestId == 305 && m_CurrentTestStep.Test.Header.ID == 405) ||
				(m_PreviousTestId == 10300 && m_CurrentTestStep.Test.Header.ID == 10400) ||
				(m_PreviousTestId == 10305 && m_CurrentTestStep.Test.Header.ID == 10405)
				)
			{
				// For example previous 300 followed by current 400 returns SETUP, for which
				// PreTest only clears cached measurements.
				eReuse = FBDType.EReuse.SETUP;
			}
			// (Latency t0, t0 montage)
			else
			if (
				(m_PreviousTestId == 1 && m_CurrentTestStep.Test.Header.ID == 500) ||
					(m_PreviousTestId == 100 && m_CurrentTestStep.Test.Header.ID == 500) ||
					(m_PreviousTestId == 200 && m_CurrentTestStep.Test.Header.ID == 500) ||
					(m_PreviousTestId == 10000 && m_CurrentTestStep.Test.Header.ID == 10500) ||
					(m_PreviousTestId == 10100 && m_CurrentTestStep.Test.Header.ID == 10500) ||
					(m_PreviousTestId == 10200 && m_CurrentTestStep.Test.Header.ID == 10500)
				)  
			{
				// With ACQUISITION the test methods skip Acquire, while PreTest still resets the
				// setup and digitizes both channels again.
				eReuse = FBDType.EReuse.ACQUISITION;
			}
			// (MATLAB, Latency t0)
			else
			if (
				(m_PreviousTestId == 500 && m_CurrentTestStep.Test.Header.ID == 600) ||
					(m_PreviousTestId == 10500 && m_CurrentTestStep.Test.Header.ID == 10600)
				)  
			{
				eReuse = FBDType.EReuse.SETUP;
			}
			// (Latency t0, Latency t1)
			else
			if (
				(m_PreviousTestId == 600 && m_CurrentTestStep.Test.Header.ID == 700) ||
					(m_PreviousTestId == 10600 && m_CurrentTestStep.Test.Header.ID == 10700)
				)  
			{
				eReuse = FBDType.EReuse.ACQUISITION;
			}
			// (Latency t1, t1 montage)
			else
			if (
				(m_PreviousTestId == 700 && m_CurrentTestStep.Test.Header.ID == 750) ||
					(m_PreviousTestId == 10700 && m_CurrentTestStep.Test.Header.ID == 10750)
				)  
			{
				eReuse = FBDType.EReuse.SETUP;
			}
				
			// (Latency t1 montage, Latency t2)
			else
			if (
				(m_PreviousTestId == 750 && m_CurrentTestStep.Test.Header.ID == 800) ||
					(m_PreviousTestId == 10750 && m_CurrentTestStep.Test.Header.ID == 10800)
				)  
			{
				eReuse = FBDType.EReuse.ACQUISITION;
			}

			// (Latency t2, Latency t3)
			else
			if (
				(m_PreviousTestId == 800 && m_CurrentTestStep.Test.Header.ID == 900) ||
					(m_PreviousTestId == 10800 && m_CurrentTestStep.Test.Header.ID == 10900)
				)  
			{
				eReuse = FBDType.EReuse.ACQUISITION;
			}
			// (Latency t3, Latency t3 montage)
			else
			if (
				(m_PreviousTestId == 900 && m_CurrentTestStep.Test.Header.ID == 905) ||
					(m_PreviousTestId == 10900 && m_CurrentTestStep.Test.Header.ID == 10905)
				)  
			{
				eReuse = FBDType.EReuse.ACQUISITION;
			}
			// (Latency t3 montage, Latency CmdsStatus)
			else
			if (
				(m_PreviousTestId == 905 && m_CurrentTestStep.Test.Header.ID == 1100) ||
					(m_PreviousTestId == 10905 && m_CurrentTestStep.Test.Header.ID == 11100)
				)  
			{
				eReuse = FBDType.EReuse.ACQUISITION;
			}

			// (dt avg, dt notolbad)
			else
				if (
				(m_PreviousTestId == 12400 && m_CurrentTestStep.Test.Header.ID == 12600) ||
					(m_PreviousTestId == 12500 && m_CurrentTestStep.Test.Header.ID == 12600)
				)
			{
				// Two different previous IDs lead to the same current ID here; methods that
				// compare against MEASUREMENT, such as DataJitterTest and RefClkJitterTest, then
				// report the result cached earlier in the trial instead of measuring again.
				eReuse = FBDType.EReuse.MEASUREMENT;
			}

			// BER-E12 Long --------------------------
			else
				if (
				(m_PreviousTestId == 21900 && m_CurrentTestStep.Test.Header.ID == 21930) ||
					(m_PreviousTestId == 21910 && m_CurrentTestStep.Test.Header.ID == 21940) ||
					(m_PreviousTestId == 21920 && m_CurrentTestStep.Test.Header.ID == 21950)
				)
			{
				eReuse = FBDType.EReuse.ACQUISITION;
			}

			// BER-E12, no-PRBS ------------------------
			else
				if (
				(m_PreviousTestId == 22099)
				)
			{
				// This branch looks only at the previous ID, so any current test after 22099
				// reuses the acquisition; TEdgeMismatchTest sets the previous ID to this value to
				// force that outcome.
				eReuse = FBDType.EReuse.ACQUISITION;
			}

			// BER-E14, AMB still in cached d/b -------
			else
				if (
				(m_PreviousTestId == 20300 && m_CurrentTestStep.Test.Header.ID == 20700) ||
					(m_PreviousTestId == 20305 && m_CurrentTestStep.Test.Header.ID == 20705) ||
					(m_PreviousTestId == 20350 && m_CurrentTestStep.Test.Header.ID == 20800) ||
					(m_PreviousTestId == 20355 && m_CurrentTestStep.Test.Header.ID == 20805) ||
					(m_PreviousTestId == 20400 && m_CurrentTestStep.Test.Header.ID == 20900) ||
					(m_PreviousTestId == 20405 && m_CurrentTestStep.Test.Header.ID == 20905)
				)
			{
				eReuse = FBDType.EReuse.ACQUISITION;
			}

			// BER-E14, AMB not in cached d/b -----------	
			else
			if (
				(m_PreviousTestId == 20000 && m_CurrentTestStep.Test.Header.ID == 20500) ||
					(m_PreviousTestId == 20005 && m_CurrentTestStep.Test.Header.ID == 20600) ||
					(m_PreviousTestId == 20100 && m_CurrentTestStep.Test.Header.ID == 20510) ||
					(m_PreviousTestId == 20105 && m_CurrentTestStep.Test.Header.ID == 20610) ||
					(m_PreviousTestId == 20200 && m_CurrentTestStep.Test.Header.ID == 20520) ||
					(m_PreviousTestId == 20205 && m_CurrentTestStep.Test.Header.ID == 20620)
				)
			{
				eReuse = FBDType.EReuse.ACQUISITION;
			}

			// BER-E14, charts ------------------------
			else
				if (
				(m_PreviousTestId == 20500 && m_CurrentTestStep.Test.Header.ID == 21400) ||
					(m_PreviousTestId == 20600 && m_CurrentTestStep.Test.Header.ID == 21405) ||
					(m_PreviousTestId == 20510 && m_CurrentTestStep.Test.Header.ID == 21410) ||
					(m_PreviousTestId == 20610 && m_CurrentTestStep.Test.Header.ID == 21415) ||
					(m_PreviousTestId == 20520 && m_CurrentTestStep.Test.Header.ID == 21420) ||
					(m_PreviousTestId == 20620 && m_CurrentTestStep.Test.Header.ID == 21425)
				)
			{
				eReuse = FBDType.EReuse.ACQUISITION;
			}

			// Regular SS ------------------------------

			else
			if (
				(m_PreviousTestId == 25000 && m_CurrentTestStep.Test.Header.ID == 25100) ||
					(m_PreviousTestId == 25005 && m_CurrentTestStep.Test.Header.ID == 25105) ||
					(m_PreviousTestId == 25010 && m_CurrentTestStep.Test.Header.ID == 25110) ||
					(m_PreviousTestId == 25015 && m_CurrentTestStep.Test.Header.ID == 25115) ||
					(m_PreviousTestId == 25020 && m_CurrentTestStep.Test.Header.ID == 25120) ||
					(m_PreviousTestId == 25025 && m_CurrentTestStep.Test.Header.ID == 25125)

				)
			{
				eReuse = FBDType.EReuse.ACQUISITION;
			}

			// BER-E12 Short --------------------------
			else
				if (
				(m_PreviousTestId == 21000 && m_CurrentTestStep.Test.Header.ID == 21100) ||
					(m_PreviousTestId == 21005 && m_CurrentTestStep.Test.Header.ID == 21105)
				)
			{
				eReuse = FBDType.EReuse.ACQUISITION;
			}

			// Ref Clk Jitter Synth ------------------------------

			else
			if (
				(m_PreviousTestId == 31400 && m_CurrentTestStep.Test.Header.ID == 31430) ||
					(m_PreviousTestId == 31410 && m_CurrentTestStep.Test.Header.ID == 31440) ||
					(m_PreviousTestId == 31420 && m_CurrentTestStep.Test.Header.ID == 31450)

				)
			{
				eReuse = FBDType.EReuse.ACQUISITION;
			}

			// Reference Clock Out of SSC
			else
			if (
				(m_PreviousTestId == 31500 && m_CurrentTestStep.Test.Header.ID == 31600) ||
				(m_PreviousTestId == 31505 && m_CurrentTestStep.Test.Header.ID == 31605) ||
				(m_PreviousTestId == 31510 && m_CurrentTestStep.Test.Header.ID == 31610) ||
				(m_PreviousTestId == 31515 && m_CurrentTestStep.Test.Header.ID == 31615) ||
				(m_PreviousTestId == 31520 && m_CurrentTestStep.Test.Header.ID == 31620) ||
				(m_PreviousTestId == 31525 && m_CurrentTestStep.Test.Header.ID == 31625)
			)
			{
				eReuse = FBDType.EReuse.ACQUISITION;
			}

			// high-side SSC deviation validation
			else
			if (
				(m_PreviousTestId == 30800 && m_CurrentTestStep.Test.Header.ID == 31000) ||
					(m_PreviousTestId == 30805 && m_CurrentTestStep.Test.Header.ID == 31005) ||
					(m_PreviousTestId == 30810 && m_CurrentTestStep.Test.Header.ID == 31010) ||
					(m_PreviousTestId == 30815 && m_CurrentTestStep.Test.Header.ID == 31015) ||
					(m_PreviousTestId == 30820 && m_CurrentTestStep.Test.Header.ID == 31020) ||
					(m_PreviousTestId == 30825 && m_CurrentTestStep.Test.Header.ID == 31025)
			)
			{
				// Both SSC deviation groups pair each previous ID with the current ID 200 higher,
				// and both return MEASUREMENT.
				eReuse = FBDType.EReuse.MEASUREMENT;
			}

			// low-side SSC deviation validation
			else
			if (
				(m_PreviousTestId == 30900 && m_CurrentTestStep.Test.Header.ID == 31100) ||
					(m_PreviousTestId == 30905 && m_CurrentTestStep.Test.Header.ID == 31105) ||
					(m_PreviousTestId == 30910 && m_CurrentTestStep.Test.Header.ID == 31110) ||
					(m_PreviousTestId == 30915 && m_CurrentTestStep.Test.Header.ID == 31115) ||
					(m_PreviousTestId == 30920 && m_CurrentTestStep.Test.Header.ID == 31120) ||
					(m_PreviousTestId == 30925 && m_CurrentTestStep.Test.Header.ID == 31125)
			)
			{
				eReuse = FBDType.EReuse.MEASUREMENT;
			}

			// Reference Clock SSC Peak-to-Peak Jitter (3.2Gbs)
			else
			if (
				(m_PreviousTestId == 35000 && m_CurrentTestStep.Test.Header.ID == 35100) ||
					(m_PreviousTestId == 35005 && m_CurrentTestStep.Test.Header.ID == 35105) ||
					(m_PreviousTestId == 35010 && m_CurrentTestStep.Test.Header.ID == 35110) ||
					(m_PreviousTestId == 35015 && m_CurrentTestStep.Test.Header.ID == 35115) ||
					(m_PreviousTestId == 35020 && m_CurrentTestStep.Test.Header.ID == 35120) ||
					(m_PreviousTestId == 35025 && m_CurrentTestStep.Test.Header.ID == 35125)
			)
			{
				eReuse = FBDType.EReuse.ACQUISITION;
			}

			// Ref Clk SSC
			else
			if (
				(m_PreviousTestId == 30100 && m_CurrentTestStep.Test.Header.ID == 30200) ||
					(m_PreviousTestId == 30105 && m_CurrentTestStep.Test.Header.ID == 30205)
				)
			{
				eReuse = FBDType.EReuse.ACQUISITION;
			}
			// PreTest stores the result in m_eReuse for every test method to read;
			// TEdgeMismatchTest may overwrite it mid-test.
			return eReuse;
		}

		/// <summary>
		/// Performs initialization items that occur just before the test run.
		/// This includes:
		/// - implement "run-level" values as test-parameters so values show in report
		/// - initializing caches so full initialization is performed on the first test run
		/// 
		/// </summary>
		/// <param name="eval">Libraries evaluator from test-step</param>
		/// <param name="currentTestStep">Current test-step reference</param>
		/// <returns>True on success, false if the DUT could not be prepared</returns>
		public bool PreRun(TestStepLib.Evaluator eval, TestStepLib.Steps.TestStep currentTestStep)
		{
			// Stored first so LogRunSettings at the end of the method can read the test ID.
			m_CurrentTestStep = currentTestStep;
			
			// A DUT preparation result below INFO_NO_ACTION_TAKEN aborts the run before any scope
			// state or the evaluator is touched.
			FBDType.EResult eResult = DutModel.I().PreRun();
			if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;

			// Forces the next Acquire to start with a signal check; clearing the last swing and
			// the optimum trigger levels keeps anything found in an earlier run from being used.
			m_eAcqState = FBDType.EAcqState.NEW_SIGNAL;
			m_eLastAcqSwing = FBDType.ESwing.UNKNOWN;
			// Zero matches no reuse pair, so the first test of a run gets NONE.
			m_PreviousTestId = 0;
			m_nOptimumTriggerLevelLowerChannel = FBDType.N_BOGUS_VALUE;
			m_nOptimumTriggerLevelUpperChannel = FBDType.N_BOGUS_VALUE;

			// Configure test environment parameters
			m_Eval = eval;
			// The unit interval comes from whatever Speed was set to before PreRun; a later Speed
			// change does not update MeasUI.
			m_Eval.SetVar("MeasUI",m_nUnitInterval);			
			
			// Preset also zeroes the last memory depth and sample rate.
			Preset();

			// Source selects the connection checked by the IsSource helpers: up to 4 a diff probe,
			// 5 and 6 a direct channel pair, anything else the waveform-memory branch below. A
			// non-numeric value makes UInt32.Parse throw.
			m_nConfigSource = UInt32.Parse(FBDUtils.GetConfigVal("Source"));
			// Configured trigger levels are scaled by 0.001, so a setting of 150 becomes 0.15.
			m_nClockTriggerLevel = 0.001 * Double.Parse(FBDUtils.GetConfigVal("ClockTriggerLevel"));
			if (DutModel.I().Fixture == FBDType.EFixture.MOTHERBOARD)
			{
				// On a motherboard fixture one receive trigger level serves all three swings.
				m_nIbistLargeSwingTriggerLevel = m_nIbistRegularSwingTriggerLevel = m_nIbistSmallSwingTriggerLevel = 0.001 * Double.Parse(FBDUtils.GetConfigVal("RcvTriggerLevel"));
			}
			else
			{
				m_nIbistLargeSwingTriggerLevel = 0.001 * Double.Parse(FBDUtils.GetConfigVal("XmtLargeSwingTriggerLevel"));
				m_nIbistRegularSwingTriggerLevel = 0.001 * Double.Parse(FBDUtils.GetConfigVal("XmtRegularSwingTriggerLevel"));
				m_nIbistSmallSwingTriggerLevel = 0.001 * Double.Parse(FBDUtils.GetConfigVal("XmtSmallSwingTriggerLevel"));
			}

			// Reset scope/db state
			Scope.Output(":CHAN1:PROB:EXT OFF");
			Scope.Output(":CHAN2:PROB:EXT OFF");
			Scope.Output(":CHAN3:PROB:EXT OFF");
			Scope.Output(":CHAN4:PROB:EXT OFF");

			// Diff probe: both channel numbers point to the one probed channel, the channel pair
			// string keeps its previous value, and the probed channel itself is the differential
			// source.
			if (IsSourceDiffProbe())
			{
				// Set up measurement signal
				m_nLowerChannel = m_nConfigSource;	// just used for reporting and hits display,
				// cross-hairs only care about one channel in this configuration
				m_nUpperChannel = m_nLowerChannel;
				m_strLowerChannel = "CHAN" + m_nConfigSource;
				m_strUpperChannel = m_strLowerChannel;
				m_strDiffSource = "CHAN" + m_nConfigSource;
				m_strMagnifyFunc = "FUNC4";		// Same whichever channel is used.
			}
			else
			if (IsSourceDirectConnect())
			{
				// Source 5 pairs CHAN1 with CHAN3 into FUNC2 and source 6 pairs CHAN2 with CHAN4
				// into FUNC3; DisplayDiffSignal later defines that function as the subtraction of
				// the pair.
				if (m_nConfigSource == 5)
				{
					m_nLowerChannel = 1;
					m_nUpperChannel = 3;
					m_strDiffSource = "FUNC2";
					m_strMagnifyFunc = "FUNC4";
				}
				else
				if (m_nConfigSource == 6)
				{
					m_nLowerChannel = 2;
					m_nUpperChannel = 4;
					m_strDiffSource = "FUNC3";
					m_strMagnifyFunc = "FUNC4";
				}
				// For example source 5 yields CHAN1, CHAN3 and the pair string CHAN1,CHAN3 used by
				// the SUBT and COMM function definitions.
				m_strLowerChannel = "CHAN" + m_nLowerChannel;
				m_strUpperChannel = "CHAN" + m_nUpperChannel;
				m_strChannelPair = m_strLowerChannel + "," + m_strUpperChannel;
			}
			else	// waveform memory configuration
			{
				// Waveform memory: FUNC1 adds memory 1 to channel 1 and FUNC2 subtracts channel 1
				// again, so FUNC2 equals the stored waveform; channel numbers and strings keep
				// their previous values.
				Scope.Output(":FUNCtion1:ADD WMEM1, CHAN1");
				Scope.Output(":FUNCtion2:SUBT FUNC1, CHAN1");
				m_strDiffSource = "FUNC2";
			}
			// Every run starts at 40 GSa/s; individual tests may request another rate through
			// their scope parameters.
			Scope.Output(":ACQ:SRATE " + 4.0e10);
			Scope.Output(":SYSTEM:DSP ''");		// Erase any text on scope display.

			LogRunSettings("ER");
			return true;
		}

		/// <summary>
		/// Performs initialization items that occur just before each test trial.
		/// This includes:
		/// - clearing the measurement cache, so acquisitions and measurements can
		///   be performed up to the point of reuse
		/// </summary>
		/// <returns>Always true</returns>
		public bool PreTrial()
		{
			// Clearing the per-trial caches makes the first test of each trial measure again, so
			// reuse chosen by PreTest never carries results across trials.
			ResetMeasurementCache();
			return true;
		}

		/// <summary>
		/// Performs initialization items that occur just before each test.
		/// This includes:
		/// - tracking what information from earlier tests is reusable
		/// - preparing the scopes, if necessary, for display of appropriate
		///   data for this test
		/// </summary>
		/// <param name="currentTestStep">Current test-step reference</param>
		/// <returns>Always returns true, for now, but has been left in the
		/// potential-failure API style for compatibility with other calling
		/// functions</returns>
		public bool PreTest(TestStepLib.Steps.TestStep currentTestStep)
		{
			// Replaces the step set by PreRun so reuse and logging use this test's ID.
			m_CurrentTestStep = currentTestStep;
			
			// The DUT model prepares first; its result is not checked here.
			DutModel.I().PreTest();

			// The reuse level chosen here drives both the scope reset below and the short-circuit
			// checks in every test method.
			m_eReuse = DetermineReusability();
			if (m_eReuse == FBDType.EReuse.NONE)
			{
				// Give scope a fresh start, but
				// at a small time cost for all the resetting.
				Scope.Output(":CDIS");
				Scope.Output(":MEAS:CLE");
				// NONE also reapplies the requested deembed gain, which MaskTest and SscOnTest may
				// have set to N_DEEMBED_OFF.
				ResetSetup();
				SetProbeExternalGain(FBDUtils.GetRequestedDeembedValue());
			}
			else
			if (m_eReuse == FBDType.EReuse.ACQUISITION)
			{
				Scope.Output(":CDIS");		// Don't leave junk on screen
				Scope.Output(":MEAS:CLE");	// Don't cach old measurements

				ResetSetup();

				// But reuse previous configurations and data
				// to save a little time
				string strC1 = "CHAN" + m_nLowerChannel;
				string strC2 = "CHAN" + m_nUpperChannel;
				Scope.Output(":" + strC1 + ":DISP ON");
				Scope.Output(":" + strC2 + ":DISP ON");
				// Digitizing both channels of the last configuration refreshes the waveforms while
				// the test methods skip Acquire.
				Scope.Output(":DIG " + strC1 + "," + strC2);
			}
			else
			if (m_eReuse == FBDType.EReuse.SETUP)
			{
				// Same setup as last time, carry on...
				Scope.Output(":MEAS:CLE");	// Don't reuse cached measurements
			}

			LogRunSettings("ET");
			return true;
		}

		/// <summary>
		/// Common scope setup reset
		/// </summary>
		public void ResetSetup()
		{
			// Turns off the analysis features the tests enable (histogram, mask test and folding,
			// clock display, jitter analysis, persistence and color grade), centres the main
			// timebase, enables interpolation and waits for the scope to finish.
			AgtAppUtilClass.AnalysisFunctions.HideAllSignals();

			// Reset minimally-related settings

			Scope.Output(":HISTogram:MODE OFF");

			Scope.Output(":MTEST:DEL");
			Scope.Output(":MTEST:FOLD OFF");
			Scope.Output(":MTEST:ENABLE OFF");

			Scope.Output(":MEAS:CLOCK OFF");
			Scope.Output(":MEAS:RJDJ:STATE OFF");
			Scope.Output(":MEAS:JITTer:TRENd OFF");

			// Make sure no other measurements are cached.
			Scope.Output (":MEAS:JITT:STAT OFF");

			Scope.Output(":DISP:PERS MIN");
			Scope.Output(":DISP:CGR OFF");

			Scope.Output(":DISP:CONN ON");	// In case last test used ":MTEST:FOLD ON"

			Scope.Output(":TIM:VIEW MAIN");
			Scope.Output(":TIM:POS 0");

			Scope.Output(":ACQ:INT ON");

			FBDUtils.WaitComplete("1");
		}

		/*
		 * Initializer to ensure that all the measurement steps clear their caches at
		 * the trial level, or whenever the "Run Again" button is used.
		 */
		private void ResetMeasurementCache()
		{
			// Zero marks an unset edge threshold and a missing rise or fall mean, and a null
			// jitter filter result marks a reference clock measurement not yet taken in this
			// trial.
			m_DataJitterResult = new JitterResult();
			m_TEdgeRisingMean.Clear();
			m_TEdgeFallingMean.Clear();
			m_nEdgeMeasUpperThreshold = 0;
			m_nEdgeMeasMiddleThreshold = 0;
			m_nEdgeMeasLowerThreshold = 0;
			m_JitterFilterResult = null;
			m_nCumulativeRefClkUI = 0;
		}

		/// <summary>
		/// Reports the setup values shown with the result, records the current ID for the next
		/// DetermineReusability call and, when the evaluator's LastTestRun is 1.0, finishes the
		/// run.
		/// </summary>
		public bool PostTest()
		{
			// Generate interesting report message and usefull setup values

			if (DutModel.I().Signal == FBDType.ESignal.DATA)
			{
				FBDUtils.ReportMeas("Lane", FBDUtils.GetConfigVal("Lane"));
			}

			// Don't Report Speed and Pattern if last run was Electrical Idle
			if (m_eLastAcqSwing != FBDType.ESwing.EI)
			{
				// m_nMeasuredSpeed comes from the last CheckFrequency call, which runs only during
				// a signal check in Acquire.
				FBDUtils.ReportMeas("Speed", FBDType.ToString(m_nMeasuredSpeed, DutModel.I().Signal));

				if (DutModel.I().Signal == FBDType.ESignal.DATA)
				{
					// A non-boolean PromptPatternChange value makes Boolean.Parse throw.
					if (Boolean.Parse(FBDUtils.GetConfigVal("PromptPatternChange")))
					{
						FBDUtils.ReportMeas("Pattern", DutModel.I().Pattern.AsString);
					}
					else
					{
						FBDUtils.ReportMeas("Pattern", "(disabled)");
					}
				}
			}

			// The deembed value reported is the last gain passed to SetProbeExternalGain.
			FBDUtils.ReportMeas("Deembed", m_nProbeExternalGain + "dB");

			// Whichever method last set the threshold description wins, for example 80%,20% from
			// TEdgeTest.
			FBDUtils.ReportMeas("Thresh", m_strThresholdDescr);

			if (DutModel.I().Fixture == FBDType.EFixture.MOTHERBOARD)
			{
				FBDUtils.ReportMeas("SSC", FBDType.ToString(DutModel.I().SSC));
			}

			if (DutModel.I().Signal == FBDType.ESignal.CLEAN_CLOCK || DutModel.I().Signal == FBDType.ESignal.REF_CLOCK)
			{
				double nSampleRate = Double.Parse(FBDUtils.GetConfigVal("SampleRate"));
				FBDUtils.ReportMeas("SampleRate", nSampleRate / 1e9 + "GSa/s");
			}

			// For example a depth of 2e6 is reported as 2000Kpts.
			FBDUtils.ReportMeas("Depth ", (m_nLastAcqMemoryDepth / 1000.0) + "K" + "pts");

			// Must happen after the reports and before the next PreTest, which compares this ID
			// with the next test's.
			m_PreviousTestId = m_CurrentTestStep.Test.Header.ID;

			LogRunSettings("XT");

			// PostRun is only called from here, after this test's log line.
			if (m_Eval.Evaluate("LastTestRun") == 1.0)
			{
				PostRun();
			}

			return true;
		}

		public void PostRun()
		{
			LogRunSettings("XR");
		}

		/// <summary>
		/// Differential peak-to-peak: acquires, builds a realtime eye with clock recovery, reads
		/// the maximum and minimum of the POS_0 and NEG_0 eye locations, and stores twice the
		/// larger and smaller magnitudes as max and min plus a worst case against the pass limits.
		/// </summary>
		public bool VDiffPpTest(FBDType.ESwing eSwing, FBDType.EDeemphasis eDeemphasis)
		{
			FBDType.EResult eResult;
			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();

			// Short circuit acquisition/setup for speed
			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				FBDType.AcqParmsDut dutParms = new FBDType.AcqParmsDut();
				dutParms.Swing = eSwing;
				dutParms.Deemphasis = eDeemphasis;
				eResult = Acquire(FBDType.ESignalHalf.BOTH, dutParms, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			Scope.Timeout = FBDUtils.GetTimeoutToUse(scopeParms.MemoryDepth, true);

			if (m_eReuse < FBDType.EReuse.SETUP)
			{
				// Construct desired measurement environment
				DisplayDiffSignal(scopeParms);

				eResult = GenerateRealtimeEye(FBDType.EBitType.TRANSITION, ToTriggerLevel(FBDType.ESignalHalf.BOTH, eSwing), scopeParms, true);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			// Each eye location is read twice, once as MAX and once as MIN.
			double nPositiveMax = AgtAppUtilClass.AnalysisFunctions.GetEyeLocation(AgtAppUtilClass.AnalysisType.EEyeLocation.POS_0, "MAX");
			double nPositiveMin = AgtAppUtilClass.AnalysisFunctions.GetEyeLocation(AgtAppUtilClass.AnalysisType.EEyeLocation.POS_0, "MIN");
			double nNegativeMax = AgtAppUtilClass.AnalysisFunctions.GetEyeLocation(AgtAppUtilClass.AnalysisType.EEyeLocation.NEG_0, "MAX");
			double nNegativeMin = AgtAppUtilClass.AnalysisFunctions.GetEyeLocation(AgtAppUtilClass.AnalysisType.EEyeLocation.NEG_0, "MIN");

			Scope.Output(":HISTogram:WINDow:Y2Position 10");		// in percent

			double nAbsNegativeMax = Math.Abs(nNegativeMax);
			double nAbsNegativeMin = Math.Abs(nNegativeMin);
			// Keeps whichever of the positive maximum and negative minimum is larger in magnitude,
			// with its sign; for example 0.45 and -0.50 give -0.50, and nMeasurementMax becomes
			// 1.0.
			double nMax = nPositiveMax > nAbsNegativeMin ? nPositiveMax : nNegativeMin;
			// For example positive minimum 0.35 and negative maximum -0.30: 0.35 < 0.30 fails, so
			// nMin is -0.30 and nMeasurementMin becomes 0.60.
			double nMin = nPositiveMin < nAbsNegativeMax ? nPositiveMin : nNegativeMax;

			double nMeasurementMax = Math.Abs(2 * nMax);
			double nMeasurementMin = Math.Abs(2 * nMin);

			double nPassLow = CurrentTestStep.Test.GetLastComplianceStep().PassLimits.DoubleMin;
			double nPassHigh = CurrentTestStep.Test.GetLastComplianceStep().PassLimits.DoubleMax;

			// ComputeWorstForRange weighs the measured range against the last compliance step's
			// pass limits; the result is stored as the worst value.
			double nWorstCase = AgtAppUtilClass.AnalysisFunctions.ComputeWorstForRange(
				nPassLow, nPassHigh,
				nMeasurementMin, nMeasurementMax
			);

			m_Eval.SetVar(
				"MeasVDiffPP_max",
				nMeasurementMax
			);

			m_Eval.SetVar(
				"MeasVDiffPP_min",
				nMeasurementMin
			);

			m_Eval.SetVar(
				"MeasVDiffPP_worst",
				nWorstCase
			);

			return true;
		}

		/// <summary>
		/// Stores the smallest vertical eye opening, twice the smaller magnitude of the positive
		/// minimum and negative maximum, and the horizontal eye width between the left crossing
		/// maximum and the right crossing minimum.
		/// </summary>
		public bool TTxEyeMinTest(FBDType.ESwing eSwing, FBDType.EDeemphasis eDeemphasis)
		{
			FBDType.EResult eResult;
			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();

			// Short circuit acquisition/setup for speed
			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				FBDType.AcqParmsDut dutParms = new FBDType.AcqParmsDut();
				dutParms.Swing = eSwing;
				dutParms.Deemphasis = eDeemphasis;
				eResult = Acquire(FBDType.ESignalHalf.BOTH, dutParms, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			Scope.Timeout = FBDUtils.GetTimeoutToUse(scopeParms.MemoryDepth, true);

			if (m_eReuse < FBDType.EReuse.SETUP)
			{
				// Construct desired measurement environment
				DisplayDiffSignal(scopeParms);

				eResult = GenerateRealtimeEye(FBDType.EBitType.TRANSITION, ToTriggerLevel(FBDType.ESignalHalf.BOTH, eSwing), scopeParms, true);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			double nPositiveMin = AgtAppUtilClass.AnalysisFunctions.GetEyeLocation(AgtAppUtilClass.AnalysisType.EEyeLocation.POS_0, "MIN");
			double nNegativeMax = AgtAppUtilClass.AnalysisFunctions.GetEyeLocation(AgtAppUtilClass.AnalysisType.EEyeLocation.NEG_0, "MAX");

			double nAbsNegativeMax = Math.Abs(nNegativeMax);
			double nMin = nPositiveMin < nAbsNegativeMax ? nPositiveMin : nNegativeMax;

			double nMeasurementMin = Math.Abs(2 * nMin);

			double nPositiveTimingMax = AgtAppUtilClass.AnalysisFunctions.GetEyeLocation(AgtAppUtilClass.AnalysisType.EEyeLocation.LEFT_CROSSING, "MAX");
			double nPositiveTimingMin = AgtAppUtilClass.AnalysisFunctions.GetEyeLocation(AgtAppUtilClass.AnalysisType.EEyeLocation.RIGHT_CROSSING, "MIN");

			// For example a left crossing maximum of -100e-12 and a right crossing minimum of
			// 120e-12 give 220e-12.
			double nMeasurementTimingMin = nPositiveTimingMin - nPositiveTimingMax;

			Scope.Output(":HISTogram:WINDow:X1Position -10");		// in percent

			m_Eval.SetVar(
				"MeasVDiffPP_min",
				nMeasurementMin
			);

			m_Eval.SetVar(
				"MeasTTxEye_min",
				nMeasurementTimingMin
			);

			return true;
		}

		/// <summary>
		/// Sets up clock recovery without building an eye, measures deemphasis on the differential
		/// source, and reads back the MeasVTxDe _min and _max values that the CUST_GetMeasStatsStep
		/// call stores.
		/// </summary>
		public bool VTxDeTest(FBDType.ESwing eSwing, FBDType.EDeemphasis eDeemphasis)
		{
			FBDType.EResult eResult;
			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();

			// Short circuit acquisition/setup for speed
			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				FBDType.AcqParmsDut dutParms = new FBDType.AcqParmsDut();
				dutParms.Swing = eSwing;
				dutParms.Deemphasis = eDeemphasis;
				eResult = Acquire(FBDType.ESignalHalf.BOTH, dutParms, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			Scope.Timeout = FBDUtils.GetTimeoutToUse(scopeParms.MemoryDepth, true);

			if (m_eReuse < FBDType.EReuse.SETUP)
			{
				// Construct desired measurement environment
				DisplayDiffSignal(scopeParms);

				eResult = ConfigureClockRecovery();
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			Scope.Output(":MEAS:DEEMPHASIS " + m_strDiffSource);

			bool bResult;
			bResult = CUST_GetMeasStatsStep.s_obj.Execute(
				"MeasVTxDe", "Deemphasis"
			);
			if (!bResult) return false;

			double nPassLow = CurrentTestStep.Test.GetLastComplianceStep().PassLimits.DoubleMin;
			double nPassHigh = CurrentTestStep.Test.GetLastComplianceStep().PassLimits.DoubleMax;
			double nMeasurementMin = m_Eval.GetVar("MeasVTxDe_min");
			double nMeasurementMax = m_Eval.GetVar("MeasVTxDe_max");

			double nWorstCase = AgtAppUtilClass.AnalysisFunctions.ComputeWorstForRange(
				nPassLow,
				nPassHigh,
				nMeasurementMin,
				nMeasurementMax
			);

			m_Eval.SetVar(
				"MeasVTxDe_worst",
				nWorstCase
			);

			// The zoom target compares the worst value with the minimum exactly; a worst value
			// equal to neither selects MAX.
			ShowWorstInContext(nWorstCase == nMeasurementMin ? "MIN" : "MAX", true);

			return true;
		}

		/// <summary>
		/// Common-mode DC level needs both single-ended channels, so a diff probe source fails at
		/// once with a message; the DUT is asked for the 1010 IBIST pattern.
		/// </summary>
		public bool VcmTest(FBDType.ESwing eSwing, FBDType.EDeemphasis eDeemphasis)
		{
			if (IsSourceDiffProbe())
			{
				WarnCantUseDiffProbe("common mode");
				return false;
			}

			bool bResult;
			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();

			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				FBDType.AcqParmsDut dutParms = new FBDType.AcqParmsDut();
				dutParms.Swing = eSwing;
				dutParms.Deemphasis = eDeemphasis;
				dutParms.Pattern = new FBDType.IbistPattern(FBDType.STR_IBIST_PATTERN_1010);
				FBDType.EResult eResult = Acquire(FBDType.ESignalHalf.BOTH, dutParms, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			Scope.Timeout = FBDUtils.GetTimeoutToUse(FBDUtils.GetRequestedMemoryDepth(), true);

			if (m_eReuse < FBDType.EReuse.SETUP)
			{
				// DisplayCommSignal redefines the differential function as the common mode of the
				// pair, so a later differential test needs DisplayDiffSignal to restore the
				// subtraction.
				bResult = DisplayCommSignal(scopeParms);
				if (!bResult) return false;
			}

			Scope.Output(":MEAS:VRMS DISP,DC," + m_strDiffSource);
			// CUST_EDR runs on the function source and WaitComplete lets the scope finish before
			// the statistics are read.
			CUST_EDR.s_obj.Execute(m_strDiffSource, false, true);
			FBDUtils.WaitComplete("1");

			bResult = CUST_GetMeasStatsStep.s_obj.Execute(
				"MeasVCM", "DCVrm"
			);

			if (!bResult) return false;

			return bResult;
		}

		/// <summary>
		/// Same flow as VcmTest but acquiring at the configured sample rate and measuring the AC
		/// RMS level.
		/// </summary>
		public bool VcmAcTest(FBDType.ESwing eSwing, FBDType.EDeemphasis eDeemphasis)
		{
			if (IsSourceDiffProbe())
			{
				WarnCantUseDiffProbe("common mode");
				return false;
			}

			bool bResult;
			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();

			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				FBDType.AcqParmsDut dutParms = new FBDType.AcqParmsDut();
				dutParms.Swing = eSwing;
				dutParms.Deemphasis = eDeemphasis;
				dutParms.Pattern = new FBDType.IbistPattern(FBDType.STR_IBIST_PATTERN_1010);
				scopeParms.SampleRate = Double.Parse(FBDUtils.GetConfigVal("SampleRate"));
				FBDType.EResult eResult = Acquire(FBDType.ESignalHalf.BOTH, dutParms, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			Scope.Timeout = FBDUtils.GetTimeoutToUse(scopeParms.MemoryDepth, true);

			if (m_eReuse < FBDType.EReuse.SETUP)
			{
				bResult = DisplayCommSignal(scopeParms);
				if (!bResult) return false;
			}

			Scope.Output(":MEAS:VRMS DISP,AC," + m_strDiffSource);
			CUST_EDR.s_obj.Execute(m_strDiffSource, false, true);
			FBDUtils.WaitComplete("1");

			bResult = CUST_GetMeasStatsStep.s_obj.Execute(
				"MeasVCMAC", "ACVrms"
			);

			if (!bResult) return false;

			return bResult;
		}

		/// <summary>
		/// Puts the DUT into electrical idle and measures the single-ended maximum on the chosen
		/// half's channel; idle acquisitions skip both the signal check and the swing recheck in
		/// Acquire.
		/// </summary>
		public bool VxIdleSeTest(FBDType.ESignalHalf eSignalHalf)
		{
			if (IsSourceDiffProbe())
			{
				WarnCantUseDiffProbe("single-ended");
				return false;
			}

			bool bResult;
			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();

			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				FBDType.AcqParmsDut dutParms = new FBDType.AcqParmsDut();
				dutParms.ElectricalIdle = true;
				FBDType.EResult eResult = Acquire(eSignalHalf, dutParms, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			// Single-ended tests pass false as the second argument to GetTimeoutToUse,
			// differential tests true.
			Scope.Timeout = FBDUtils.GetTimeoutToUse(scopeParms.MemoryDepth, false);

			if (m_eReuse < FBDType.EReuse.SETUP)
			{
				bResult = DisplaySeSignal(eSignalHalf, scopeParms);
				if (!bResult) return false;
			}
			else
			{
				// We should never get in here.
				AgtAppUtilClass.UserMsg.Tell("Invalid request...cannot reuse setup", AgtAppUtilClass.UserMsg.EMsgType.Debug);
			}

			// m_strSeSource was set by DisplaySeSignal; when setup is reused it still names the
			// channel chosen by the previous test.
			Scope.Output(":MEAS:VMAX " + m_strSeSource);
			bResult = CUST_GetMeasStatsStep.s_obj.Execute(
				"MeasVtxIdleSe", "V max"
			);

			return bResult;
		}

		public bool VxIdleSeDcTest(FBDType.ESignalHalf eSignalHalf)
		{
			if (IsSourceDiffProbe())
			{
				WarnCantUseDiffProbe("single-ended");
				return false;
			}

			bool bResult;
			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();

			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				FBDType.AcqParmsDut dutParms = new FBDType.AcqParmsDut();
				dutParms.ElectricalIdle = true;
				FBDType.EResult eResult = Acquire(eSignalHalf, dutParms, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			Scope.Timeout = FBDUtils.GetTimeoutToUse(scopeParms.MemoryDepth, false);

			if (m_eReuse < FBDType.EReuse.SETUP)
			{
				bResult = DisplaySeSignal(eSignalHalf, scopeParms);
				if (!bResult) return false;
			}
			else
			{
				// We should never get in here.
				AgtAppUtilClass.UserMsg.Tell("Invalid request...cannot reuse setup", AgtAppUtilClass.UserMsg.EMsgType.Debug);
			}

			Scope.Output(":MEAS:VAV DISP," + m_strSeSource);
			bResult = CUST_GetMeasStatsStep.s_obj.Execute(
				"MeasVtxIdleSeDc", "V avg"
			);

			return bResult;
		}

		/// <summary>
		/// Differential peak-to-peak with the DUT in electrical idle; unlike the single-ended idle
		/// tests it also runs with a diff probe.
		/// </summary>
		public bool VxIdleDiffTest()
		{
			bool bResult;
			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();

			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				FBDType.AcqParmsDut dutParms = new FBDType.AcqParmsDut();
				dutParms.ElectricalIdle = true;
				FBDType.EResult eResult = Acquire(FBDType.ESignalHalf.BOTH, dutParms, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			Scope.Timeout = FBDUtils.GetTimeoutToUse(scopeParms.MemoryDepth, true);

			if (m_eReuse < FBDType.EReuse.SETUP)
			{
				DisplayDiffSignal(scopeParms);
			}
			else
			{
				// We should never get in here.
				AgtAppUtilClass.UserMsg.Tell("Invalid request...cannot reuse setup", AgtAppUtilClass.UserMsg.EMsgType.Debug);
			}

			Scope.Output(":MEAS:VPP " + m_strDiffSource);
			bResult = CUST_GetMeasStatsStep.s_obj.Execute(
				"MeasVtxIdleDiff", "V p-p"
			);

			return bResult;
		}

		/// <summary>
		/// Measures rise or fall time, strEdge being Ris or Fall, on the differential signal with
		/// 20, 50 and 80 percent thresholds taken from the signal's top and base, and caches the
		/// mean per swing for TEdgeMismatchTest. With bCalculateMeanOnly it stops after caching;
		/// otherwise it also computes the worst value against the pass limits and zooms to it.
		/// </summary>
		public bool TEdgeTest(string strEdge, FBDType.ESwing eSwing, FBDType.EDeemphasis eDeemphasis, bool bCalculateMeanOnly)
		{
			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();

			// Short circuit acquisition/setup for speed
			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				FBDType.AcqParmsDut dutParms = new FBDType.AcqParmsDut();
				dutParms.Swing = eSwing;
				dutParms.Deemphasis = eDeemphasis;
				FBDType.EResult eResult = Acquire(FBDType.ESignalHalf.BOTH, dutParms, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;

				// This first display only serves to measure top and base with standard thresholds;
				// the signal is displayed again below.
				DisplayDiffSignal(scopeParms);

				SetStandardThresholds();

				// Top and base are taken from the histogram only before the two levels are
				// queried.
				Scope.Output(":MEAS:DEF TOPB,HISTONLY");
				double nVTop = double.Parse(Scope.Query(":MEAS:VTOP? " + m_strDiffSource));
				double nVBase = double.Parse(Scope.Query(":MEAS:VBAS? " + m_strDiffSource));
				AgtAppUtilClass.AnalysisFunctions.HideAllSignals();
				double nDifference = nVTop - nVBase;
				// For example top 0.30 and base -0.30 give a difference of 0.60 and thresholds
				// 0.18, 0.00 and -0.18. These are only computed when acquiring; a reused
				// acquisition applies the values kept by an earlier TEdgeTest in the trial, which
				// are zero after PreTrial.
				m_nEdgeMeasUpperThreshold = 0.8 * nDifference + nVBase;
				m_nEdgeMeasMiddleThreshold = 0.5 * nDifference + nVBase;
				m_nEdgeMeasLowerThreshold = 0.2 * nDifference + nVBase;
			}

			Scope.Timeout = FBDUtils.GetTimeoutToUse(scopeParms.MemoryDepth, true);

			// Construct desired measurement environment
			if (m_eReuse < FBDType.EReuse.SETUP)
			{
				DisplayDiffSignal(scopeParms);

				// Replaces the standard thresholds that DisplayDiffSignal has just set.
				Scope.Output(
					":MEAS:DEF THR,VOLT," +
					m_nEdgeMeasUpperThreshold + "," +
					m_nEdgeMeasMiddleThreshold + "," +
					m_nEdgeMeasLowerThreshold + ",ALL"
				);
				Scope.Output(":MEAS:JITT:STAT ON");
			}
			else
			{
				// We should never get in here.
				AgtAppUtilClass.UserMsg.Tell("Invalid request...cannot reuse setup", AgtAppUtilClass.UserMsg.EMsgType.Debug);
			}

			// Set whichever branch ran, so PostTest reports these percentages.
			m_strThresholdDescr = "80%,20%";

			Scope.Output(":MEAS:" + strEdge + " " + m_strDiffSource);
			bool bResult = CUST_GetMeasStatsStep.s_obj.Execute(
				"MeasTEdge", strEdge
			);
			if (!bResult) return false;

			// MeasTEdge_mean comes from the CUST_GetMeasStatsStep call just above.
			double nEdgeMean = Eval.GetVar("MeasTEdge_mean");

			if (strEdge == "Ris")
			{
				// Keyed by the swing's string form so means of different swings stay apart; a
				// later call for the same swing overwrites its entry.
				m_TEdgeRisingMean[FBDType.ToString(eSwing)] = nEdgeMean;
			}
			else
			{
				m_TEdgeFallingMean[FBDType.ToString(eSwing)] = nEdgeMean;
			}

			if (bCalculateMeanOnly)
			{
				return true;
			}

			double nPassLow = CurrentTestStep.Test.GetLastComplianceStep().PassLimits.DoubleMin;
			double nPassHigh = CurrentTestStep.Test.GetLastComplianceStep().PassLimits.DoubleMax;
			double nEdgeMin = m_Eval.GetVar("MeasTEdge_min");
			double nEdgeMax = m_Eval.GetVar("MeasTEdge_max");
			double nEdgeWorst = AgtAppUtilClass.AnalysisFunctions.ComputeWorstForRange(
			   nPassLow,
			   nPassHigh,
			   nEdgeMin,
			   nEdgeMax
		   );

			Eval.SetVar("MeasTEdge_worst", nEdgeWorst);

			ShowWorstInContext(nEdgeWorst == nEdgeMin ? "MIN" : "MAX", false);

			return true;
		}

		/// <summary>
		/// Reports the absolute difference between the rise and fall means for one swing, using the
		/// means TEdgeTest cached in this trial and measuring whichever is missing. A cached mean
		/// of exactly zero counts as missing.
		/// </summary>
		public bool TEdgeMismatchTest(FBDType.ESwing eSwing, FBDType.EDeemphasis eDeemphasis)
		{
			bool bResult;

			double nRisingMean = 0;
			double nFallingMean = 0;

			if (m_TEdgeRisingMean.Contains(FBDType.ToString(eSwing)))
			{
				nRisingMean = (double)m_TEdgeRisingMean[FBDType.ToString(eSwing)];
			}
			
			if (m_TEdgeFallingMean.Contains(FBDType.ToString(eSwing)))
			{
				nFallingMean = (double)m_TEdgeFallingMean[FBDType.ToString(eSwing)];
			}

			// When only the fall mean is cached, the rise is measured on the existing acquisition;
			// when neither is cached, the rise uses the reuse level PreTest chose, which may
			// acquire.
			if (nRisingMean == 0)
			{
				if (nFallingMean != 0)
				{
					// The fall time is cached but the rise time is not; force reuse of the
					// previous acquisition by pretending the previous test was the no-PRBS one.
					m_PreviousTestId = 22099;
					m_eReuse = DetermineReusability();
				}

				bResult = TEdgeTest("Ris", eSwing, eDeemphasis, true);
				// Clears the rise measurement before the fall measurement is added.
				Scope.Output(":MEAS:CLEAR");
				if (!bResult) return false;
				nRisingMean = (double)m_TEdgeRisingMean[FBDType.ToString(eSwing)];
			}

			if (nFallingMean == 0)
			{
				// See above.

				m_PreviousTestId = 22099;
				m_eReuse = DetermineReusability();

				bResult = TEdgeTest("Fall", eSwing, eDeemphasis, true);  
				Scope.Output(":MEAS:CLEAR");
				if (!bResult) return false;
				nFallingMean = (double)m_TEdgeFallingMean[FBDType.ToString(eSwing)];
			}

			m_Eval.SetVar(
				"MeasTEdge_risemean",
				nRisingMean
			);

			m_Eval.SetVar(
				"MeasTEdge_fallmean",
				nFallingMean
			);

			// For example rise mean 60e-12 and fall mean 55e-12 give a mismatch of 5e-12.
			double nEdgeMismatch = Math.Abs(nRisingMean - nFallingMean);

			m_Eval.SetVar(
				"MeasTEdge_mismatch",
				nEdgeMismatch
			);

			return true;
		}

		/// <summary>
		/// Measures differential edge time with the fixed N_ERDIFF thresholds and turns it into an
		/// edge rate as 300 mV divided by the time in nanoseconds; the shortest time gives the
		/// maximum rate and the longest the minimum.
		/// </summary>
		public bool ErDiffTest(FBDType.ESignal eSignal, string strEdge, bool bCalculateMeanOnly)
		{
			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();

			// Short circuit acquisition/setup for speed
			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				FBDType.AcqParmsDut dutParms = new FBDType.AcqParmsDut();
				// The sample rate comes from configuration instead of the parameter default.
				scopeParms.SampleRate = Double.Parse(FBDUtils.GetConfigVal("SampleRate"));
				FBDType.EResult eResult = Acquire(FBDType.ESignalHalf.BOTH, dutParms, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			Scope.Timeout = FBDUtils.GetTimeoutToUse(scopeParms.MemoryDepth, true);

			// Construct desired measurement environment
			if (m_eReuse < FBDType.EReuse.SETUP)
			{
				DisplayDiffSignal(scopeParms);

				Scope.Output(
					":MEAS:DEF THR,VOLT," +
					FBDType.N_ERDIFF_UPPER_THRESHOLD + ",0," +
					FBDType.N_ERDIFF_LOWER_THRESHOLD + ",ALL"
				);
				Scope.Output(":MEAS:JITT:STAT ON");
			}
			else
			{
				// We should never get in here.
				AgtAppUtilClass.UserMsg.Tell("Invalid request...cannot reuse setup", AgtAppUtilClass.UserMsg.EMsgType.Debug);
			}

			m_strThresholdDescr = FBDType.N_ERDIFF_UPPER_THRESHOLD + "," + FBDType.N_ERDIFF_LOWER_THRESHOLD;

			Scope.Output(":MEAS:" + strEdge + " " + m_strDiffSource);
			bool bResult = CUST_GetMeasStatsStep.s_obj.Execute(
				"MeasTEdge", strEdge
			);
			if (!bResult) return false;

			double nSwing = 300.0e-3;
			double nTr = Eval.GetVar("MeasTEdge_mean"); // In seconds
			// For example a mean edge time of 100e-12 s is 0.1 ns, so 0.3 / 0.1 gives 3 V/ns.
			double nEmphasis = nSwing / (nTr / 1e-9);

			// With bCalculateMeanOnly no MeasEr variable is stored; only the MeasTEdge values from
			// the statistics step remain.
			if (bCalculateMeanOnly)
			{
				return true;
			}

			m_Eval.SetVar(
				"MeasEr_edgetime_mean",
				Eval.GetVar("MeasTEdge_mean")
			);

			m_Eval.SetVar(
				"MeasEr_swing",
				nSwing
			);

			// MeasEr_current converts the latest single edge time that the statistics step stored.
			m_Eval.SetVar(
				"MeasEr_current",
				nSwing / (Eval.GetVar("MeasTEdge_current") / 1e-9)
			);

			// The minimum rate divides by the longest edge time and the maximum rate by the
			// shortest.
			m_Eval.SetVar(
				"MeasEr_min",
				nSwing / (Eval.GetVar("MeasTEdge_max") / 1e-9)
			);

			m_Eval.SetVar(
				"MeasEr_max",
				nSwing / (Eval.GetVar("MeasTEdge_min") / 1e-9)
			);

			m_Eval.SetVar(
				"MeasEr_mean",
				nEmphasis
			);

			// The standard deviation of the edge time is put through the same swing-over-time
			// conversion.
			m_Eval.SetVar(
				"MeasEr_std",
				nSwing / (Eval.GetVar("MeasTEdge_std") / 1e-9)
			);

			m_Eval.SetVar(
				"MeasEr_count",
				Eval.GetVar("MeasTEdge_count")
			);

			double nPassLow = CurrentTestStep.Test.GetLastComplianceStep().PassLimits.DoubleMin;
			double nPassHigh = CurrentTestStep.Test.GetLastComplianceStep().PassLimits.DoubleMax;
			double nEmphasisMin = m_Eval.GetVar("MeasEr_min");
			double nEmphasisMax = m_Eval.GetVar("MeasEr_max");
			double nEmphasisWorst = AgtAppUtilClass.AnalysisFunctions.ComputeWorstForRange(
			   nPassLow,
			   nPassHigh,
			   nEmphasisMin,
			   nEmphasisMax
		   );

			Eval.SetVar("MeasEr_worst", nEmphasisWorst);

			ShowWorstInContext(nEmphasisWorst == nEmphasisMin ? "MIN" : "MAX", false);
			
			return true;
		}

		/// <summary>
		/// Always acquires, whatever the reuse level, then measures single-ended rising edges on
		/// the lower channel and falling edges on the upper one around the crossing voltage, and
		/// reports the percentage mismatch between the two directions. The crossing voltage is read
		/// from MeasVCross_median, which VCrossTest stores, so that value must already be in the
		/// evaluator.
		/// </summary>
		public bool ErMismatchTest()
		{
			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();

			FBDType.EResult eResult = Acquire(FBDType.ESignalHalf.BOTH, scopeParms);
			if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			Scope.Timeout = FBDUtils.GetTimeoutToUse(scopeParms.MemoryDepth, true);

			double nPosEndErMaxLimit;
			double nPosEndErMinLimit;
			bool bResult = CalculateSingleEndedEdgeRates(out nPosEndErMaxLimit, out nPosEndErMinLimit, FBDType.ESignalHalf.POSITIVE, "Ris", m_strLowerChannel, scopeParms);
			if (!bResult) return false;

			double nNegEndErMaxLimit;
			double nNegEndErMinLimit;
			bResult = CalculateSingleEndedEdgeRates(out nNegEndErMaxLimit, out nNegEndErMinLimit, FBDType.ESignalHalf.NEGATIVE, "Fall", m_strUpperChannel, scopeParms);
			if (!bResult) return false;

			m_Eval.SetVar("PosEnd_risemin", nPosEndErMinLimit);
			m_Eval.SetVar("PosEnd_risemax", nPosEndErMaxLimit);
			m_Eval.SetVar("NegEnd_fallmin", nNegEndErMinLimit);
			m_Eval.SetVar("NegEnd_fallmax", nNegEndErMaxLimit);

			// Mismatch is the largest difference between the edge rates of the two directions,
			// as a percentage of the smallest minimum edge rate.
			double nJr1 = Math.Abs(nPosEndErMaxLimit - nNegEndErMinLimit);
			// The two cross differences pair each direction's fastest rate with the other
			// direction's slowest.
			double nJr2 = Math.Abs(nNegEndErMaxLimit - nPosEndErMinLimit);
			double nJEr = nJr1 > nJr2 ? nJr1 : nJr2;

			double nRr = nPosEndErMinLimit < nNegEndErMinLimit ? nPosEndErMinLimit : nNegEndErMinLimit;

			// For example rise rates 3.0 to 4.0 and fall rates 2.5 to 3.5 V/ns: |4.0 - 2.5| = 1.5
			// and |3.5 - 3.0| = 0.5, so 1.5 / 2.5 gives 60 percent.
			double nPercentageMismatch = 100 * (nJEr / nRr);
			m_Eval.SetVar(
				"MeasEr_mismatch",
				nPercentageMismatch);

			return true;
		}

		/// <summary>
		/// Shows one single-ended half, sets thresholds 75 mV either side of the crossing voltage,
		/// measures the edge on strChannel and turns the longest and shortest edge times into
		/// minimum and maximum rates for a 150 mV step. After a failed measurement both outputs are
		/// zero and false is returned.
		/// </summary>
		private bool CalculateSingleEndedEdgeRates(out double nMaxEdgeRate, out double nMinEdgeRate, FBDType.ESignalHalf signalHalf, string strEdge, string strChannel, FBDType.AcqParmsScope scopeParms)
		{
			DisplaySeSignal(signalHalf, scopeParms);

			double nVCross = m_Eval.GetVar("MeasVCross_median");
			// The threshold description is formatted here for PostTest's report.
			string strV1 = AgtAppUtilClass.Utils.FormatSci(nVCross, "1E-3") + "V";
			string strV2 = AgtAppUtilClass.Utils.FormatSci(0.075, ".001E-3") + "V";
			m_strThresholdDescr = strV1 + " +/- " + strV2;

			// 75mV above and below the cross point
			Scope.Output(
				":MEAS:DEF THR,VOLT," +
				(nVCross + 0.075) + "," +
				nVCross + "," +
				(nVCross - 0.075) + ",ALL"
			);
			Scope.Output(":MEAS:JITT:STAT ON");
			Scope.Output(":MEAS:" + strEdge + " " + strChannel);

			bool bResult = CUST_GetMeasStatsStep.s_obj.Execute(
				"MeasTEdge", strEdge
			);

			if (!bResult)
			{
				nMaxEdgeRate = 0.0;
				nMinEdgeRate = 0.0;
				return false;
			}

			double nAmplitude = 150.0e-3;

			double nTr = Eval.GetVar("MeasTEdge_max"); // In seconds
			// For example a longest edge of 50e-12 s is 0.05 ns, so 0.150 / 0.05 gives a minimum
			// rate of 3 V/ns.
			nMinEdgeRate = nAmplitude / (nTr / 1e-9);

			nTr = Eval.GetVar("MeasTEdge_min");	// In seconds
			nMaxEdgeRate = nAmplitude / (nTr / 1e-9);

			return true;
		}

		/// <summary>
		/// Duty cycle of the differential signal on rising edges, with the worst value against the
		/// pass limits and a zoom on it.
		/// </summary>
		public bool DutyTest()
		{
			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();

			// Short circuit acquisition/setup for speed
			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				FBDType.AcqParmsDut dutParms = new FBDType.AcqParmsDut();
				scopeParms.SampleRate = Double.Parse(FBDUtils.GetConfigVal("SampleRate"));
				FBDType.EResult eResult = Acquire(FBDType.ESignalHalf.BOTH, dutParms, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			Scope.Timeout = FBDUtils.GetTimeoutToUse(scopeParms.MemoryDepth, true);

			// Construct desired measurement environment
			if (m_eReuse < FBDType.EReuse.SETUP)
			{
				DisplayDiffSignal(scopeParms);
			}

			Scope.Output(":MEAS:JITT:STAT ON");
			Scope.Output(":MEAS:DUTY " + m_strDiffSource + ",Ris");

			bool bResult = CUST_GetMeasStatsStep.s_obj.Execute(
				"MeasDuty", "Duty"
			);
			if (!bResult) return false;

			double nPassLow = CurrentTestStep.Test.GetLastComplianceStep().PassLimits.DoubleMin;
			double nPassHigh = CurrentTestStep.Test.GetLastComplianceStep().PassLimits.DoubleMax;
			double nDutyMin = m_Eval.GetVar("MeasDuty_min");
			double nDutyMax = m_Eval.GetVar("MeasDuty_max");
			double nDutyWorst = AgtAppUtilClass.AnalysisFunctions.ComputeWorstForRange(nPassLow, nPassHigh, nDutyMin, nDutyMax);

			m_Eval.SetVar("MeasDuty_worst", nDutyWorst);

			ShowWorstInContext(nDutyWorst == nDutyMin ? "MIN" : "MAX", false);

			return true;
		}

		/// <summary>
		/// Runs a mask test on the differential eye: acquires, with deembedding off when the
		/// authority is SigTest, builds the eye, loads the mask file chosen by authority,
		/// direction, bit type, deemphasis and swing, scales the mask to one unit interval centred
		/// at zero and to 650 mV either side, then folds by bit type and reports the authority.
		/// </summary>
		public bool MaskTest(string strTxRx, FBDType.EBitType eBitType, FBDType.ESwing eSwing, FBDType.EDeemphasis eDeemphasis)
		{
			FBDType.EResult eResult;
			string strAuthority = FBDUtils.GetConfigVal("Authority");
			FBDType.EAuthority eAuthority = FBDType.ToEAuthority(strAuthority);

			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();

			// Short circuit acquisition/setup for speed
			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				if (eAuthority == FBDType.EAuthority.SIGTEST)
				{
					// Reset any PC scaling
					SetProbeExternalGain(FBDType.N_DEEMBED_OFF);
					// The scope parameters carry the same deembed value as the probe gain, which
					// PreviousAcqHasSameVerticalCharacteristics compares with the last
					// acquisition.
					scopeParms.Deembed = FBDType.N_DEEMBED_OFF;
				}

				FBDType.AcqParmsDut dutParms = new FBDType.AcqParmsDut();
				dutParms.Swing = eSwing;
				dutParms.Deemphasis = eDeemphasis;
				eResult = Acquire(FBDType.ESignalHalf.BOTH, dutParms, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			Scope.Timeout = FBDUtils.GetTimeoutToUse(scopeParms.MemoryDepth, true);

			// Construct desired measurement environment
			if (m_eReuse < FBDType.EReuse.SETUP)
			{
				DisplayDiffSignal(scopeParms);
			}

			// The eye is built in two parts so the mask can be loaded and scaled between enabling
			// mask test and folding.
			eResult = GenerateRealtimeEyePartA(ToTriggerLevel(FBDType.ESignalHalf.BOTH, eSwing), scopeParms, true, true);
			if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;

			Scope.Output(":MTEST:LOAD '" +
					FBDUtils.MakeMaskFileName(eAuthority, strTxRx, eBitType, eDeemphasis, eSwing) +
					"'")			;
			// Binding is turned off while the scale values are set and turned back on afterwards.
			Scope.Output(":MTES:SCAL:BIND OFF");

			switch (Speed)
			{
				case FBDType.ESpeed.Gbs_3_2:
					// X1 is minus half and XDEL one unit interval at each speed: 156.25 ps is half
					// of 312.5 ps at 3.2 Gb/s.
					Scope.Output(":MTES:SCAL:X1 -156.25E-12");
					Scope.Output(":MTES:SCAL:XDEL 312.5E-12");
					break;
				case FBDType.ESpeed.Gbs_4_0:
					Scope.Output(":MTES:SCAL:X1 -125E-12");
					Scope.Output(":MTES:SCAL:XDEL 250E-12");
					break;
				case FBDType.ESpeed.Gbs_4_8:
					Scope.Output(":MTES:SCAL:X1 -104.17E-12");
					Scope.Output(":MTES:SCAL:XDEL 208.33E-12");
					break;
			}

			Scope.Output(":MTES:SCAL:Y1 -650E-03");
			Scope.Output(":MTES:SCAL:Y2 650E-03");

			Scope.Output(":MTES:SCAL:BIND ON");

			// Reapplies the standard thresholds from the last DisplaySignal measurement before
			// folding.
			SetStandardThresholds();
			GenerateRealtimeEyePartB(eBitType);			

			Scope.Output(":MTES:AFIT NONE");

			FBDUtils.ReportMeas("Authority", strAuthority);

			return true;
		}

		/// <summary>
		/// Default overload that also sets the horizontal scale.
		/// </summary>
		public FBDType.EResult GenerateRealtimeEye(FBDType.EBitType eBitType, string strTriggerLevel, FBDType.AcqParmsScope scopeParms, bool bConfigureClockRecovery)
		{
			return GenerateRealtimeEye(eBitType, strTriggerLevel, scopeParms, bConfigureClockRecovery, true);
		}

		/// <summary>
		/// Builds a realtime eye by running PartA and PartB in order, then digitizes again, waits
		/// and queries the point count, discarding the answer. A failure in PartA is returned
		/// without folding or digitizing.
		/// </summary>
		public FBDType.EResult GenerateRealtimeEye(FBDType.EBitType eBitType, string strTriggerLevel, FBDType.AcqParmsScope scopeParms, bool bConfigureClockRecovery, bool bSetHorizontalScale)
		{
			FBDType.EResult eResult;
			FBDUtils.WriteToLog("RTE: bt " + eBitType + ", tl " + strTriggerLevel + ", sp " + scopeParms + ", cr " + bConfigureClockRecovery);
			eResult = GenerateRealtimeEyePartA(strTriggerLevel, scopeParms, bConfigureClockRecovery, bSetHorizontalScale);
			if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return eResult;
			GenerateRealtimeEyePartB(eBitType);

			// Must acquire again in case setup changed.
			// This ensures only valid data from the current
			// acquisition settings is used for the measurement.

			Scope.Output(":DIG");	// DIGitize
			FBDUtils.WaitComplete("1");
			Scope.QueryDouble(":WAV:POIN?");

			return eResult;
		}

		/// <summary>
		/// Clears the display, triggers on m_strTriggerSource with the given level, optionally sets
		/// the eye horizontal scale for the speed, centres the timebase, turns on color grade,
		/// optionally configures clock recovery and finally enables mask test.
		/// </summary>
		public FBDType.EResult GenerateRealtimeEyePartA(String strTriggerLevel, FBDType.AcqParmsScope scopeParms, bool bConfigureClockRecovery, bool bSetHorizontalScale)
		{
			Scope.Output(":CDIS");
			FBDUtils.ConfigureTrigger(m_strTriggerSource, strTriggerLevel);
			if (bSetHorizontalScale)
			{
				// An unknown speed yields an empty scale string, which is still sent.
				Scope.Output(":TIM:SCALE " + ConfigureRealtimeEyeHorizontalScale());
			}
			Scope.Output(":TIM:POS 0");
			Scope.Output(":TIM:REF CENT");
			Scope.Output(":DISP:CGRADE ON");

			if (bConfigureClockRecovery)
			{
				FBDType.EResult eResult = ConfigureClockRecovery();
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return eResult;
			}

			Scope.Output(":MTEST:ENABLE ON");

			return FBDType.EResult.SUCCESS;
		}

		/// <summary>
		/// The bit type enum's name is sent as the fold selection, for example TRANSITION.
		/// </summary>
		public void GenerateRealtimeEyePartB(FBDType.EBitType eBitType)
		{
			Scope.Output(":MTES:FOLD ON");
			Scope.Output(":MTES:FOLD:BITS " + eBitType);
		}

		/// <summary>
		/// Clean and reference clocks use a fixed automatic clock. Other signals recover the clock
		/// at the selected speed: data at the line rate with a loop bandwidth per speed, other
		/// signals at the clock frequency with an empty bandwidth field.
		/// </summary>
		public FBDType.EResult ConfigureClockRecovery()
		{
			if (DutModel.I().Signal == FBDType.ESignal.CLEAN_CLOCK || DutModel.I().Signal == FBDType.ESignal.REF_CLOCK)
			{
				Scope.Output(":MEASure:CLOCk:METHod FIX,AUTO");
				return FBDType.EResult.SUCCESS;
			}

			string strFreq;
			string strRange = "";

			// Recover the clock at the data rate (or clock rate) of the selected speed.
			switch (Speed)
			{
				case FBDType.ESpeed.Gbs_3_2:
					if (DutModel.I().Signal == FBDType.ESignal.DATA)
					{
						strFreq = "3.2E+09";
						strRange = FBDType.STR_CLOCK_RECOVERY_LOOP_BANDWIDTH_3_2GB;
					}
					else
					{
						strFreq = "133E+06";
					}
					break;
				case FBDType.ESpeed.Gbs_4_0:
					if (DutModel.I().Signal == FBDType.ESignal.DATA)
					{
						strFreq = "4.0E+09";
						strRange = FBDType.STR_CLOCK_RECOVERY_LOOP_BANDWIDTH_4_0GB;
					}
					else
					{
						strFreq = "167E+06";
					}
					break;
				case FBDType.ESpeed.Gbs_4_8:
					if (DutModel.I().Signal == FBDType.ESignal.DATA)
					{
						strFreq = "4.8E+09";
						strRange = FBDType.STR_CLOCK_RECOVERY_LOOP_BANDWIDTH_4_8GB;
					}
					else
					{
						strFreq = "200E+06";
					}
					break;
				default:
					AgtAppUtilClass.UserMsg.Tell("Unknown data rate: " + Speed, AgtAppUtilClass.UserMsg.EMsgType.Debug);
					return FBDType.EResult.INTERNAL_ERROR_UNHANDLED_ENUM_VALUE;
			}

			// For example data at Gbs_4_0 sends the method constant, 4.0E+09, the 4.0 Gb loop
			// bandwidth constant and the minimum damping factor.
			Scope.Output(
				":MEASure:CLOCk:METHod " + FBDType.STR_CLOCK_RECOVERY_METHOD + "," +
				strFreq + "," +
				strRange + "," + FBDType.STR_CLOCK_RECOVERY_DAMPING_FACTOR_MIN
			);

			return FBDType.EResult.SUCCESS;
		}

		/// <summary>
		/// Measures total, random and deterministic jitter at BER E12 by digitizing repeatedly
		/// until the scope's jitter analysis reports at least the configured number of transitions,
		/// then stores TJ, RJ, DJ and the transition count. When PreTest chose MEASUREMENT reuse
		/// the loop is skipped and the result cached earlier in the trial is reported.
		/// </summary>
		public bool DataJitterTest(FBDType.ESwing eSwing, FBDType.EDeemphasis eDeemphasis)
		{
			// Minimum memory for BER 1E-12
			FBDType.EResult eResult;
			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();
			scopeParms.MinMemoryDepthToUse = 2e6;
			
			
			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				FBDType.AcqParmsDut dutParms = new FBDType.AcqParmsDut();
				dutParms.Swing = eSwing;
				dutParms.Deemphasis = eDeemphasis;
				eResult = Acquire(FBDType.ESignalHalf.BOTH, dutParms, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			Scope.Timeout = FBDUtils.GetTimeoutToUse(scopeParms.MemoryDepth, true);

			if (m_eReuse < FBDType.EReuse.SETUP)
			{
				Scope.Output(":MEASure:JITTer:STATistics ON");

				eResult = ConfigureClockRecovery();
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;

				Scope.Output(":MEAS:RJDJ:BER E12");

				DisplayDiffSignal(scopeParms);
			}

			if (m_eReuse < FBDType.EReuse.MEASUREMENT)
			{
				Scope.Output(":CDIS");

				// The JitterGraph settings are combined by bitwise OR, so settings 1 and 4 request
				// 5.
				int nGraphsToAcquire = 0;
				nGraphsToAcquire |= Int32.Parse(FBDUtils.GetConfigVal("JitterGraph1"));
				nGraphsToAcquire |= Int32.Parse(FBDUtils.GetConfigVal("JitterGraph2"));
				nGraphsToAcquire |= Int32.Parse(FBDUtils.GetConfigVal("JitterGraph3"));
				nGraphsToAcquire |= Int32.Parse(FBDUtils.GetConfigVal("JitterGraph4"));
				Scope.Output(":MEAS:RJDJ:GRAphs " + nGraphsToAcquire);
				
				Scope.Output(":MEAS:RJDJ:STATE ON");

				// NumDataTransitions is scaled by 1000, so a setting of 500 requires 500000
				// transitions.
				double nRequiredNumTransitions = 1000.0 * Double.Parse(FBDUtils.GetConfigVal("NumDataTransitions"));

				// Ensure that any previous data jitter measurements
				// are completed before starting the new acqusition.
				Scope.Query("*OPC?");

				// A fresh result starts the loop from its initial transition count.
				m_DataJitterResult = new JitterResult();
				// Each pass replaces the whole result, so the count compared is the one the scope
				// reports after each acquisition, not a sum kept here.
				while (m_DataJitterResult.Transitions < nRequiredNumTransitions)
				{
					Scope.Output(":DIG");	// DIGitize single acquisition
					Scope.Query("*OPC?");	// Make sure it's done.

					m_DataJitterResult = AgtAppUtilClass.AnalysisFunctions.ParseJitterResult(
						Scope.Query(":MEAS:RJDJ:ALL?")
					);

					Scope.Query("*OPC?");	// Make sure that any calculations we need
					// are actually done before deciding if there
					// was a problem with this acqusition/analysis.

					if (!m_DataJitterResult.Valid)
					{
						AgtAppUtilClass.UserMsg.Tell("Unable to perform BER E12 jitter measurement. ", AgtAppUtilClass.UserMsg.EMsgType.Failure);
						return false;
					}

					double nPercentComplete = m_DataJitterResult.Transitions / nRequiredNumTransitions;
					// Progress is capped at 1.0; for example 600000 of 500000 transitions still
					// shows complete.
					m_CurrentTestStep.PercentComplete =
						nPercentComplete > 1.0 ? 1.0 : nPercentComplete;
				}
			}

			m_Eval.SetVar(
				"MeasTJ_current",
				m_DataJitterResult.TJ
			);
				
			m_Eval.SetVar(
				"MeasRJ_current",
				m_DataJitterResult.RJ
			);
			m_Eval.SetVar(
				"MeasDJ_current",
				m_DataJitterResult.DJ
			);

			m_Eval.SetVar(
				"MeasJitter_transitions",
				m_DataJitterResult.Transitions
			);
								
			return true;
		}

		/// <summary>
		/// Estimates the remaining acquisitions from the average transitions per acquisition so
		/// far, capped at 10; for example 300 transitions over 3 acquisitions with 1000 required
		/// give 700 / 101, about 6.9.
		/// </summary>
		private static double CalcRemainingAcqsNeeded(double nNumTransitionsRequired, double nNumTransitionsSoFar, double nNumAcqsSoFar)
		{
			double nTransitionsPerAcq = nNumTransitionsSoFar / nNumAcqsSoFar;
			double n = (nNumTransitionsRequired - nNumTransitionsSoFar) / (nTransitionsPerAcq + 1);
			if (n < 10)
			{
				return n;
			}
			else
			{
				return 10;
			}
		}

		/// <summary>
		/// Frequency of rising edges on the differential source, with the worst value against the
		/// pass limits and a zoom on it.
		/// </summary>
		public bool ClkFrequencyTest()
		{
			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();

			// Short circuit acquisition/setup for speed
			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				scopeParms.SampleRate = Double.Parse(FBDUtils.GetConfigVal("SampleRate"));
				FBDType.EResult eResult = Acquire(FBDType.ESignalHalf.BOTH, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			Scope.Timeout = FBDUtils.GetTimeoutToUse(scopeParms.MemoryDepth, true);

			// Construct desired measurement environment
			if (m_eReuse < FBDType.EReuse.SETUP)
			{
				DisplayDiffSignal(scopeParms);
			}

			Scope.Output(":MEASure:FREQuency " + m_strDiffSource + ",RISing");
			bool bResult = CUST_GetMeasStatsStep.s_obj.Execute(
				"MeasClkFreq", "Frequency"
			);
			if (!bResult) return false;

			double nPassLow = CurrentTestStep.Test.GetLastComplianceStep().PassLimits.DoubleMin;
			double nPassHigh = CurrentTestStep.Test.GetLastComplianceStep().PassLimits.DoubleMax;
			double nFreqMin = m_Eval.GetVar("MeasClkFreq_min");
			double nFreqMax = m_Eval.GetVar("MeasClkFreq_max");
			double nFreqWorst = AgtAppUtilClass.AnalysisFunctions.ComputeWorstForRange(nPassLow, nPassHigh, nFreqMin, nFreqMax);

			m_Eval.SetVar("MeasClkFreq_worst", nFreqWorst);

			ShowWorstInContext(nFreqWorst == nFreqMin ? "MIN" : "MAX", false);

			return true;
		}

		/// <summary>
		/// strMinMax completes the scope command, so MIN or MAX measures VMIN or VMAX on the chosen
		/// half's channel; either way the statistics go to the MeasClkSeV variables.
		/// </summary>
		public bool ClkSeVMinMaxTest(FBDType.ESignalHalf eSignalHalf, string strMinMax)
		{
			// Single-ended measurements are not possible on a diff probe.
			if (IsSourceDiffProbe())
			{
				WarnCantUseDiffProbe("single-ended");
				return false;
			}

			bool bResult;
			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();

			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				scopeParms.SampleRate = Double.Parse(FBDUtils.GetConfigVal("SampleRate"));
				FBDType.EResult eResult = Acquire(eSignalHalf, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			Scope.Timeout = FBDUtils.GetTimeoutToUse(scopeParms.MemoryDepth, false);

			if (m_eReuse < FBDType.EReuse.SETUP)
			{
				bResult = DisplaySeSignal(eSignalHalf, scopeParms);
				if (!bResult) return false;
			}

			Scope.Output(":MEASure:V" + strMinMax + " " + m_strSeSource);
			bResult = CUST_GetMeasStatsStep.s_obj.Execute(
				"MeasClkSeV", "V"
			);
			if (!bResult) return false;

			return true;
		}

		/// <summary>
		/// Reads the high (POS_0) or low (NEG_0) level of a differential clock eye. Reference
		/// clocks store one bound, the POS_0 minimum for HIGH and the NEG_0 maximum otherwise;
		/// other clocks store a worst case of both bounds against the pass limits. Any strHighLow
		/// other than HIGH takes the low branch.
		/// </summary>
		public bool ClkDiffVHighLowTest(FBDType.ESignal eSignal, string strHighLow)
		{
			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();

			// Short circuit acquisition/setup for speed
			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				scopeParms.SampleRate = Double.Parse(FBDUtils.GetConfigVal("SampleRate"));
				FBDType.EResult eResult = Acquire(FBDType.ESignalHalf.BOTH, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			Scope.Timeout = FBDUtils.GetTimeoutToUse(FBDUtils.GetRequestedMemoryDepth(), true);

			// Construct desired measurement environment
			if (m_eReuse < FBDType.EReuse.SETUP)
			{
				DisplayDiffSignal(scopeParms);

				// m_strTriggerLevel was set by the last Acquire, which may belong to an earlier
				// test when the acquisition is reused.
				FBDType.EResult eResult = GenerateRealtimeEye(FBDType.EBitType.TRANSITION, m_strTriggerLevel, scopeParms, true);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			if (strHighLow == "HIGH")
			{
				double nMax = AgtAppUtilClass.AnalysisFunctions.GetEyeLocation(AgtAppUtilClass.AnalysisType.EEyeLocation.POS_0, "MIN");

				if (eSignal == FBDType.ESignal.REF_CLOCK)
				{
					m_Eval.SetVar(
						"MeasClkDiffHigh_min",
						nMax
					);
				}
				else
				{
					double nMin = AgtAppUtilClass.AnalysisFunctions.GetEyeLocation(AgtAppUtilClass.AnalysisType.EEyeLocation.POS_0, "MAX");
					double nPassLow = CurrentTestStep.Test.GetLastComplianceStep().PassLimits.DoubleMin;
					double nPassHigh = CurrentTestStep.Test.GetLastComplianceStep().PassLimits.DoubleMax;

					double nWorstCase = AgtAppUtilClass.AnalysisFunctions.ComputeWorstForRange(
						nPassLow, nPassHigh,
						nMax, nMin
					);

					m_Eval.SetVar(
						"MeasClkDiffHigh_worst",
						nWorstCase
					);
				}
			}
			else
			{
				double nMin = AgtAppUtilClass.AnalysisFunctions.GetEyeLocation(AgtAppUtilClass.AnalysisType.EEyeLocation.NEG_0, "MAX");

				if (eSignal == FBDType.ESignal.REF_CLOCK)
				{
					m_Eval.SetVar("MeasClkDiffLow_max", nMin);
				}
				else
				{
					double nMax = AgtAppUtilClass.AnalysisFunctions.GetEyeLocation(AgtAppUtilClass.AnalysisType.EEyeLocation.NEG_0, "MIN");

					double nPassLow = CurrentTestStep.Test.GetLastComplianceStep().PassLimits.DoubleMin;
					double nPassHigh = CurrentTestStep.Test.GetLastComplianceStep().PassLimits.DoubleMax;

					double nWorstCase = AgtAppUtilClass.AnalysisFunctions.ComputeWorstForRange(
						nPassLow, nPassHigh,
						nMax, nMin
					);

					m_Eval.SetVar("MeasClkDiffLow_worst", nWorstCase);
				}
			}

			return true;
		}

		/// <summary>
		/// Crossing voltage of the single-ended halves, read as histogram statistics from the
		/// window SetupVCross builds; a diff probe source fails at once with a message.
		/// </summary>
		public bool VCrossTest()
		{
			if (IsSourceDiffProbe())
			{
				WarnCantUseDiffProbe("crossing-point");
				return false;
			}

			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();

			// Short circuit acquisition/setup for speed
			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				scopeParms.SampleRate = Double.Parse(FBDUtils.GetConfigVal("SampleRate"));
				FBDType.EResult eResult = Acquire(FBDType.ESignalHalf.BOTH, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			Scope.Timeout = FBDUtils.GetTimeoutToUse(FBDUtils.GetRequestedMemoryDepth(), true);

			// Construct desired measurement environment
			bool bResult;
			if (m_eReuse < FBDType.EReuse.SETUP)
			{
				bResult = SetupVCross(scopeParms);
				if (!bResult) return false;
			}

			// Each measurement on histogram counts
			
			double nCompletion = 0;
			// Progress advances by one seventh before each of the seven steps and reaches 1.0
			// before the worst case is computed.
			double nNumMeasurements = 7;
			m_CurrentTestStep.PercentComplete = ++nCompletion / nNumMeasurements;

			double nMin = Double.Parse(Scope.Query(":MEASure:HISTogram:MIN?"));
			m_Eval.SetVar("MeasVCross_min", nMin);

			m_CurrentTestStep.PercentComplete = ++nCompletion / nNumMeasurements;
			double nMax = Double.Parse(Scope.Query(":MEASure:HISTogram:MAX?"));
			m_Eval.SetVar("MeasVCross_max", nMax);

			m_CurrentTestStep.PercentComplete = ++nCompletion / nNumMeasurements;
			double nMean = Double.Parse(Scope.Query(":MEASure:HISTogram:MEAN?"));
			m_Eval.SetVar("MeasVCross_mean", nMean);

			m_CurrentTestStep.PercentComplete = ++nCompletion / nNumMeasurements;
			double nMedian = Double.Parse(Scope.Query(":MEASure:HISTogram:MEDIAN?"));
			m_Eval.SetVar("MeasVCross_median", nMedian);

			m_CurrentTestStep.PercentComplete = ++nCompletion / nNumMeasurements;
			double nStdd = Double.Parse(Scope.Query(":MEASure:HISTogram:STDD?"));
			m_Eval.SetVar("MeasVCross_std", nStdd);

			m_CurrentTestStep.PercentComplete = ++nCompletion / nNumMeasurements;
			double nHits = Double.Parse(Scope.Query(":MEASure:HISTogram:HITS?"));
			m_Eval.SetVar("MeasVCross_count", nHits);

			m_CurrentTestStep.PercentComplete = ++nCompletion / nNumMeasurements;
			double nPassLow = CurrentTestStep.Test.GetLastComplianceStep().PassLimits.DoubleMin;
			double nPassHigh = CurrentTestStep.Test.GetLastComplianceStep().PassLimits.DoubleMax;
			// The worst case uses the histogram minimum and maximum of the crossing voltage.
			double nWorstCase = AgtAppUtilClass.AnalysisFunctions.ComputeWorstForRange(nPassLow, nPassHigh, nMin, nMax);
			m_Eval.SetVar("MeasVCross_worst", nWorstCase);

			return true;
		}

		/// <summary>
		/// Peak-to-peak spread of the same crossing-voltage histogram that VCrossTest reads.
		/// </summary>
		public bool VCrossDeltaTest()
		{
			if (IsSourceDiffProbe())
			{
				WarnCantUseDiffProbe("crossing-point");
				return false;
			}

			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();

			// Short circuit acquisition/setup for speed
			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				scopeParms.SampleRate = Double.Parse(FBDUtils.GetConfigVal("SampleRate"));
				FBDType.EResult eResult = Acquire(FBDType.ESignalHalf.BOTH, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			Scope.Timeout = FBDUtils.GetTimeoutToUse(FBDUtils.GetRequestedMemoryDepth(), true);

			// Construct desired measurement environment
			bool bResult;
			if (m_eReuse < FBDType.EReuse.SETUP)
			{
				bResult = SetupVCross(scopeParms);
				if (!bResult) return false;
			}

			double nPeakToPeak = Double.Parse(Scope.Query(":MEASure:HISTogram:PP?"));
			m_Eval.SetVar("MeasVCross_pp", nPeakToPeak);

			return true;
		}

		/// <summary>
		/// Builds a histogram of the crossing voltage: the differential signal supplies the rise
		/// time and the clock source, the single-ended halves are displayed, the differential
		/// thresholds are put back, one edge is fitted on screen, an eye is built without clock
		/// recovery or horizontal rescale, and a narrow vertical histogram window is placed at the
		/// centre on the lower channel.
		/// </summary>
		public bool SetupVCross(FBDType.AcqParmsScope scopeParms)
		{
			DisplayDiffSignal(scopeParms);

			// Displaying the single-ended signals below overwrites the standard
			// thresholds of the differential signal; keep them to restore afterwards.
			double nUpperThreshold = m_nStandardUpperThreshold;
			// Each DisplaySeSignal call overwrites all three standard thresholds, so all three are
			// saved.
			double nMiddleThreshold = m_nStandardMiddleThreshold;
			double nLowerThreshold = m_nStandardLowerThreshold;

			double nMaxRisetime = FBDUtils.GetMaxRisetime(m_strDiffSource);
			// Clock recovery follows rising edges of the differential source explicitly.
			Scope.Output(":MEASure:CLOCk:METHod EXPLICIT," + m_strDiffSource + ",RIS");

			DisplaySeSignal(FBDType.ESignalHalf.POSITIVE, scopeParms);
			DisplaySeSignal(FBDType.ESignalHalf.NEGATIVE, scopeParms);

			m_nStandardUpperThreshold = nUpperThreshold;
			m_nStandardMiddleThreshold = nMiddleThreshold;
			m_nStandardLowerThreshold = nLowerThreshold;

			SetStandardThresholds();

			FBDUtils.FitOneEdgeOnScreen(nMaxRisetime);

			// Passing false twice keeps this clock method and the fitted horizontal scale instead
			// of replacing them.
			FBDType.EResult eResult = GenerateRealtimeEye(FBDType.EBitType.TRANSITION, m_strTriggerLevel, scopeParms, false, false);
			if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;

			// Histogram is measuring trigger crossing point so
			// need to chop off data.
			Scope.Output(":HISTogram:WINDow:SOURce " + m_strLowerChannel);
			Scope.Output(":HISTogram:AXIS VERTICAL");
			// X1 and X2 at 0 place the window at the centre time, where PartA put the time
			// reference.
			Scope.Output(":HISTogram:WINDow:X1Position 0");
			Scope.Output(":HISTogram:WINDow:X2Position 0");
			Scope.Output(":HISTogram:WINDow:Y1Position -10");
			Scope.Output(":HISTogram:WINDow:Y2Position 10");

			Scope.Output(":HISTogram:MODE WAVEFORM ");

			// Must allow extra time for histogram to completely analize data
			FBDUtils.WaitComplete("1");

			return true;
		}

		/// <summary>
		/// Acquires with SSC on, measures the clock TIE trend on the differential source, gathers
		/// at least the configured number of unit intervals across repeated acquisitions and hands
		/// them, with the reciprocal of the measured frequency, to the jitter filter. Its raw and
		/// filtered peak-to-peak and AC RMS values are stored, and plot images are attached as
		/// ShowJitterFilterPlot selects.
		/// </summary>
		public bool RefClkJitterTest()
		{			
			// Selects which jitter filter plots are reported
			int nSelectedRenderGraph = Int32.Parse(FBDUtils.GetConfigVal( "ShowJitterFilterPlot"));

			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();
			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				FBDType.AcqParmsDut dutParms = new FBDType.AcqParmsDut();
				dutParms.SSC = FBDType.ESsc.ON;
				scopeParms.SampleRate = Double.Parse(FBDUtils.GetConfigVal("SampleRate"));
				scopeParms.MinMemoryDepthToUse = 2e6;	// Needed for getting actual data for jitter filter...
				scopeParms.MaxMemoryDepthToUse = 5e6;	// But we shouldn't take forever and a day
				FBDType.EResult eResult = Acquire(FBDType.ESignalHalf.BOTH, dutParms, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			Scope.Timeout = FBDUtils.GetTimeoutToUse(scopeParms.MemoryDepth, true);

			if (m_eReuse < FBDType.EReuse.MEASUREMENT)
			{
				DisplayDiffSignal(scopeParms);

				// The reciprocal of the measured rising-edge frequency is what the filter receives
				// as nSscRate.
				double nSscRate = 1 / Double.Parse(Scope.Query(":MEASure:FREQuency? " + m_strDiffSource + ",RISing"));

				Scope.Output(":CDIS");
				Scope.Output(":MEASure:JITTer:STATistics ON");
				
				Scope.Output(":MEASure:CLOCk:METHod FIXed, AUTO");

				Scope.Output(":MEASure:TIEClock2 " + m_strDiffSource + ", SECond, RISing, CLOCk");
				Scope.Output(":MEAS:JITT:TRENd ON");

				bool bResult = CUST_GetMeasStatsStep.s_obj.Execute("MeasTie", "TIE");
				if (!bResult) return false;

				// NumClockUI is scaled by 1000, so a setting of 100 asks for 100000 unit
				// intervals.
				int nNumClockUI = 1000 * Int32.Parse(FBDUtils.GetConfigVal("NumClockUI"));

				AgtAppUtilClass.MultiAcqWaveform observer = new AgtAppUtilClass.MultiAcqWaveform(nNumClockUI);

				// Kept in a field so a test reusing this measurement still reports MeasTie_count.
				m_nCumulativeRefClkUI = 0;
				while (m_nCumulativeRefClkUI < nNumClockUI)
				{
					Scope.Output(":DIG");
					FBDUtils.WaitComplete("1");
					ReadTrendDataFromScope(
						Scope,
						ref msTrendData, ref msTrendSize,
						ref msTrendXOrg, ref msTrendXInc, ref msTrendYOrg, ref msTrendYInc
					);
					// Each acquisition's trend points, indexes 0 to size - 1, are handed to the
					// observer, whose returned count of unit intervals is summed to drive the
					// loop.
					m_nCumulativeRefClkUI += observer.ProcessAcquisition(msTrendData, 0, ((int) msTrendSize) - 1);

					// Acquisition fills at most 95 percent of the progress bar; the filter step
					// sets the rest.
					double nPercentComplete = 0.95 * m_nCumulativeRefClkUI / nNumClockUI;
					if (nPercentComplete > 0.95) { nPercentComplete = 0.95; }
					m_CurrentTestStep.PercentComplete = nPercentComplete;
				}

				m_JitterFilterResult = AgtAppUtilClass.MatLabJitterFilter.I().Execute(nSscRate, observer, "FB-DIMM", nSelectedRenderGraph, FBDType.ReportFilesDir);                
				m_CurrentTestStep.PercentComplete = 1.0;
			}

			m_Eval.SetVar("MeasTie_count", m_nCumulativeRefClkUI);

			m_Eval.SetVar(
				"MeasRefClkJit_pp",
				m_JitterFilterResult.PeakToPeak
			);
			m_Eval.SetVar(
				"MeasRefClkJit_ppfiltered",
				m_JitterFilterResult.PeakToPeakFiltered
			);
			m_Eval.SetVar(
				"MeasRefClkJit_acrms",
				m_JitterFilterResult.AcRms
			);
			m_Eval.SetVar(
				"MeasRefClkJit_acrmsfiltered",
				m_JitterFilterResult.AcRmsFiltered
			);

			// Plot selection: 2 filter response, 3 TIE spectra, 4 TIE waveforms, 5 all three; any
			// other value attaches no image.
			if (nSelectedRenderGraph == 2 || nSelectedRenderGraph == 5)
			{
				// create the  image filename
				string strPngFile = FBDType.ReportFilesDir + "FilterResponse.png";
				TestStepLib.AteFileManager.Instance.RegisterFileForDeletion(m_CurrentTestStep.Test, strPngFile);
				m_CurrentTestStep.ReportImageFile(strPngFile, "Reference Clock Filter Response.", true, false, false);
			}

			if (nSelectedRenderGraph == 3 || nSelectedRenderGraph == 5)
			{
				// create the  image filename
				string strPngFile = FBDType.ReportFilesDir + "TieSpectra.png";
				TestStepLib.AteFileManager.Instance.RegisterFileForDeletion(m_CurrentTestStep.Test, strPngFile);
				m_CurrentTestStep.ReportImageFile(strPngFile, "Reference Clock TIE Spectra.", true, false, false);
			}

			if (nSelectedRenderGraph == 4 || nSelectedRenderGraph == 5)
			{
				// create the  image filename
				string strPngFile = FBDType.ReportFilesDir + "TieWaveforms.png";
				TestStepLib.AteFileManager.Instance.RegisterFileForDeletion(m_CurrentTestStep.Test, strPngFile);
				m_CurrentTestStep.ReportImageFile(strPngFile, "Reference Clock Unfiltered and Filtered TIE Waveforms.", true, false, false);
			}

			// Don't keep the debugging log of the jitter filter
			TestStepLib.AteFileManager.Instance.RegisterFileForDeletion(m_CurrentTestStep.Test, FBDType.ReportFilesDir + "JitterFlt_Debug.txt");

			return true;
		}

		/// <summary>
		/// Checks that the configured SigTest program and template exist, acquires with SSC on and
		/// deembedding off, stores the differential waveform as a CSV through the scope, runs the
		/// external program on it and waits, asking the user, for the HTML result. The pass or fail
		/// verdict is taken from the words Pass and Fail in that file, stored in configuration and
		/// as SSCOnResult, and the eye images are attached to the report.
		/// </summary>
		public bool SscOnTest()
		{
			// Verify SigTest location
			string strTestProgram = FBDUtils.GetConfigVal("SigTest");
			if (!System.IO.File.Exists(strTestProgram))
			{
				AgtAppUtilClass.UserMsg.Tell(
					"Invalid SigTest.exe location.\n\nPlease verify the entry on the Set Up tab.",
					AgtAppUtilClass.UserMsg.EMsgType.Failure
				);
				return false;
			}

			// Verify SigTest template file
			string strSigTestTemplate = FBDUtils.GetConfigVal("SigTestTemplate");
			if (!System.IO.File.Exists(strSigTestTemplate))
			{
				AgtAppUtilClass.UserMsg.Tell(
					"Invalid SigTest template file location.\n\nPlease verify the entry on the Set Up tab.",
					AgtAppUtilClass.UserMsg.EMsgType.Failure
				);
				return false;
			}

			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();

			// Short circuit acquisition/setup for speed
			FBDType.AcqParmsDut dutParms;
			FBDType.EResult eResult;
			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				dutParms = new FBDType.AcqParmsDut();
				dutParms.SSC = FBDType.ESsc.ON;

				// Process in volts
				SetProbeExternalGain(FBDType.N_DEEMBED_OFF);
				scopeParms.Deembed = FBDType.N_DEEMBED_OFF;

				eResult = Acquire(FBDType.ESignalHalf.BOTH, dutParms, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			Scope.Timeout = FBDUtils.GetTimeoutToUse(scopeParms.MemoryDepth, true);

			// Construct desired measurement environment
			if (m_eReuse < FBDType.EReuse.SETUP)
			{
				DisplayDiffSignal(scopeParms);
			}

			string strExt = ".csv";
			// Interpolation is turned off before the waveform is written to file.
			Scope.CheckOutput(":ACQ:INT OFF");
			// The decorated name ties the CSV to this test; it is registered for deletion once
			// SigTest has run.
			string strSaveSignalFile = TestStepLib.AteFileManager.Instance.MakeDecoratedPathFileName(m_CurrentTestStep.Test, "SscOn" + strExt);

			string strOutputCmd =
				":DISK:STORe " + m_strDiffSource + ",'" +
				strSaveSignalFile + "'," +
				"TEXT,CSV"

			;
			Scope.Output(strOutputCmd);

			// Halt until the scope is done writing the waveform file

			bool bResult;

			// 1) Wait for deletion of possibly still existing file from a previous SSC_ON_test
			bResult = FBDUtils.WaitForFileDeletion(strSaveSignalFile, FBDType.N_TIME_1_MIN, FBDType.N_TIME_1_SEC);
			if (bResult == false)
			{
				AgtAppUtilClass.UserMsg.Tell("Failed to reset previous SSC ON test results.", AgtAppUtilClass.UserMsg.EMsgType.Failure);
				return false;
			}
			// 2) Wait for existence of new file
			bResult = FBDUtils.WaitForFileCreation(strSaveSignalFile, FBDType.N_TIME_1_MIN, FBDType.N_TIME_1_SEC);
			if (bResult == false)
			{
				AgtAppUtilClass.UserMsg.Tell("Timed out waiting for the scope to start saving the acquisition.", AgtAppUtilClass.UserMsg.EMsgType.Failure);
				return false;
			}
			// 3) Wait for completion of new file
			bResult = FBDUtils.WaitForFileCompletion(strSaveSignalFile, FBDUtils.GetTimeoutToUse(FBDUtils.GetRequestedMemoryDepth(), true), FBDType.N_TIME_1_SEC);
			if (bResult == false)
			{
				AgtAppUtilClass.UserMsg.Tell("Timed out waiting for the scope to finish saving the acquisition.", AgtAppUtilClass.UserMsg.EMsgType.Failure);
				return false;
			}

			FBDUtils.Sleep(FBDType.N_TIME_1_SEC);

			// We are passing period in picoseconds
			double nSamplingPeriod = (1 / scopeParms.SampleRate) / 1E-12;
			// For example 40e9 samples per second gives a period of 25 ps.
			string strPeriod = nSamplingPeriod.ToString();
			// The CSV path follows /s, the period /si and the template /t; /ts has no argument.
			string strCmd =
				" /s " + FBDUtils.Quote(strSaveSignalFile) +
				" /si " + strPeriod +
				" /t " + FBDUtils.Quote(strSigTestTemplate) +
				" /ts ";

			// Predict the results location ahead of time and remove any old result file
			string strResultFile = TestStepLib.AteFileManager.Instance.MakeDecoratedPathFileName(m_CurrentTestStep.Test, "SscOn.html");
			// Removing the old result first means the wait below cannot succeed on a stale file.
			System.IO.File.Delete(strResultFile);

			try
			{
				FBDUtils.WriteToLog("ST: arg " + strCmd);
				AgtAppUtilClass.Utils.Launch(strTestProgram, strCmd, false, true, true);
			}
			catch
			{
				AgtAppUtilClass.UserMsg.Tell(
					"Unable to start sigtest program at: " + strTestProgram,
					AgtAppUtilClass.UserMsg.EMsgType.Failure
				);
				return false;
			}

			FBDUtils.Sleep(FBDType.N_TIME_1_SEC);

			// Result file creation does not happen synchronously with SigTest exit...
			// Wait for it, and ask the user whether to keep waiting.

			bResult = false;
			// Waiting repeats until the file appears or the user presses Cancel, which ends the
			// test with false.
			while (!bResult)
			{
				bResult = FBDUtils.WaitForFileCreation(strResultFile
					, FBDUtils.GetTimeoutToUse(FBDUtils.GetRequestedMemoryDepth(), true), FBDType.N_TIME_1_SEC);
				if (bResult == false)
				{
					DialogResult answer = AgtAppUtilClass.UserMsg.Ask(
					"The Signal Test application isn't responding. It might still be processing the data.\n" +
					  "An incorrect SigTest template on the Set Up tab can cause it to take longer or even fail to complete.\n" +
					  "If the Signal Test dialog is still displayed, you can try waiting to see if it completes.\n" +
					  "To abort, you may use Windows Task Manager to kill the SigTest.exe process.\n\n" +
					  "Press OK to continue waiting or press Cancel to abort the run.",
					 "Continue Waiting?",
					 MessageBoxButtons.OKCancel,
					 MessageBoxDefaultButton.Button1);
					if (answer == DialogResult.Cancel)
					{
						return false;
					}
				}
			}

			bResult = false;
			while (!bResult)
			{
				bResult = FBDUtils.WaitForFileCompletion(strResultFile
					, FBDUtils.GetTimeoutToUse(FBDUtils.GetRequestedMemoryDepth(), true), FBDType.N_TIME_1_SEC);
				if (bResult == false)
				{
					DialogResult answer = AgtAppUtilClass.UserMsg.Ask(
					"The Signal Test application isn't responding. It might still be processing the data.\n" +
					  "An incorrect SigTest template on the Set Up tab can cause it to take longer or even fail to complete.\n" +
					  "If the Signal Test dialog is still displayed, you can try waiting to see if it completes.\n" +
					  "To abort, you may use Windows Task Manager to kill the SigTest.exe process.\n\n" +
					  "Press OK to continue waiting or press Cancel to abort the run.",
					 "Continue Waiting?",
					 MessageBoxButtons.OKCancel,
					 MessageBoxDefaultButton.Button1);
					if (answer == DialogResult.Cancel)
					{
						return false;
					}
				}
			}

			System.IO.StreamReader rdr = new System.IO.StreamReader(strResultFile);
			string strResult = rdr.ReadToEnd();
			rdr.Close();

			int iPass = strResult.IndexOf("Pass");
			int iFail = strResult.IndexOf("Fail");
			bool bSigTestSaysPass;
			// Pass with no Fail counts as a pass unless +Inf appears in the text, in which case
			// the user decides with No as the default.
			if (iFail < 0 && iPass >= 0)
			{
				// An infinite value in the results indicates an irregular run;
				// let the user decide after inspecting the result file.
				int iInvalidTriggerSet = strResult.IndexOf("+Inf");
				if (iInvalidTriggerSet > 0)
				{
					DialogResult ret = AgtAppUtilClass.UserMsg.Ask(
						"SigTest is reporting 'Pass'; however the results look irregular.\n\n" +
						"Possible causes:\n" +
						"- Bad template file; check the value entered in the 'Setup Environment tab'\n\n" +
						"Please manually inspect the SigTest result file (" + strResultFile + ").\n\n" +
						"Pass this test?",
						"Possible SigTest Problem",
						MessageBoxButtons.YesNo,
						MessageBoxDefaultButton.Button2);
					bSigTestSaysPass = ret == DialogResult.Yes;
				}
				else
				{
					bSigTestSaysPass = true;
				}
			}
			else
			{
				// Otherwise a pass needs Pass to appear before Fail; with no Pass at all the
				// result is a fail.
				bSigTestSaysPass = iPass >= 0 && iPass < iFail;
			}

			// Make paths in the result file relative to the report directory
			System.IO.StreamWriter wtr = new System.IO.StreamWriter(strResultFile);
			// Absolute report paths are rewritten to .\ so links in the HTML resolve from the
			// report folder.
			wtr.Write(strResult.Replace(FBDType.ReportFilesDir, ".\\"));
			wtr.Close();

			TestStepLib.AteFileManager.Instance.RegisterFileForDeletion(m_CurrentTestStep.Test, strSaveSignalFile);
			TestStepLib.AteFileManager.Instance.RegisterFileForDeletion(m_CurrentTestStep.Test, strResultFile);

			// Each image is polled for up to five seconds and registered for deletion after the
			// run.
			String strFoldedBitsPng = RegisterSigTestImageFiles("Eye");
			String strAsyncBitsPng = RegisterSigTestImageFiles("TransitionEye");

			m_CurrentTestStep.ReportImageFile(strFoldedBitsPng, "SSC On Eye.", false, false, false);
			m_CurrentTestStep.ReportImageFile(strAsyncBitsPng, "SSC On Transition Eye.", false, false, false);

			// Set up report variables
			String strResultString = bSigTestSaysPass ? "Pass" : "Fail";
			// The verdict goes to configuration as Pass or Fail and to the evaluator as 1 or 0.
			FBDUtils.SetConfigVal("SSC_Result", strResultString);

			FBDUtils.SetConfigVal("SigTestResultPath", FBDType.ReportFilesDir + m_CurrentTestStep.Test.Header.ID + "_" + "<trial#>" + "_" + "SscOn.html");

			Eval.SetVar("SSCOnResult", bSigTestSaysPass ? 1 : 0);

			return true;
		}

		/// <summary>
		/// Single-ended peak-to-peak on the chosen half's channel at the given swing and
		/// deemphasis; a diff probe source fails at once with a message.
		/// </summary>
		public bool VxSeTest(FBDType.ESignalHalf eSignalHalf, FBDType.ESwing eSwing, FBDType.EDeemphasis eDeemphasis)
		{
			if (IsSourceDiffProbe())
			{
				WarnCantUseDiffProbe("single-ended");
				return false;
			}

			bool bResult;
			FBDType.AcqParmsScope scopeParms = new FBDType.AcqParmsScope();

			if (m_eReuse < FBDType.EReuse.ACQUISITION)
			{
				FBDType.AcqParmsDut dutParms  = new FBDType.AcqParmsDut();
				dutParms.Swing = eSwing;
				dutParms.Deemphasis = eDeemphasis;
				FBDType.EResult eResult = Acquire(eSignalHalf, dutParms, scopeParms);
				if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return false;
			}

			Scope.Timeout = FBDUtils.GetTimeoutToUse(scopeParms.MemoryDepth, true);

			if (m_eReuse < FBDType.EReuse.SETUP)
			{
				bResult = DisplaySeSignal(eSignalHalf, scopeParms);
				if (!bResult) return false;
			}

			Scope.Output(":MEAS:VPP " + m_strSeSource);
			bResult = CUST_GetMeasStatsStep.s_obj.Execute(
				"MeasVxSe", "V p-p"
			);

			return bResult;
		}

		/// <summary>
		/// Puts the scope into a known default state.
		/// </summary>
		public void Preset()
		{
			// Clears the display, presets the scope, hides channel 1, stops acquisition and clears
			// again, waiting after the first clear and after the preset.
			Scope.Output(":CDIS");
			FBDUtils.WaitComplete("1");
			Scope.Output(":SYSTEM:PRESET");
			FBDUtils.WaitComplete("2");
			Scope.Output(":CHAN1:DISPLAY OFF");
			Scope.Output(":STOP");
			Scope.Output(":CDIS");

			// Zeroing the last depth and rate makes PostTest report 0Kpts until an acquisition
			// records a value.
			m_nLastAcqMemoryDepth = 0.0;
			m_nLastSampleRate = 0.0;
		}

		/// <summary>
		/// POSITIVE shows the lower channel and any other half the upper one; the chosen channel
		/// becomes m_strSeSource, which the single-ended measurements use.
		/// </summary>
		public bool DisplaySeSignal(FBDType.ESignalHalf eSignalHalf, FBDType.AcqParmsScope scopeParms)
		{
			if (IsSourceDiffProbe())
			{
				AgtAppUtilClass.UserMsg.Tell("Single-ended signal required, but diff probe selected.", AgtAppUtilClass.UserMsg.EMsgType.Failure);
				return false;
			}

			m_strSeSource = "CHAN";
			if (eSignalHalf == FBDType.ESignalHalf.POSITIVE)
			{
				m_strSeSource = m_strSeSource + m_nLowerChannel;
			}
			else
			{
				m_strSeSource = m_strSeSource + m_nUpperChannel;
			}

			DisplaySignal(m_strSeSource, false, scopeParms);
			return true;
		}

		/// <summary>
		/// For a direct channel pair the differential function is redefined as the subtraction of
		/// the pair each time, undoing a COMM definition from DisplayCommSignal.
		/// </summary>
		public void DisplayDiffSignal(FBDType.AcqParmsScope scopeParms)
		{
			bool bIsFunction = IsSourceDirectConnect();
			if (bIsFunction)
			{
				Scope.Output(":" + m_strDiffSource + ":SUBT " + m_strChannelPair);
			}
			DisplaySignal(m_strDiffSource, bIsFunction, scopeParms);
		}

		/// <summary>
		/// With a diff probe it returns false without a message, unlike DisplaySeSignal.
		/// </summary>
		public bool DisplayCommSignal(FBDType.AcqParmsScope scopeParms)
		{
			if (IsSourceDiffProbe())
			{
				return false;
			}

			Scope.Output(":" + m_strDiffSource + ":COMM " + m_strChannelPair);
			Scope.Output(":MEAS:JITT:STAT ON");
			DisplaySignal(m_strDiffSource, true, scopeParms);
			return true;
		}

		/// <summary>
		/// Fits the whole acquisition on screen, shows the source, sets the x range for waveform
		/// memory or runs CUST_EDR otherwise, then sets the standard thresholds from the source's
		/// maximum and minimum.
		/// </summary>
		public void DisplaySignal(string strSource, bool bIsFunction, FBDType.AcqParmsScope scopeParms)
		{
			FBDUtils.FitWholeAcqOnScreen(scopeParms);
			Scope.Output(":" + strSource + ":DISP ON");

			if (IsWaveformMemorySource())
			{
				Scope.Output(":WMEM1:XRANGE 500E-12");
			}
			else
			{
				CUST_EDR.s_obj.Execute(strSource, false, bIsFunction);
			}

			SetStandardThresholds(strSource);
		}

		/// <summary>
		/// Uses default DUT parameters, so swing, deemphasis, SSC and idle take their defaults.
		/// </summary>
		public FBDType.EResult Acquire(FBDType.ESignalHalf eSignalHalf, FBDType.AcqParmsScope scopeParms)
		{
			return Acquire(eSignalHalf, new FBDType.AcqParmsDut(), scopeParms);
		}

		/// <summary>
		/// Starts the DUT signal, sets the trigger, rescales vertically when needed and digitizes,
		/// recording the settings for the next comparison. The state moves from NEW_SIGNAL through
		/// CHECKING_SIGNAL and FIRST_ACQ to SUBSEQUENT_ACQ, and the signal check and swing recheck
		/// re-enter this method recursively.
		/// </summary>
		public FBDType.EResult Acquire(FBDType.ESignalHalf eSignalHalf, FBDType.AcqParmsDut dutParms, FBDType.AcqParmsScope scopeParms)
		{
			FBDType.EResult eResult = FBDType.EResult.SUCCESS;

			// NEW_SIGNAL follows PreRun, a retry or a swing change with trigger optimization;
			// electrical idle skips the check and moves straight to FIRST_ACQ.
			if (m_eAcqState == FBDType.EAcqState.NEW_SIGNAL)
			{
				if (!dutParms.ElectricalIdle)
				{
					// Check the signal on a short acquisition first
					m_eAcqState = FBDType.EAcqState.CHECKING_SIGNAL;
					double nOriginalMemoryDepth = scopeParms.MemoryDepth;
					// The recursive call runs as CHECKING_SIGNAL, so it starts the DUT and trigger
					// and does a vertical-scaling acquisition at this short depth, but neither
					// depth-based acquisition branch at the end runs.
					scopeParms.MemoryDepth = FBDType.N_MIN_ACQDEPTH_TO_CATCH_SYNC_PATTERN;
					eResult = Acquire(FBDType.ESignalHalf.BOTH, dutParms, scopeParms);
					if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return eResult;

					// The lower channel is checked first; a diff probe has only this one.
					FBDType.EResult eCheckResult = CheckSignal(dutParms, m_nLowerChannel);
					if (eCheckResult == FBDType.EResult.ERROR_RETRY)
					{
						// Retry restores the caller's depth, returns to NEW_SIGNAL and starts the
						// whole acquisition again, so the check repeats until it passes or the
						// user stops it.
						ResetForAcqRetry(scopeParms, nOriginalMemoryDepth);
						return Acquire(eSignalHalf, dutParms, scopeParms);
					}
					if (eCheckResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return eCheckResult;

					if (!IsSourceDiffProbe())
					{
						eCheckResult = CheckSignal(dutParms, m_nUpperChannel);
						if (eCheckResult == FBDType.EResult.ERROR_RETRY)
						{
							ResetForAcqRetry(scopeParms, nOriginalMemoryDepth);
							return Acquire(eSignalHalf, dutParms, scopeParms);
						}
						if (eCheckResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return eCheckResult;
					}

					// Turns off the statistics left by the check's frequency measurement, and the
					// unknown half makes the next vertical comparison fail so the real acquisition
					// rescales.
					Scope.Output(":MEAS:JITT:STAT OFF");
					m_eLastSignalHalf = FBDType.ESignalHalf.UNKNOWN;
					scopeParms.MemoryDepth = nOriginalMemoryDepth;
				}
				m_eAcqState = FBDType.EAcqState.FIRST_ACQ;
			}

			FBDType.EResult eDutResult = FBDType.EResult.UNKNOWN;
			if (DutModel.I().Signal == FBDType.ESignal.DATA)
			{
				// A new swing needs a new optimum trigger level, so check the signal again
				if (m_eAcqState != FBDType.EAcqState.CHECKING_SIGNAL &&
					Boolean.Parse(FBDUtils.GetConfigVal("OptimizeTriggerLevel")) &&
					!dutParms.ElectricalIdle &&
					m_eLastAcqSwing != dutParms.Swing)
				{
					// The inner checking acquisition records the new swing, so when this recursion
					// comes back through FIRST_ACQ the swings match and the recheck is not
					// repeated.
					m_eAcqState = FBDType.EAcqState.NEW_SIGNAL;
					m_nOptimumTriggerLevelLowerChannel = FBDType.N_BOGUS_VALUE;
					m_nOptimumTriggerLevelUpperChannel = FBDType.N_BOGUS_VALUE;
					return Acquire(eSignalHalf, dutParms, scopeParms);
				}

				if (dutParms.ElectricalIdle)
				{
					// Both DUT starts record the swing, EI for idle, which PostTest reads to skip
					// the speed and pattern reports.
					eDutResult = DutModel.I().StartEi();
					m_eLastAcqSwing = FBDType.ESwing.EI;
				}
				else
				{
					eDutResult = DutModel.I().StartIbist(dutParms);
					m_eLastAcqSwing = dutParms.Swing;
				}
				// A DUT failure returns before any trigger or scope change.
				if (eDutResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return eDutResult;

				// The level is chosen after the DUT starts, preferring an optimum level found by
				// CheckRealTriggers.
				m_strTriggerLevel = ToTriggerLevel(eSignalHalf, dutParms.Swing);
			}
			else
			{
				// Clock signals pass the SSC setting; StartClock's result is not kept, so
				// eDutResult stays UNKNOWN on this path.
				DutModel.I().StartClock(dutParms.SSC);
				m_strTriggerLevel = ToTriggerLevel(eSignalHalf, FBDType.ESwing.CLOCK);
			}

			// BOTH triggers on the lower channel, as POSITIVE does.
			if (eSignalHalf == FBDType.ESignalHalf.POSITIVE)
			{
				m_strTriggerSource = m_strLowerChannel;
			}
			else
			if (eSignalHalf == FBDType.ESignalHalf.NEGATIVE)
			{
				m_strTriggerSource = m_strUpperChannel;
			}
			else
			{
				m_strTriggerSource = m_strLowerChannel;
			}
			FBDUtils.ConfigureTrigger(m_strTriggerSource, m_strTriggerLevel);

			// CUST_CancelChecker runs after the trigger is set and before any acquisition.
			CUST_CancelChecker.s_obj.Execute();

			// When the DUT reports no change, the half and deembed match the last acquisition and
			// no check is in progress, the channels are only shown again without rescaling.
			if (PreviousAcqHasSameVerticalCharacteristics(eDutResult, scopeParms, eSignalHalf))
			{
				if (eSignalHalf == FBDType.ESignalHalf.POSITIVE || eSignalHalf == FBDType.ESignalHalf.BOTH)
				{
					Scope.Output(":CHAN" + m_nLowerChannel + ":DISP ON");
				}
				if (eSignalHalf == FBDType.ESignalHalf.NEGATIVE || eSignalHalf == FBDType.ESignalHalf.BOTH)
				{
					Scope.Output(":CHAN" + m_nUpperChannel + ":DISP ON");
				}
			}
			else
			{
				// Scale vertically on a (possibly reduced) acquisition
				FBDType.AcqParmsScope scalingParms = new FBDType.AcqParmsScope(scopeParms);
				bool bScaleWithFullAcq = Boolean.Parse(FBDUtils.GetConfigVal("ScaleWithFullAcq"));
				// Unless ScaleWithFullAcq is set, vertical scaling runs on at most
				// N_PREFERRED_MAX_DEPTH_FOR_EDR points; the copy leaves the caller's depth
				// unchanged.
				if (!bScaleWithFullAcq && scalingParms.MemoryDepth > FBDType.N_PREFERRED_MAX_DEPTH_FOR_EDR)
				{
					scalingParms.MemoryDepth = FBDType.N_PREFERRED_MAX_DEPTH_FOR_EDR;
				}
				Scope.Output(":ACQuire:SRATE " + scalingParms.SampleRate);
				Scope.Output(":ACQuire:POINts " + scalingParms.MemoryDepth);
				FBDUtils.FitWholeAcqOnScreen(scalingParms);

				string strChannels;
				// A diff probe has one channel whatever half is requested.
				if (IsSourceDiffProbe())
				{
					strChannels = "CHAN" + m_nLowerChannel;
				}
				else
				if (eSignalHalf == FBDType.ESignalHalf.POSITIVE)
				{
					strChannels = "CHAN" + m_nLowerChannel;
				}
				else
				if (eSignalHalf == FBDType.ESignalHalf.NEGATIVE)
				{
					strChannels = "CHAN" + m_nUpperChannel;
				}
				else
				{
					strChannels = "CHAN" + m_nLowerChannel + ",CHAN" + m_nUpperChannel;
				}
				CUST_EDR.s_obj.Execute(strChannels, true, false);
			}

			// The first real acquisition only digitizes when the scope's point count differs from
			// the requested depth, since the scaling acquisition may already have produced it;
			// later acquisitions always digitize.
			if (m_eAcqState == FBDType.EAcqState.FIRST_ACQ)
			{
				double nPoints = double.Parse(Scope.Query(":ACQuire:POINts?"));
				if (nPoints != scopeParms.MemoryDepth)
				{
					AcquireData(dutParms, scopeParms);
					FBDUtils.WriteToLog("AQ: " + eSignalHalf + "," + dutParms + "," + scopeParms);
				}
				m_eAcqState = FBDType.EAcqState.SUBSEQUENT_ACQ;
			}
			else
			if (m_eAcqState == FBDType.EAcqState.SUBSEQUENT_ACQ)
			{
				AcquireData(dutParms, scopeParms);
				FBDUtils.WriteToLog("AQ: " + eSignalHalf + "," + dutParms + "," + scopeParms);
			}

			FBDUtils.WaitComplete("1");
			AgtAppUtilClass.AnalysisFunctions.HideAllSignals();

			// These values feed PreviousAcqHasSameVerticalCharacteristics, PostTest's depth report
			// and LogRunSettings.
			m_nLastAcqMemoryDepth = scopeParms.MemoryDepth;
			m_nLastSampleRate = scopeParms.SampleRate;
			m_nLastDeembed = scopeParms.Deembed;
			m_eLastSignalHalf = eSignalHalf;

			return eResult;
		}

		/// <summary>
		/// Rise and fall means by swing name, filled by TEdgeTest and cleared at each trial.
		/// </summary>
		private Hashtable m_TEdgeRisingMean = new Hashtable();
		private Hashtable m_TEdgeFallingMean = new Hashtable();

		/// <summary>
		/// Source setting parsed in PreRun; the IsSource helpers map its ranges.
		/// </summary>
		private uint m_nConfigSource;
		private string m_strDiffSource = "";
		private string m_strSeSource = "";
		private string m_strMagnifyFunc = "";
		/// <summary>
		/// Last BER jitter result, kept so MEASUREMENT reuse can report it without measuring.
		/// </summary>
		private JitterResult m_DataJitterResult;

		/// <summary>
		/// Trigger channel and level chosen by the last Acquire; the eye setup in PartA and the
		/// signal check reuse them.
		/// </summary>
		private string m_strTriggerSource = "";
		private string m_strTriggerLevel = "";
		/// <summary>
		/// Thresholds from the last SetStandardThresholds(source) call; SetupVCross saves and
		/// restores them around the single-ended displays.
		/// </summary>
		private double m_nStandardUpperThreshold;
		private double m_nStandardMiddleThreshold;
		private double m_nStandardLowerThreshold;
		
		/// <summary>
		/// TEdgeTest's 80, 50 and 20 percent thresholds, zero until computed in a trial.
		/// </summary>
		private double m_nEdgeMeasUpperThreshold;
		private double m_nEdgeMeasMiddleThreshold;
		private double m_nEdgeMeasLowerThreshold;
		
		/// <summary>
		/// Null after PreTrial until RefClkJitterTest runs its measurement.
		/// </summary>
		private AgtAppUtilClass.MatLabJitterFilter.JitterFilterResult m_JitterFilterResult;
		private int m_nCumulativeRefClkUI;

		// [ Cache Environment/Run-Level Parameters
		FBDType.ESpeed m_eSpeed;
		double m_nMeasuredSpeed;
		double m_nUnitInterval;
		/// <summary>
		/// Speed verification is on unless the VerifySpeed property turns it off.
		/// </summary>
		bool m_bVerifySpeed = true;
		private string m_strChannelPair = "";
		private string m_strLowerChannel = "";
		private string m_strUpperChannel = "";
		private uint m_nLowerChannel;
		private uint m_nUpperChannel;
		// ]
		private double m_nLastAcqMemoryDepth = 0.0;
		/// <summary>
		/// Holds ESwing.EI after an idle acquisition and UNKNOWN after PreRun.
		/// </summary>
		private FBDType.ESwing m_eLastAcqSwing;
		private double m_nLastSampleRate = 0.0;
		/// <summary>
		/// Starts at N_BOGUS_VALUE until the first acquisition records a real deembed value.
		/// </summary>
		private double m_nLastDeembed = FBDType.N_BOGUS_VALUE;
		private FBDType.ESignalHalf m_eLastSignalHalf;
		private TestStepLib.Evaluator m_Eval;
		private string m_strThresholdDescr = "";
		private double m_nProbeExternalGain = 0.0;
		/// <summary>
		/// Acquisition state machine; see Acquire.
		/// </summary>
		private FBDType.EAcqState m_eAcqState;
		private TestStepLib.Steps.TestStep m_CurrentTestStep;
		/// <summary>
		/// ID of the test before the current one, set by PostTest, reset to zero by PreRun and
		/// overwritten by TEdgeMismatchTest.
		/// </summary>
		private int m_PreviousTestId = 0;
		private double m_nClockTriggerLevel;
		private double m_nIbistLargeSwingTriggerLevel;
		private double m_nIbistRegularSwingTriggerLevel;
		private double m_nIbistSmallSwingTriggerLevel;
		/// <summary>
		/// Channel average voltage found by CheckRealTriggers, or N_BOGUS_VALUE when not yet known.
		/// </summary>
		private double m_nOptimumTriggerLevelLowerChannel;
		private double m_nOptimumTriggerLevelUpperChannel;
		private FBDType.EReuse m_eReuse;
		private double m_nMaxMemory;
		private double m_nMaxSampleRate;
		private bool m_bDeepMemory;

		/// <summary>
		/// Shared buffer and scale values for the trend read by RefClkJitterTest; each
		/// ReadTrendDataFromScope call replaces them.
		/// </summary>
		private static double[] msTrendData;
		public static ulong msTrendSize;
		public static double msTrendXInc = 0.0;		// Trend X increment
		public static double msTrendXOrg = 0.0;		// Trend X origin
		public static double msTrendYInc = 0.0;		// Trend Y increment
		public static double msTrendYOrg = 0.0;		// Trend Y origin

		/// <summary>
		/// Runs once from the static initializer; it hands the scope connection to the analysis
		/// functions and then queries the scope, so the connection must exist before the class is
		/// first used.
		/// </summary>
		private AppModel()
		{
			AgtAppUtilClass.AnalysisFunctions.IO = Scope;
			DetermineScopeCapabilities();
		}

		private bool IsSourceDiffProbe()
		{
			// Values up to 4 select a diff probe; PreRun uses the value itself in the channel
			// name.
			return m_nConfigSource >= 0 && m_nConfigSource <= 4;
		}

		private bool IsSourceDirectConnect()
		{
			// 5 and 6 are the two direct channel pairs set up in PreRun.
			return m_nConfigSource >= 5 && m_nConfigSource <= 6;
		}

		private bool IsWaveformMemorySource()
		{
			// Only 7 counts here; a value above 7 matches none of the helpers yet still takes
			// PreRun's waveform-memory branch.
			return m_nConfigSource == 7;
		}

		/// <summary>
		/// Picks the eye's horizontal scale constant by signal type and speed; an unknown speed
		/// shows a debug message and returns an empty string.
		/// </summary>
		private string ConfigureRealtimeEyeHorizontalScale()
		{
			if (DutModel.I().Signal == FBDType.ESignal.DATA)
			{
				switch (Speed)
				{
					case FBDType.ESpeed.Gbs_3_2:
						return FBDType.STR_EYE_HORIZONTAL_SCALE_IBIST_3_2GBIT;
					case FBDType.ESpeed.Gbs_4_0:
						return FBDType.STR_EYE_HORIZONTAL_SCALE_IBIST_4_0GBIT;
					case FBDType.ESpeed.Gbs_4_8:
						return FBDType.STR_EYE_HORIZONTAL_SCALE_IBIST_4_8GBIT;

					default:
						AgtAppUtilClass.UserMsg.Tell("Unknown speed: " + Speed, AgtAppUtilClass.UserMsg.EMsgType.Debug);
						return "";
				}
			}
			else
			{
				switch (Speed)
				{
					case FBDType.ESpeed.Gbs_3_2:
						return FBDType.STR_EYE_HORIZONTAL_SCALE_CLOCK_133MHZ;
					case FBDType.ESpeed.Gbs_4_0:
						return FBDType.STR_EYE_HORIZONTAL_SCALE_CLOCK_167MHZ;
					case FBDType.ESpeed.Gbs_4_8:
						return FBDType.STR_EYE_HORIZONTAL_SCALE_CLOCK_200MHZ;

					default:
						AgtAppUtilClass.UserMsg.Tell("Unknown speed: " + Speed, AgtAppUtilClass.UserMsg.EMsgType.Debug);
						return "";
				}
			}
		}

		/// <summary>
		/// Helper to center the worst measurement on the screen,
		///  and give some zooming space.
		/// </summary>
		/// <param name="strZoomTo">"MIN" or "MAX"</param>
		/// <param name="bDeemphasisMeasurement">True if deemphasis measurement
		///   is requested.</param>
		private void ShowWorstInContext(string strZoomTo, bool bDeemphasisMeasurement)
		{
			// Does nothing unless ShowWorstInContext is true in the configuration.
			if (!Boolean.Parse(FBDUtils.GetConfigVal("ShowWorstInContext")))
			{
				return;
			}

			double nContextArea = 40;

			// Zooms to the MIN or MAX of MEAS1, passing the unit interval and a context area of
			// 40.
			AgtAppUtilClass.AnalysisFunctions.ShowWorstInContext(
				strZoomTo, "MEAS1",
				true,
				UnitInterval, nContextArea,
				true
			);

			if (bDeemphasisMeasurement)
			{
				// For deemphasis the clock display is turned on for the differential source after
				// zooming.
				Scope.Output(":MEAS:CLOCK ON," + m_strDiffSource);
				FBDUtils.WaitComplete("1");
			}
		}

		/// <summary>
		/// Helper
		/// </summary>
		/// <param name="eDutResult">DUT result from the last DUT setup</param>
		/// <param name="scopeParms">Info passed to last call to Acquire()</param>
		/// <returns>True if last setup was successful and same as the current request (meaning there's
		/// no need to reset the display yet again for the needs of the current test)</returns>
		private bool PreviousAcqHasSameVerticalCharacteristics(FBDType.EResult eDutResult, FBDType.AcqParmsScope scopeParms, FBDType.ESignalHalf eSignalHalf)
		{
			// Any mismatch forces vertical rescaling in Acquire.
			return (m_eAcqState != FBDType.EAcqState.CHECKING_SIGNAL) &&
				eDutResult == FBDType.EResult.INFO_NO_ACTION_TAKEN &&
				m_eLastSignalHalf == eSignalHalf &&
				m_nLastDeembed == scopeParms.Deembed
			;
		}

		/// <summary>
		/// Records the gain for the report and applies it as external probe gain to the lower
		/// channel and, when one is set, to the upper channel; with a diff probe both numbers are
		/// the same channel, which then receives it twice.
		/// </summary>
		private void SetProbeExternalGain(double nExternalGain)
		{
			m_nProbeExternalGain = nExternalGain;

			Scope.Output(":CHAN" + m_nLowerChannel + ":PROB:EXT ON");

			Scope.Output(
				":CHAN" + m_nLowerChannel + ":PROB:EXT:GAIN " +
				m_nProbeExternalGain + ",DEC"
			);

			// Apply to the upper channel as well, if there is one.
			if (m_nUpperChannel != 0)
			{

				Scope.Output(":CHAN" + m_nUpperChannel + ":PROB:EXT ON");

				Scope.Output(
					":CHAN" + m_nUpperChannel + ":PROB:EXT:GAIN " +
					m_nProbeExternalGain + ",DEC"
				);
			}
		}

		private FBDType.EResult CheckSignal(FBDType.AcqParmsDut dutParms, uint nChannel)
		{
			// Reduce timeout to something reasonable to save test time
			long nSavedTimeout = Scope.Timeout;
			// The caller's timeout is saved and put back once the check returns.
			Scope.Timeout = 10000;	// Allow 10 seconds
			FBDType.EResult eResult = CheckSignalImp(dutParms, nChannel);
			Scope.Timeout = nSavedTimeout;
			return eResult;
		}

		/// <summary>
		/// Confirm any necessary triggers are being detected and confirm
		/// the signal frequency for the provided DUT parameters.
		/// </summary>
		/// <param name="dutParms">DUT info needed to check/confirm.</param>
		/// <param name="nChannel">Channel to check.</param>
		/// <returns></returns>
		private FBDType.EResult CheckSignalImp(FBDType.AcqParmsDut dutParms, uint nChannel)
		{
			// Idle signals have no triggers or frequency to check.
			if (dutParms.ElectricalIdle)
			{
				return FBDType.EResult.SUCCESS;
			}

			FBDType.EResult eResult;

			string strChannel = "CHAN" + nChannel;
			string strDisp = ":" + strChannel + ":DISP ";
			Scope.Output(strDisp + "ON");

			eResult = CheckRealTriggers(strChannel);
			// An early return leaves the channel displayed.
			if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return eResult;

			eResult = CheckFrequency(strChannel);
			if (eResult < FBDType.EResult.INFO_NO_ACTION_TAKEN) return eResult;

			Scope.Output(strDisp + "OFF");

			return FBDType.EResult.SUCCESS;
		}

		/// <summary>
		/// Make sure real triggers occur on the given channel and, if enabled,
		/// determine the optimum trigger level for it.
		/// </summary>
		private FBDType.EResult CheckRealTriggers(string strChannel)
		{
			// Triggers on the channel being checked with the level chosen by the inner Acquire.
			FBDUtils.ConfigureTrigger(strChannel, m_strTriggerLevel);
			bool bTrigsOk = FBDUtils.AttemptTrig(10000, 100);
			if (!bTrigsOk)
			{
				DialogResult ret = AgtAppUtilClass.UserMsg.Ask(
					"No real triggers detected on " + strChannel + ".\n\n" +
					"Verify:\n" +
					" - DUT is generating desired signal.\n" +
					" - Physical connections and the 'Source' setting" +
					" on the 'Config' tab agree.\n" +
					" - Trigger level specified in the 'Config' tab is appropriate for this signal.\n\n",
					"Signal Probl",
					MessageBoxButtons.RetryCancel,
					MessageBoxDefaultButton.Button1
				);
				// Cancel calls FBDUtils.Cancel and then continues to the optimization below; Retry
				// sends ERROR_RETRY back to Acquire, which starts over.
				if (ret == DialogResult.Cancel)
				{
					FBDUtils.Cancel();
				}
				else
				{
					return FBDType.EResult.ERROR_RETRY;
				}
			}

			// With optimization on, the channel's average voltage becomes its trigger level at
			// once, and ToTriggerLevel prefers it over the configured levels afterwards.
			if (Boolean.Parse(FBDUtils.GetConfigVal("OptimizeTriggerLevel")))
			{
				if (strChannel == m_strLowerChannel)
				{
					m_nOptimumTriggerLevelLowerChannel =
						double.Parse(Scope.Query(":MEAS:VAV? DISP," + strChannel));
					FBDUtils.ConfigureTrigger(strChannel, m_nOptimumTriggerLevelLowerChannel.ToString());
				}
				else
				if (strChannel == m_strUpperChannel)
				{
					m_nOptimumTriggerLevelUpperChannel =
						double.Parse(Scope.Query(":MEAS:VAV? DISP," + strChannel));
					FBDUtils.ConfigureTrigger(strChannel, m_nOptimumTriggerLevelUpperChannel.ToString());
				}
			}

			return FBDType.EResult.SUCCESS;
		}

		/// <summary>
		/// Make sure meausment of the frequency is as expected.
		/// </summary>
		private FBDType.EResult CheckFrequency(string strChannel)
		{
			// Thresholds are taken from this channel before its frequency is measured.
			SetStandardThresholds(strChannel);
			Scope.Output(":MEASure:FREQuency " + strChannel + ",RISing");
			bool bOk = CUST_GetMeasStatsStep.s_obj.Execute(
				"MeasClkFreq", "Frequency"
			);
			Scope.Output(":MEAS:CLE");		// So we don't use this measurement again

			// Measurement values in MHz
			m_nMeasuredSpeed = m_Eval.GetVar("MeasClkFreq_max") / 1e6;

			// The maximum frequency is kept in MHz, and for data divided by 500, before the
			// comparison and PostTest's report.
			if (DutModel.I().Signal == FBDType.ESignal.DATA)
			{
				m_nMeasuredSpeed = m_nMeasuredSpeed / 500;
			}

			// With verification off the value is kept even when the statistics step failed.
			if (!m_bVerifySpeed)
			{
				return FBDType.EResult.SUCCESS;
			}

			if (!bOk)
			{
				return FBDType.EResult.ERROR_UNABLE_TO_MAKE_MEASUREMENT;
			}

			if (m_bVerifySpeed)
			{
				// The expected value is the speed enum's integer value, scaled by 0.024 for data,
				// and the measured value must lie within 10 percent of it.
				double nExpectedClockRate = (int)m_eSpeed;
				if (DutModel.I().Signal == FBDType.ESignal.DATA)
				{
					nExpectedClockRate *= 0.024;
				}

				if (!IsFrequencyReasonable(nExpectedClockRate, m_nMeasuredSpeed))
				{
					DialogResult eRet = AgtAppUtilClass.UserMsg.Ask(
						"Selected speed is " + FBDType.ToString(m_eSpeed, DutModel.I().Signal) + "\n" +
						"Measured speed on " + strChannel + " is: " +
						string.Format("{0:#.##}", m_nMeasuredSpeed) + " " +
							(DutModel.I().Signal == FBDType.ESignal.DATA ? "Gbs" : "MHz") + "\n\n" +

						"Verify:\n" +
						" - DUT is generating desired signal.\n" +
						" - Setting on clock source and 'Speed' selection on the 'Set Up' tab agree.\n" +
						" - Physical connections and the 'Source' setting" +
						" on the 'Config' tab agree.\n\n",
						"Signal Problem",
						MessageBoxButtons.AbortRetryIgnore,
						MessageBoxDefaultButton.Button2
					);
					// Abort calls FBDUtils.Abort; Ignore returns SUCCESS and continues at the
					// mismatched speed.
					if (eRet == DialogResult.Abort)
					{
						FBDUtils.Abort();
					}
					else
						if (eRet == DialogResult.Retry)
					{
						return FBDType.EResult.ERROR_RETRY;
					}
					else
					{
						return FBDType.EResult.SUCCESS;
					}
				}
			}

			return FBDType.EResult.SUCCESS;
		}

		/// <summary>
		/// Helper
		/// </summary>
		/// <param name="nExpected">Expected rate</param>
		/// <param name="nActual">Measured rate</param>
		/// <returns>True if the actual rates is within a reasonable range of the expected rate.</returns>
		private static bool IsFrequencyReasonable(double nExpected, double nActual)
		{
			double nRatio = 0.1;
			double nLowerBound = nExpected * (1.0 - nRatio);
			double nUpperBound = nExpected * (1.0 + nRatio);

			// For example an expected 100 accepts 90 to 110 inclusive.
			return nActual >= nLowerBound && nActual <= nUpperBound;
		}

		/// <summary>
		/// Overload for callers that do not need the time of the first point.
		/// </summary>
		private static void ReadTrendDataFromScope(AgtAppUtilClass.Sicl IO, ref double[] data, ref ulong size, ref double XOrg, ref double XInc, ref double YOrg, ref double YInc)
		{
			double dummy = 0.0;
			ReadTrendDataFromScope(IO, ref data, ref size, ref dummy, ref XOrg, ref XInc, ref YOrg, ref YInc);
		}

		private static void ReadTrendDataFromScope(AgtAppUtilClass.Sicl IO, ref double[] data, ref ulong size, ref double TimeOfFirstPoint, ref double XOrg, ref double XInc, ref double YOrg, ref double YInc)
		{			
			// Fetch the trend data first; the conversion factors are read afterwards
			// because they can change from acquisition to acquisition.
			AgtAppUtilClass.Utilities.SignalReader readTrend = AgtAppUtilClass.Utilities.SignalReader.NewSignalReader(IO, "MTREND");
                                                
			// size receives the number of points read, which RefClkJitterTest uses as the last
			// index plus one.
			data = readTrend.ReadDoubleData(ref size, ref TimeOfFirstPoint);

			AgtAppUtilClass.Utils.GetVoltageConversionFactors("MTREND", IO, ref YInc, ref YOrg, ref XInc, ref XOrg);
		}

		/// <summary>
		/// Polls five times, a second apart, for a missing image, then registers it for deletion
		/// and returns its name whether or not it appeared.
		/// </summary>
		private string RegisterSigTestImageFiles(string strImage)
		{
			string strImageFile = TestStepLib.AteFileManager.Instance.MakeDecoratedPathFileName(
				m_CurrentTestStep.Test,
				"SscOn" + strImage + ".png");

			// The image may not appear immediately at the end of sigtest.
			for (int i = 1; i <= 5; ++i)
			{
				if (!System.IO.File.Exists(strImageFile))
				{
					AgtAppUtilClass.UserMsg.Tell(strImageFile + " does not exist. Sleeping 1000 and retrying.", AgtAppUtilClass.UserMsg.EMsgType.Info);
					FBDUtils.Sleep(FBDType.N_TIME_1_SEC);
				}
			}

			TestStepLib.AteFileManager.Instance.RegisterFileForDeletion(m_CurrentTestStep.Test, strImageFile);
			return strImageFile;
		}

		/// <summary>
		/// Applies the requested rate and depth, fits the acquisition on screen, digitizes and
		/// waits.
		/// </summary>
		private static void AcquireData(FBDType.AcqParmsDut dutParms, FBDType.AcqParmsScope scopeParms)
		{
			Scope.Output(":ACQuire:SRATE " + scopeParms.SampleRate);
			Scope.Output(":ACQuire:POINts " + scopeParms.MemoryDepth);
			FBDUtils.FitWholeAcqOnScreen(scopeParms);
			Scope.Output(":DIG");	// DIGitize
			FBDUtils.WaitComplete("1");
		}

		private static void WarnCantUseDiffProbe(string strTest)
		{
			AgtAppUtilClass.UserMsg.Tell(
				"Cannot perform " + strTest + " test using " +
				"diff probe." +
				" Please connect both channels directly.",
				AgtAppUtilClass.UserMsg.EMsgType.Failure
			);
		}

		/// <summary>
		/// Resets the acquisition state so the signal is checked again,
		/// and restores the memory depth requested by the caller.
		/// </summary>
		/// <param name="scopeParms">Caller's scope parameters</param>
		/// <param name="nOriginalCallMemoryDepth">Original value of scopeParms.MemoryDepth,
		///   cached because it was overridden.</param>
		private void ResetForAcqRetry(FBDType.AcqParmsScope scopeParms, double nOriginalCallMemoryDepth)
		{
			m_eAcqState = FBDType.EAcqState.NEW_SIGNAL;
			scopeParms.MemoryDepth = nOriginalCallMemoryDepth;
		}

		/// <summary>
		/// Maps the signal half and swing to the trigger level to use.
		/// </summary>
		/// <param name="eSignalHalf"></param>
		/// <param name="eSwing"></param>
		/// <returns></returns>
		private string ToTriggerLevel(FBDType.ESignalHalf eSignalHalf, FBDType.ESwing eSwing)
		{
			// Optimum levels apply only when optimization is on and CheckRealTriggers has found
			// one, BOTH using the lower channel's. Otherwise the configured level for the swing is
			// used, for example REGULAR gives m_nIbistRegularSwingTriggerLevel, and any other
			// swing, such as EI, gives 0.
			if (Boolean.Parse(FBDUtils.GetConfigVal("OptimizeTriggerLevel")))
			{
				if (eSignalHalf == FBDType.ESignalHalf.POSITIVE && m_nOptimumTriggerLevelLowerChannel != FBDType.N_BOGUS_VALUE)
				{
					return m_nOptimumTriggerLevelLowerChannel.ToString();
				}
				else
					if (eSignalHalf == FBDType.ESignalHalf.NEGATIVE && m_nOptimumTriggerLevelUpperChannel != FBDType.N_BOGUS_VALUE)
				{
					return m_nOptimumTriggerLevelUpperChannel.ToString();
				}
				else
						if (eSignalHalf == FBDType.ESignalHalf.BOTH && m_nOptimumTriggerLevelLowerChannel != FBDType.N_BOGUS_VALUE)
				{
					return m_nOptimumTriggerLevelLowerChannel.ToString();
				}
			}

			switch (eSwing)
			{
				case FBDType.ESwing.CLOCK:
					return m_nClockTriggerLevel.ToString();
				case FBDType.ESwing.LARGE:
					return m_nIbistLargeSwingTriggerLevel.ToString();
				case FBDType.ESwing.REGULAR:
					return m_nIbistRegularSwingTriggerLevel.ToString();
				case FBDType.ESwing.SMALL:
					return m_nIbistSmallSwingTriggerLevel.ToString();
				default:
					return "0";
			}
		}

		/// <summary>
		/// Asks for an oversize setting, reads back what the scope accepts and restores the
		/// previous value, once for memory depth and once for sample rate.
		/// </summary>
		private void DetermineScopeCapabilities()
		{
			string strOldMemoryDepth = Scope.Query(":ACQ:POIN?");
			Scope.Output(":ACQ:POIN 2E+09");
			m_nMaxMemory = Scope.QueryDouble(":ACQ:POIN?");
			Scope.Output(":ACQ:POIN " + strOldMemoryDepth);
			// For example a scope accepting 2E+06 points counts as deep memory.
			m_bDeepMemory = m_nMaxMemory >= 1999000;

			string strOldSampleRate = Scope.Query(":ACQ:SRATE?");
			Scope.Output(":ACQ:SRATE " + 40e9);
			m_nMaxSampleRate = Scope.QueryDouble(":ACQ:SRATE?");
			Scope.Output(":ACQ:SRATE " + strOldSampleRate);
		}

		/// <summary>
		/// Measures the source's maximum and minimum, places the middle threshold halfway and the
		/// other two a configured percentage of the amplitude above and below; for example 0.4 and
		/// -0.4 V with 20 percent give 0.16, 0 and -0.16 V.
		/// </summary>
		private void SetStandardThresholds(string strSource)
		{
			double nVMax = Scope.QueryDouble(":MEAS:VMAX? " + strSource);
			double nVMin = Scope.QueryDouble(":MEAS:VMIN? " + strSource);
			double OneHundredPercent = nVMax - nVMin;
			m_nStandardMiddleThreshold = nVMin + OneHundredPercent / 2.0;

			// Configured percentage of the amplitude on either side of the middle
			double dDeltaFromMiddle = double.Parse (FBDUtils.GetConfigVal("MeasurementThresholdPercentage")) / 100;
			m_nStandardUpperThreshold = m_nStandardMiddleThreshold + (OneHundredPercent * dDeltaFromMiddle);
			m_nStandardLowerThreshold = m_nStandardMiddleThreshold - (OneHundredPercent * dDeltaFromMiddle);

			SetStandardThresholds();
		}

		/// <summary>
		/// Sends the current standard thresholds and resets the threshold description for the
		/// report.
		/// </summary>
		private void SetStandardThresholds()
		{
			Scope.Output(
				":MEAS:DEF THR,VOLT," +
				m_nStandardUpperThreshold + "," +
				m_nStandardMiddleThreshold + "," +
				m_nStandardLowerThreshold + ",ALL"
			);
			m_strThresholdDescr = "Middle +/- " + FBDUtils.GetConfigVal("MeasurementThresholdPercentage") + "%";
		}

		/// <summary>
		/// Created during type initialization, when the constructor's scope queries run.
		/// </summary>
		static AppModel s_obj = new AppModel();
	}
}
