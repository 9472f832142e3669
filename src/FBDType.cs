/*
 * Supplies the shared constants, enums and small value types that the measurement code passes
 * around. String constants name XML variables, configuration keys and external commands. Static
 * helpers convert between enums and text, and any unknown text is reported through UserMsg and
 * mapped to the enum's UNKNOWN value. The nested classes carry scope acquisition settings, device
 * settings and a parsed IBIST pattern. The scope class clamps memory depth and sample rate against
 * limits read from AppModel.
 */
using System;

using AgtAppUtilClass;
using TestStepLib;

namespace Agilent.Velmevio.Apps.FBDIMM
{
	/// <summary>
	/// Holds no instance state: every member is a constant, a static, an enum or a nested type, so
	/// callers use it only through the type name.
	/// </summary>
	public class FBDType
	{

/*-----------------------------------------------------------------------------
	Public Members
-----------------------------------------------------------------------------*/
	public const double	N_DEEMBED_OFF							= 0;
	public const double	N_CLOCK_MULTIPLIER						= 24;
	public const double	N_MIN_ACQDEPTH_TO_CATCH_SYNC_PATTERN	= 10000;		// 10,000 points or more to capture interval containing 512 bits of sync pattern
	public const double	N_BOGUS_VALUE							= 999;

	public const double	N_PREFERRED_MAX_DEPTH_FOR_EDR		= 128000;
	public const double	N_SAFE_ACQ_DEPTH_MAX				= 10000000;
	public const double	N_SAFE_ACQ_DEPTH_MIN				= 1000;

	/// <summary>
	/// Durations are built up in milliseconds: N_TIME_1_SEC is 1000 and N_TIME_1_MIN is 60 * 1000 =
	/// 60000.
	/// </summary>
	public const int		N_TIME_1_MILISEC					= (1);
	public const int		N_TIME_1_SEC						= (1000 * N_TIME_1_MILISEC);
	public const int		N_TIME_1_MIN						= (60   * N_TIME_1_SEC);

	// FBD Type Strings:

	public const string	STR_USE_DEFAULTS		= "Use defaults";

	/// <summary>
	/// Eye scales are kept as text, one per data rate and one per clock frequency, matching the
	/// three ESpeed values.
	/// </summary>
	public const string	STR_EYE_HORIZONTAL_SCALE_IBIST_3_2GBIT	= "50.0E-12";
	public const string	STR_EYE_HORIZONTAL_SCALE_IBIST_4_0GBIT	= "42.0E-12";
	public const string	STR_EYE_HORIZONTAL_SCALE_IBIST_4_8GBIT	= "35.0E-12";
	public const string	STR_EYE_HORIZONTAL_SCALE_CLOCK_133MHZ	= "625.0E-12";
	public const string	STR_EYE_HORIZONTAL_SCALE_CLOCK_167MHZ	= "500.0E-12";
	public const string	STR_EYE_HORIZONTAL_SCALE_CLOCK_200MHZ	= "425.0E-12";

	public const string	STR_REF_CLK				= "RefClk";
	public const string	STR_MATLAB_CLK_FILTER		= "ClockFilter";
	public const string	STR_MATLAB_CLK_FILTER_FBD	= "FB-DIMM";

	public const string	STR_NULL				= "";
	public const string	STR_SPACE				= " ";
	public const string	STR_DQUOTE				= "\"";

	public const string	STR_SIGTEST_FILE_BASENAME			= "SscOn";
	public const string	STR_CTC_COMMAND_PING_CTC			= "Ping_ctc_agilent()";
	public const string	STR_CTC_COMMAND_CONFIGURE_IBIST	= "Configure_ibist_agilent()";
	public const string	STR_CTC_COMMAND_RUN_IBIST			= "Run_ibist_agilent()";
	public const string	STR_CTC_COMMAND_QUIT				= "^Z";
	public const string	STR_CMDCTC_COMMAND_CLOSE			= "exit";

	public enum EMsgType			{ UNKNOWN, EVENT, 
								  INTERNAL_ERROR, INFO, WARNING, ERROR, ALWAYS, // 0 - 6
								  ENUM_SIZE };	
	/// <summary>
	/// Member order matters: ResultIsError treats everything declared before WARNING_LEVEL as an
	/// error, so a new error code must go before it and a new warning or info code after it.
	/// </summary>
	public enum EResult			{ UNKNOWN,  INTERNAL_ERROR_LEVEL, INTERNAL_ERROR_ABORTING, INTERNAL_ERROR_UNHANDLED_ENUM_VALUE,
								  INTERNAL_ERROR_UNHANDLED_SPEED_CHECK_METHOD, ERROR_NO_CTC_CONSOLE, ERROR_CTC_INIT_FAILED,
								  ERROR_BAD_FREQUENCY, ERROR_UNABLE_TO_MAKE_MEASUREMENT, ERROR_INVALID_REQUEST, ERROR_NO_TRIGGER, 
								  ERROR_LEVEL, ERROR_BAD_PARAMETER, ERROR_RETRY, WARNING_LEVEL, INFO_NO_ACTION_TAKEN, INFO_LEVEL, SUCCESS };

	public const string	STR_CLOCK_RECOVERY_METHOD	= "SOPLL";

	// Measurement Constants

	public const	string	STR_XMLVAR_UI						= "MeasUI";
	public const	string	STR_XMLVAR_FIRST_TEST_RUN			= "FirstTestRun";
	public const	string	STR_XMLVAR_LAST_TEST_RUN			= "LastTestRun";

	public const	string	STR_XMLVAR_TJ							= "MeasTJ";
	public const	string	STR_XMLVAR_RJ						= "MeasRJ";
	public const	string	STR_XMLVAR_DJ						= "MeasDJ";
	public const	string	STR_XMLVAR_JITTER					= "MeasJitter";
	public const	string	STR_XMLVAR_SSC_RESULT				= "SSC_Result";			// dB
	public const	string	STR_XMLVAR_SIGTEST_RESULT_PATH	= "SigTestResultPath";	//file path

// Sscillo
	public const	string	STR_TX						= "TX";
	public const	string	STR_RX						= "RX";	

	public const	string	STR_CLOCK					= "Clock";
	public const	string	STR_CLEAN_CLOCK				= "Clean_Clock";
	public const	string	STR_REF_CLOCK				= "Ref_Clock";

	public const	string	STR_DATA						= "Data";


	public const	string	STR_MEAS_V_DIFFPP			= "MeasVDiffPP";

	public const	string	STR_MEAS_V_CM				= "MeasVCM";
	public const	string	STR_MEAS_V_CMAC				= "MeasVCMAC";

	public const	string	STR_MEAS_TEDGE				= "MeasTEdge";

	public const	string	STR_MEAS_VTXDE				= "MeasVTxDe";

	public const	string	STR_MEAS_CLK_SEV			= "MeasClkSeV";
	public const	string	STR_MEAS_CLK_FREQ			= "MeasClkFreq";
	public const	string	STR_MEAS_REF_CLK_JIT		= "MeasRefClkJit";
	public const	string	STR_MEAS_TIE				= "MeasTie";
	public const	string	STR_MEAS_PERIOD				= "MeasPeriod";
	public const	string	STR_MEAS_CLK_DIFF_HIGH		= "MeasClkDiffHigh";
	public const	string	STR_MEAS_CLK_DIFF_LOW		= "MeasClkDiffLow";
	public const	string	STR_MEAS_TTX_EYE			= "MeasTTxEye";

	public const	string	STR_MEAS_VTX_IDLE_SE		= "MeasVtxIdleSe";
	public const	string	STR_MEAS_VTX_IDLE_SE_DC		= "MeasVtxIdleSeDc";
	public const	string	STR_MEAS_VTX_IDLE_DIFF		= "MeasVtxIdleDiff";

// Oscillo
	public const	string	STR_MEAS_VX_SE				= "MeasVxSe";
	public const	string	STR_MEAS_ER					= "MeasEr";
	public const	string	STR_MEAS_DUTY				= "MeasDuty";
	public const	string	STR_MEAS_VCROSS				= "MeasVCross";		

	public enum ESwing			{ UNKNOWN, SMALL, REGULAR, LARGE, CLOCK, EI, ENUM_SIZE };
	public enum EDeemphasis		{UNKNOWN, dB0, dB3_5, dB6_0, dB9_5, ENUM_SIZE};
	public enum ESignal			{ UNKNOWN, CLEAN_CLOCK, REF_CLOCK, DATA, ENUM_SIZE };
	public enum ESignalHalf		{ UNKNOWN, POSITIVE, NEGATIVE, BOTH, ENUM_SIZE };
	/// <summary>
	/// The underlying values are the clock frequencies in MHz that ToString(ESpeed, ESignal)
	/// prints. They are not consecutive, so ENUM_SIZE (201) is one past the largest value, not a
	/// count of members.
	/// </summary>
	public enum ESpeed			{UNKNOWN = 0, Gbs_3_2 = 133, Gbs_4_0 = 167, Gbs_4_8 = 200, ENUM_SIZE = 201 };
	public enum EBitType		{UNKNOWN, TRANSITION, DEEMPHASIS, ENUM_SIZE};
	public enum EAuthority		{UNKNOWN, SIGTEST, JEDEC, ENUM_SIZE};
	public enum EFixture		{UNKNOWN, AMB, DIMM, MOTHERBOARD, ENUM_SIZE};
	public enum EAcqState		{UNKNOWN, NEW_SIGNAL, CHECKING_SIGNAL, FIRST_ACQ, SUBSEQUENT_ACQ, ENUM_SIZE};
	public enum EReuse			{UNKNOWN, NONE, ACQUISITION, SETUP, MEASUREMENT, ENUM_SIZE};
	public enum ESsc			{UNKNOWN, OFF, ON};
	public const	string	STR_XMLVAR_CONFIG_FIXTURE				= "Fixture";
	public const	string	STR_XMLVAR_CONFIG_SIGNAL					= "SignalToMeasure";
	public const	string	STR_XMLVAR_CONFIG_SPEED					= "Speed";
	public const	string	STR_XMLVAR_CONFIG_SOURCE					= "Source";
	public const	string	STR_XMLVAR_CONFIG_AUTHORITY				= "Authority";
	public const	string	STR_XMLVAR_CONFIG_DEEMBED				= "Deembed";
	public const	string	STR_XMLVAR_CONFIG_NUM_TRANSITIONS		= "NumDataTransitions";
	public const	string	STR_XMLVAR_CONFIG_JITTERGRAPH1			= "JitterGraph1";
	public const	string	STR_XMLVAR_CONFIG_JITTERGRAPH2			= "JitterGraph2";
	public const	string	STR_XMLVAR_CONFIG_JITTERGRAPH3			= "JitterGraph3";
	public const	string	STR_XMLVAR_CONFIG_JITTERGRAPH4			= "JitterGraph4";
	public const	string	STR_XMLVAR_CONFIG_NUM_CLK_UI			= "NumClockUI";	

	/// <summary>
	/// Single-bit flags from 0x01 to 0x800 (twelve of them), so several graphs can be combined with
	/// bitwise OR into one int and tested with AND.
	/// </summary>
	public const int		RJ_PJ_HISTOGRAM				= 0x01;
	public const int		RJ_HISTOGRAM					= 0x02;
	public const int		PJ_HISTOGRAM				= 0x04;
	public const int		DJ_HISTOGRAM					= 0x08;
	public const int		TJ_HISTOGRAM					= 0x10;
	public const int		DDJ_HISTOGRAM				= 0x20;
	public const int		BER_BATHTUB					= 0x40;
	public const int		DDJ_VS_BIT					= 0x80;
	public const int		JITTER_SPECTRUM				= 0x100;
	public const int		COMPOSITE_TJ_HISTOGRAM	= 0x200;
	public const int		COMPOSITE_DDJ_HISTOGRAM	= 0x400;
	public const int		ISI_FILTER					= 0x800;

	// Config Settings

	public		const	string	STR_XMLVAR_CONFIG_LANE								= "Lane";	
	public		const	string	STR_XMLVAR_CONFIG_ENVIRONMENT_FILE				= "CtcEnvironment";
	public		const	string	STR_XMLVAR_CONFIG_SIGTEST_LCTN					= "SigTest";
	public		const	string	STR_XMLVAR_CONFIG_SIGTEST_TEMPLATE				= "SigTestTemplate";
	public		const	string	STR_XMLVAR_CONFIG_PATTERN						= "Pattern";
	/// <summary>
	/// This is static rather than const, so other code can reassign it at run time, and readers see
	/// whatever value it holds at that moment.
	/// </summary>
	public		static	string	STR_DEFAULT_CTC_ENVIRONMENT					= "jedec_env.py";
	public		const	string	STR_XMLVAR_CONFIG_SHOW_WORST_IN_CONTEXT			= "ShowWorstInContext";
	public		const	string	STR_XMLVAR_CONFIG_SCALE_WITH_FULL_ACQ			= "ScaleWithFullAcq";
	public		const	string	STR_XMLVAR_CONFIG_SHOW_JITTER_FILTER_PLOT		= "ShowJitterFilterPlot";
	public		const	string	STR_XMLVAR_CONFIG_CLOCK_TRIGGER_LEVEL			= "ClockTriggerLevel";
	public		const	string	STR_XMLVAR_CONFIG_XMT_LARGE_SWING_TRIGGER_LEVEL	= "XmtLargeSwingTriggerLevel";
	public		const	string	STR_XMLVAR_CONFIG_XMT_REGULAR_SWING_TRIGGER_LEVEL= "XmtRegularSwingTriggerLevel";
	public		const	string	STR_XMLVAR_CONFIG_XMT_SMALL_SWING_TRIGGER_LEVEL	= "XmtSmallSwingTriggerLevel";
	public		const	string	STR_XMLVAR_CONFIG_RCV_TRIGGER_LEVEL				= "RcvTriggerLevel";

	public		const	string	STR_XMLVAR_CONFIG_OPTIMIZE_TRIGGER_LEVEL		= "OptimizeTriggerLevel";
	public		const	string	STR_XMLVAR_CONFIG_MEMORY_DEPTH					= "MemoryDepth";
	public		const	string	STR_XMLVAR_CONFIG_UPPER_THRESHOLD				= "UpperThreshold";
	public		const	string	STR_XMLVAR_CONFIG_MIDDLE_THRESHOLD				= "MiddleThreshold";
	public		const	string	STR_XMLVAR_CONFIG_LOWER_THRESHOLD				= "LowerThreshold";
	public		const	string	STR_XMLVAR_CONFIG_USE_CYCLE_WINDOWER			= "UseCycleWindower";
	public		const	string	STR_XMLVAR_CONFIG_PROMPT_PATTERN_CHANGE			= "PromptPatternChange";

	/// <summary>
	/// These statics are set once by FBDType's type initializer, in textual order, so the report
	/// directory is read before both FBDUtils.MakeDir calls. An exception in any of them surfaces
	/// as a TypeInitializationException on the first use of a static field.
	/// </summary>
	private		static	string	STR_REPORT_FILES_DIR	= TestStepLib.Settings.GetInstance().ReportFilesDir + System.IO.Path.DirectorySeparatorChar;
	private		static	string	STR_CTC_ROOT			= FBDUtils.MakeDir ("ctc");
	private		static	string	STR_MASK_ROOT			= FBDUtils.MakeDir ("masks");

	/// <summary>
	/// Read-only accessors, so the directory paths fixed at type initialization cannot be replaced
	/// from outside.
	/// </summary>
	public static	string	ReportFilesDir							{ get { return STR_REPORT_FILES_DIR;	} }
	public static	string	AppCtcRoot							{ get { return STR_CTC_ROOT;			} }
	public static	string	AppMaskRoot							{ get { return STR_MASK_ROOT;			} }

	public		const	string	STR_XMLVAR_CONFIG_SAMPLE_RATE	= "SampleRate";

	// Results below the warning level are errors
	public static bool ResultIsError (EResult eResult)
		{
		// Relies on EResult declaration order. UNKNOWN, every INTERNAL_ERROR_* code, every ERROR_*
		// code and ERROR_LEVEL count as errors. WARNING_LEVEL, the INFO codes and SUCCESS do not.
		return eResult < EResult.WARNING_LEVEL;
		}

	// Conversions between enum values and their text

	// Whether strName names a value of typeEnum in any case, as Enum.Parse with ignoreCase reads it
	private static bool mIsDefinedIgnoreCase (Type typeEnum, string strName)
		{
		// Compares only declared names, so a numeric string such as "133" is rejected here even
		// though Enum.Parse alone would accept it. A null name compares unequal to every name and
		// yields false.
		foreach (string strDefined in Enum.GetNames (typeEnum))
			if (string.Compare (strDefined, strName, true) == 0)
				return true;
		return false;
		}

	/// <summary>
	/// No parser reads this text back; UNKNOWN and any undeclared value give "".
	/// </summary>
	public static string ToString (ESsc eSsc)
		{
		switch (eSsc)
			{
			case ESsc.OFF:		return "Off";
			case ESsc.ON:		return "On";
			default:			return "";
			}
		}

	/// <summary>
	/// Has no case for EI, so EI returns "" just like UNKNOWN. The lowercase names still parse back
	/// through ToESwing because parsing ignores case.
	/// </summary>
	public static string ToString (ESwing eSwing)
		{
		switch (eSwing)
			{
			case ESwing.SMALL:		return "small";
			case ESwing.REGULAR:	return "regular";
			case ESwing.LARGE:		return "large";
			case ESwing.CLOCK:		return "clock";
			default:				return "";
			}
		}

	/// <summary>
	/// Each To-enum parser follows this pattern: a case-insensitive name match goes to Enum.Parse,
	/// and anything else (null, empty or misspelled) is reported at internal-error level and
	/// returns UNKNOWN. Names such as "unknown" or "enum_size" match too and are returned without
	/// any message.
	/// </summary>
	public static ESwing ToESwing (string strEnumValue)
		{
		if (mIsDefinedIgnoreCase (typeof (ESwing), strEnumValue))
			return (ESwing) Enum.Parse (typeof (ESwing), strEnumValue, true);
		UserMsg.Tell ("Unknown Swing parameter: " + strEnumValue, UserMsg.EMsgType.INTERNAL_ERROR_LEVEL);
		return ESwing.UNKNOWN;
		}

	/// <summary>
	/// The text is for display only. For example, "3.5dB" is not a declared name, so passing it to
	/// ToEDeemphasis gives UNKNOWN; that parser expects "dB3_5".
	/// </summary>
	public static string ToString (EDeemphasis eDeemphasis)
		{
		switch (eDeemphasis)
			{
			case EDeemphasis.dB0:		return "0dB";
			case EDeemphasis.dB3_5:		return "3.5dB";
			case EDeemphasis.dB6_0:		return "6.0dB";
			case EDeemphasis.dB9_5:		return "9.5dB";
			default:					return "";
			}
		}

	public static EDeemphasis ToEDeemphasis (string strDeemphasis)
		{
		if (mIsDefinedIgnoreCase (typeof (EDeemphasis), strDeemphasis))
			return (EDeemphasis) Enum.Parse (typeof (EDeemphasis), strDeemphasis, true);
		UserMsg.Tell ("Unknown Deemphasis parameter: " + strDeemphasis, UserMsg.EMsgType.INTERNAL_ERROR_LEVEL);
		return EDeemphasis.UNKNOWN;
		}

	public static ESignal ToESignal (string strSignal)
		{
		if (mIsDefinedIgnoreCase (typeof (ESignal), strSignal))
			return (ESignal) Enum.Parse (typeof (ESignal), strSignal, true);
		UserMsg.Tell ("Unknown Signal parameter: " + strSignal, UserMsg.EMsgType.INTERNAL_ERROR_LEVEL);
		return ESignal.UNKNOWN;
		}

	public static ESignalHalf ToESignalHalf (string strSignalHalf)
		{
		if (mIsDefinedIgnoreCase (typeof (ESignalHalf), strSignalHalf))
			return (ESignalHalf) Enum.Parse (typeof (ESignalHalf), strSignalHalf, true);
		UserMsg.Tell ("Unknown SignalHalf parameter: " + strSignalHalf, UserMsg.EMsgType.INTERNAL_ERROR_LEVEL);
		return ESignalHalf.UNKNOWN;
		}

	/// <summary>
	/// Picks the label from both arguments. For example, Gbs_4_0 with DATA gives "4.0Gbs", with
	/// REF_CLOCK gives "167MHz", and with UNKNOWN gives "".
	/// </summary>
	public static string ToString (ESpeed eSpeed, ESignal eSignal)
		{
		// Both clock kinds share the MHz labels. Any signal that is neither a clock nor DATA falls
		// through to "" for every speed.
		bool	bIsClock = (eSignal == ESignal.CLEAN_CLOCK || eSignal == ESignal.REF_CLOCK);
		bool	bIsData = (eSignal == ESignal.DATA);

		switch (eSpeed)
			{
			case ESpeed.Gbs_3_2:
				if (bIsData)
					return "3.2Gbs";
				return bIsClock ? "133MHz" : "";
			case ESpeed.Gbs_4_0:
				if (bIsData)
					return "4.0Gbs";
				return bIsClock ? "167MHz" : "";
			case ESpeed.Gbs_4_8:
				if (bIsData)
					return "4.8Gbs";
				return bIsClock ? "200MHz" : "";
			default:
				return "";
			}
		}

	/// <summary>
	/// Formats a measured number instead of an enum. "{0:f}" uses the current culture's default
	/// decimal digits, so under en-US 4.8 with DATA gives "4.80GHz" and 133.333 with CLEAN_CLOCK
	/// gives "133.33MHz".
	/// </summary>
	public static string ToString (double nSpeed, ESignal eSignal)
		{
		string	strUnit;

		if (eSignal == ESignal.CLEAN_CLOCK || eSignal == ESignal.REF_CLOCK)
			strUnit = "MHz";
		else if (eSignal == ESignal.DATA)
			strUnit = "GHz";
		else
			return "";

		return string.Format ("{0:f}", nSpeed) + strUnit;
		}

	/// <summary>
	/// Accepts only member names such as "Gbs_3_2", not the numeric values 133, 167 or 200.
	/// </summary>
	public static ESpeed ToESpeed (string strSpeed)
		{
		if (mIsDefinedIgnoreCase (typeof (ESpeed), strSpeed))
			return (ESpeed) Enum.Parse (typeof (ESpeed), strSpeed, true);
		UserMsg.Tell ("Unknown speed parameter: " + strSpeed, UserMsg.EMsgType.INTERNAL_ERROR_LEVEL);
		return ESpeed.UNKNOWN;
		}

	public static EBitType ToEBitType (string strBitType)
		{
		if (mIsDefinedIgnoreCase (typeof (EBitType), strBitType))
			return (EBitType) Enum.Parse (typeof (EBitType), strBitType, true);
		UserMsg.Tell ("Unknown Bit Type parameter: " + strBitType, UserMsg.EMsgType.INTERNAL_ERROR_LEVEL);
		return EBitType.UNKNOWN;
		}

	public static EAuthority ToEAuthority (string strEnumValue)
		{
		if (mIsDefinedIgnoreCase (typeof (EAuthority), strEnumValue))
			return (EAuthority) Enum.Parse (typeof (EAuthority), strEnumValue, true);
		UserMsg.Tell ("Unknown Authority parameter: " + strEnumValue, UserMsg.EMsgType.INTERNAL_ERROR_LEVEL);
		return EAuthority.UNKNOWN;
		}

	public static EFixture ToEFixture (string strEnumValue)
		{
		if (mIsDefinedIgnoreCase (typeof (EFixture), strEnumValue))
			return (EFixture) Enum.Parse (typeof (EFixture), strEnumValue, true);
		UserMsg.Tell ("Unknown Fixture parameter: " + strEnumValue, UserMsg.EMsgType.INTERNAL_ERROR_LEVEL);
		return EFixture.UNKNOWN;
		}

	// Class to represent acquisition parameters that a user cares about

	public class	AcqParmsScope
	{
		/// <summary>
		/// Reads one of two ways. Once a depth has been set explicitly, the stored value is
		/// returned as set. Until then, the default from FBDUtils is clamped into
		/// [MinMemoryDepthToUse, MaxMemoryDepthToUse]. For example, a default of 500 with Min 1000
		/// reads as 1000.
		/// </summary>
		public			double	MemoryDepth													
							{
							get															
								{
								if (m_bMemoryDepthSpecified)
									return m_nMemoryDepthToUse;
								// Max is tested before Min, so if Min were ever above Max, a value
								// over Max would return Max without being checked against Min.
								if (m_nMemoryDepthToUse > MaxMemoryDepthToUse)
									return MaxMemoryDepthToUse;
								if (m_nMemoryDepthToUse < MinMemoryDepthToUse)
									return MinMemoryDepthToUse;
								return m_nMemoryDepthToUse;															
								}
							set	
								{
								// Setting the depth clamps it to the safe range and to AppModel's
								// MaxMemory, then marks it as specified. From then on, the
								// per-instance Min and Max no longer affect what MemoryDepth
								// returns.
								m_nMemoryDepthToUse = mKeepValueInLimits (value);
								m_bMemoryDepthSpecified = true;
								}
							}

		/// <summary>
		/// Min and Max pass through the same clamp as MemoryDepth. They only shape the getter's
		/// result while no depth has been set explicitly.
		/// </summary>
		public			double	MinMemoryDepthToUse												
							{																
							get															
								{															
								return m_nMinMemoryDepthToUse;															
								}															
							set															
								{															
								m_nMinMemoryDepthToUse = mKeepValueInLimits (value);									
								}															
							}																
		public			double	MaxMemoryDepthToUse												
							{																
							get															
								{															
								return m_nMaxMemoryDepthToUse;															
								}															
							set															
								{															
								m_nMaxMemoryDepthToUse = mKeepValueInLimits (value);									
								}															
							}

		public			double	SampleRate													
							{															
							get															
								{															
								return m_nSampleRate;
								}
							set
								{
								// Caps the rate at AppModel's MaxSampleRate, read again on each
								// set. There is no lower bound, so zero or negative rates are
								// stored unchanged.
								if (value > AppModel.I().MaxSampleRate)
									m_nSampleRate = AppModel.I().MaxSampleRate;
								else
									m_nSampleRate = value;										
								}
							}															
		
		/// <summary>
		/// These initializers run on every construction, including the copy constructor before its
		/// body overwrites them. So FBDUtils and AppModel are queried even when an instance is
		/// copied.
		/// </summary>
		private		double	m_nMemoryDepthToUse = FBDUtils.GetRequestedMemoryDepth();
		private		double	m_nSampleRate = AppModel.I().MaxSampleRate;
		private		double	m_nDeembed = FBDUtils.GetRequestedDeembedValue();
		private		double	m_nMaxMemoryDepthToUse = N_SAFE_ACQ_DEPTH_MAX;
		private		double	m_nMinMemoryDepthToUse = N_SAFE_ACQ_DEPTH_MIN;
		/// <summary>
		/// False until the MemoryDepth setter runs. This flag decides whether the getter clamps to
		/// the per-instance Min and Max.
		/// </summary>
		private	bool		m_bMemoryDepthSpecified = false;

		public		double	Deembed															
							{															
							get															
								{															
								return m_nDeembed;												
								}															
							set															
								{															
								m_nDeembed = value;										
								}															
							}

		public AcqParmsScope()			{															}

		/// <summary>
		/// Copies the raw fields, including the specified flag, so the copy reports the same
		/// MemoryDepth as rhs even when that value came from the default path.
		/// </summary>
		public AcqParmsScope (AcqParmsScope rhs)										
							{															
							m_nMemoryDepthToUse		= rhs.m_nMemoryDepthToUse;									
							m_nSampleRate				= rhs.m_nSampleRate;										
							m_nDeembed					= rhs.m_nDeembed;											
							m_nMaxMemoryDepthToUse	= rhs.m_nMaxMemoryDepthToUse;								
							m_nMinMemoryDepthToUse	= rhs.m_nMinMemoryDepthToUse;
							m_bMemoryDepthSpecified	= rhs.m_bMemoryDepthSpecified;
							}															

		public override string ToString ()												
							{															
						// The "fn" part of this diagnostic text is the maximum depth; the minimum
						// and the specified flag are not shown.
						return "md " + m_nMemoryDepthToUse + ",sr " + m_nSampleRate + ",de " + m_nDeembed + ",fn " + m_nMaxMemoryDepthToUse; 
							}															

		/// <summary>
		/// Raises values below 1000 to N_SAFE_ACQ_DEPTH_MIN and returns them without further
		/// checks. Larger values are lowered to MaxMemory and then to the 10,000,000 safe maximum.
		/// For example, with MaxMemory at 8,000,000, a request for 20,000,000 gives 8,000,000; with
		/// MaxMemory at 64,000,000, it gives 10,000,000.
		/// </summary>
		private	static	double mKeepValueInLimits (double valueToFix)								
							{															
							if (valueToFix < N_SAFE_ACQ_DEPTH_MIN)							
								valueToFix = N_SAFE_ACQ_DEPTH_MIN;							
							else														
								{														
								if (valueToFix > AppModel.I().MaxMemory)						
									valueToFix = AppModel.I().MaxMemory;			
								if (valueToFix > N_SAFE_ACQ_DEPTH_MAX)						
									valueToFix = N_SAFE_ACQ_DEPTH_MAX;						
								}														
							return valueToFix;												
							}															
		}
		// class AcqParmsScope

	public	class			AcqParmsDut
		{	
		/// <summary>
		/// Until callers override them, a new instance starts with regular swing, 3.5 dB
		/// de-emphasis, SSC off and electrical idle false (the bool default).
		/// </summary>
		private	ESwing			m_eSwing		= ESwing.REGULAR;
		private	EDeemphasis		m_eDeemphasis= EDeemphasis.dB3_5;
		/// <summary>
		/// Builds the pattern from the configured Pattern value on every construction, so an
		/// invalid configured value produces the IbistPattern error message each time an
		/// AcqParmsDut is created.
		/// </summary>
		private	IbistPattern		m_IbistPattern	= new IbistPattern (FBDUtils.GetConfigVal(FBDType.STR_XMLVAR_CONFIG_PATTERN));
		private	ESsc				m_eSSC			= ESsc.OFF;
		private	bool				m_bElectricalIdle;

		public ESwing Swing								
							{											
							get						
								{
								return m_eSwing;
								}
							set						
								{
								m_eSwing = value;
								}
							}
		public EDeemphasis Deemphasis								
							{											
							get						
								{
								return m_eDeemphasis;
								}
							set						
								{
								m_eDeemphasis = value;
								}
							}
		public IbistPattern Pattern								
							{											
							get						
								{
								return m_IbistPattern;
								}
							set						
								{
								m_IbistPattern = value;
								}
							}
		public ESsc SSC
							{											
							get						
								{
								return m_eSSC;
								}
							set						
								{
								m_eSSC = value;
								}
							}
		public bool ElectricalIdle								
							{											
							get						
								{
								return m_bElectricalIdle;
								}
							set						
								{
								m_bElectricalIdle = value;
								}
							}

		public override string ToString ()																
			{														
		return "sw " + m_eSwing + ",de " + m_eDeemphasis + ",pt " + m_IbistPattern + ",sc " + m_eSSC + ",ei " + m_bElectricalIdle; 
			}														
		}
		// class AcqParmsDut

	public const	ulong	N_IBIST_PATTERN_MAX			= 0x00FFFFFF;
	/// <summary>
	/// Patterns are limited to 24 bits (at most 0x00FFFFFF). The invalid marker sets only bits
	/// above that range, so it can never equal a valid pattern. The string constants mirror the
	/// numeric ones.
	/// </summary>
	public const	ulong	N_IBIST_PATTERN_INVALID		= 0xFF000000;
	public const	ulong	N_IBIST_PATTERN_DEFAULT		= 0x0002CD0D;
	public const	string	STR_IBIST_PATTERN_MAX		= "0x00FFFFFF";
	public const	string	STR_IBIST_PATTERN_INVALID	= "0xFF000000";
	public const	string	STR_IBIST_PATTERN_1010		= "0x00AAAAAA";

	public class	IbistPattern
		{	
		/// <summary>
		/// Starts true so that the parsing constructor only has to clear it on failure. The other
		/// two fields start at the invalid marker and stay there unless parsing succeeds.
		/// </summary>
		private		bool			m_bIsValid = true;
		private		string		m_strPattern = STR_IBIST_PATTERN_INVALID;
		private		ulong		m_nPattern = N_IBIST_PATTERN_INVALID;

		public bool IsValid								
							{											
							get
								{
								return m_bIsValid;
								}
							}
		public string AsString							{ get { return m_strPattern; } }
		public ulong AsUlong							{ get { return m_nPattern; } }

		/// <summary>
		/// An empty pattern: invalid, holding the invalid marker values, and created without any
		/// message.
		/// </summary>
		public IbistPattern()													
							{														
							m_bIsValid = false;													
							}														
		/// <summary>
		/// Accepts hex text with or without a "0x" prefix in either case. For example, "0x2cd0d"
		/// becomes "2CD0D" and parses to 0x2CD0D, which is valid, while the stored text keeps the
		/// caller's original spelling "0x2cd0d".
		/// </summary>
		public IbistPattern(string strPattern)											
							{									
							ulong	nPattern=0;

							try					
								{
								string	strP = strPattern.ToUpper();
								// Null input throws at ToUpper and empty input throws at the
								// index. Both land in the catch below and mark the pattern
								// invalid.
								if (strP[0] == '0' && strP[1] == 'X')
									{
									strP = strP.Remove (0,2);
									}

								// HexNumber parsing rejects a sign or any non-hex character by
								// throwing. More than 16 hex digits overflow and also throw. A
								// parsed value above 0x00FFFFFF, such as "0x1000000", is marked
								// invalid without throwing.
								nPattern = System.UInt64.Parse (strP, System.Globalization.NumberStyles.HexNumber);
								if (nPattern > N_IBIST_PATTERN_MAX)
									m_bIsValid = false;
								}
							catch (System.Exception)	
								{
								m_bIsValid = false;
								}

							// On failure both stored values keep the invalid marker, and the error
							// names the caller's original text.
							if (m_bIsValid)									
								{
								m_nPattern = nPattern;
								m_strPattern = strPattern;
								}
							else							
								UserMsg.Tell ("Invalid IBIST pattern: \"" + strPattern + 
									"\"\n\nMax value = 0x00FFFFFF\n\n", UserMsg.EMsgType.ERROR_LEVEL);
							}														

		/// <summary>
		/// Casts rhs to IbistPattern and compares the validity flag, the stored text and the
		/// number. Because the text must match exactly, "0x2CD0D" and "0x2cd0d" are not equal even
		/// though both hold 0x2CD0D.
		/// </summary>
		public override bool Equals(object rhs)											
							{
							IbistPattern	comparePattern = (IbistPattern)rhs;
							if (m_bIsValid != comparePattern.m_bIsValid)
								return false;
							if (m_strPattern != comparePattern.m_strPattern)
								return false;
							if (m_nPattern != comparePattern.m_nPattern)
								return false;
							return true;												
							}
		/// <summary>
		/// Returns the caller's original text for a valid pattern, or the invalid marker text
		/// otherwise.
		/// </summary>
		public override string ToString()
							{
							return m_strPattern;
							}
		// class IBISTpattern
		}

// Clock Recovery Method:	SOPLL

	public const	string	STR_CLOCK_RECOVERY_DAMPING_FACTOR_MIN	= "0.54";
	/// <summary>
	/// One loop bandwidth per data rate, kept as text like the eye scales. The values do not rise
	/// with speed: 4.0 Gb/s uses the largest one.
	/// </summary>
	public const	string	STR_CLOCK_RECOVERY_LOOP_BANDWIDTH_3_2GB = "11E+06";
	public const	string	STR_CLOCK_RECOVERY_LOOP_BANDWIDTH_4_0GB = "33E+06";
	public const	string	STR_CLOCK_RECOVERY_LOOP_BANDWIDTH_4_8GB = "22E+06";

// Expected Eye Geometry

	public const	double	N_ERDIFF_LOWER_THRESHOLD			= -(0.15);	// sig.gen is unstable above that so an error will be thrown
	public const	double	N_ERDIFF_UPPER_THRESHOLD			= (0.15);	// sig.gen is unstable above that so an error will be thrown

	/// <summary>
	/// Each size's underlying value is its width in bits.
	/// </summary>
	public enum			ERegisterSize	{UNKNOWN, BYTE=8, WORD=16, DWORD=32};

	/// <summary>
	/// An immutable record of one source's vertical setup; every value is fixed in the constructor
	/// and exposed read-only.
	/// </summary>
	public class	VerticalSettings
		{
		private		string		m_strSource = "";
		private		double		m_nVerticalOffset;
		private		double		m_nVerticalRange;
		public			string	Source				{ get {	return m_strSource;	} }
		public			double	VerticalOffset		{ get {	return m_nVerticalOffset;	} }
		public			double	VerticalRange		{ get {	return m_nVerticalRange;	} }

		/// <summary>
		/// The third argument is stored unchanged and read back through VerticalRange; no
		/// conversion between scale and range happens here.
		/// </summary>
		public VerticalSettings (string strSource, double nVerticalOffset, double nVerticalScale)
			{
			m_strSource = strSource;
			m_nVerticalOffset = nVerticalOffset;
			m_nVerticalRange = nVerticalScale;
			}
		}
	// class VerticalSettings

		// END of Class FBDType

		}

}
