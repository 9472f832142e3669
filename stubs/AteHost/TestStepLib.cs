// Stand-in for the test executive's TestStepLib: evaluator, settings, configuration, tests,
// file manager and the test steps the app derives from, doing their work on the scope stand-in.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using AgilentATE.Framework.FW;

namespace TestStepLib
{
	// Variables of a run: the steps set them, the host compares them with pass limits.
	public class Evaluator
	{
		private Hashtable m_Vars = new Hashtable();
		public ArrayList Changed = new ArrayList();	// names set since the host last cleared it

		public void SetVar(string strName, double nValue)
		{
			m_Vars[strName] = nValue;
			if (!Changed.Contains(strName)) Changed.Add(strName);
		}

		public double GetVar(string strName)
		{
			if (!m_Vars.Contains(strName)) throw new ArgumentException("Unknown variable: " + strName);
			return (double) m_Vars[strName];
		}

		// A variable name or a number.
		public double Evaluate(string strExpression)
		{
			double nValue;
			if (double.TryParse(strExpression, NumberStyles.Float, CultureInfo.InvariantCulture, out nValue))
				return nValue;
			return GetVar(strExpression.Trim());
		}
	}

	public class Settings
	{
		private static Settings s_obj = new Settings();
		public static Settings GetInstance() { return s_obj; }

		public string AppDir { get; set; }			// the app's folder
		public string ReportFilesDir { get; set; }	// the run's output folder
	}

	// The app's settings: read from its settings file, changed by plans and the Set Up controls.
	public class Config
	{
		private static Config s_obj = new Config();
		private Hashtable m_Vars = new Hashtable();
		public static Config GetInstance() { return s_obj; }

		public void Load(string strFile)
		{
			foreach (string strLine in File.ReadAllLines(strFile))
			{
				int nEquals = strLine.IndexOf('=');
				if (nEquals > 0 && !strLine.TrimStart().StartsWith("#"))
					SetVariable(strLine.Substring(0, nEquals).Trim(), strLine.Substring(nEquals + 1).Trim());
			}
		}

		public bool Contains(string strName) { return m_Vars.Contains(strName); }

		public string GetVariable(string strName)
		{
			if (!m_Vars.Contains(strName)) throw new ArgumentException("No such setting: " + strName);
			return (string) m_Vars[strName];
		}

		public bool SetVariable(string strName, string strValue)
		{
			m_Vars[strName] = strValue;
			return true;
		}
	}

	public class UserConfigs
	{
		private static UserConfigs s_obj = new UserConfigs();
		private Hashtable m_Configs = new Hashtable();
		public static UserConfigs GetInstance() { return s_obj; }

		public UserConfig GetConfig(string strName)
		{
			if (!m_Configs.Contains(strName)) m_Configs[strName] = new UserConfig(strName);
			return (UserConfig) m_Configs[strName];
		}
	}

	// A user configuration (such as the lane probe connection) that must be redone when the DUT changes.
	public class UserConfig
	{
		public readonly string Name;
		public int ConnectionResets;
		public UserConfig(string strName) { Name = strName; }
		public void OnResetConnection() { ConnectionResets++; }
	}

	public class AteFileManager
	{
		public static readonly AteFileManager Instance = new AteFileManager();

		public string MakeDecoratedPathFileName(Test test, string strName)
		{
			return Path.Combine(Settings.GetInstance().ReportFilesDir, test.Header.ID + "_" + test.Trial + "_" + strName);
		}

		public void RegisterFileForDeletion(Test test, string strFile)
		{
			test.FilesForDeletion.Add(strFile);
		}
	}

	public class TestHeader
	{
		public int ID;
		public string Name = "";
	}

	public class PassLimits
	{
		public double DoubleMin = double.NegativeInfinity;
		public double DoubleMax = double.PositiveInfinity;
	}

	public class ComplianceStep
	{
		public string Variable;
		public PassLimits PassLimits = new PassLimits();
	}

	// One test of a run: its header, compliance limit and what it reported.
	public class Test
	{
		public TestHeader Header = new TestHeader();
		public ComplianceStep Compliance = new ComplianceStep();
		public int Trial = 1;
		public ArrayList Report = new ArrayList();
		public ArrayList Images = new ArrayList();
		public ArrayList FilesForDeletion = new ArrayList();

		public ComplianceStep GetLastComplianceStep() { return Compliance; }
	}

	// The tests the Set Up tab allows, handed to the host.
	public class TestFilter
	{
		public readonly int[] TestIDs;
		public readonly string Name;
		public TestFilter(int[] anTestIDs, string strName)
		{
			TestIDs = anTestIDs;
			Name = strName;
		}
	}
}

namespace TestStepLib.Steps
{
	public class TestCancelledException : Exception
	{
		public TestCancelledException(string strMessage) : base(strMessage) { }
	}

	public abstract class TestStep
	{
		public static bool CancelRequested;	// set by the host when the user asks to cancel

		public Evaluator Eval { get; set; }
		public Test Test { get; set; }
		public double PercentComplete { get; set; }
		public string Status { get; private set; }

		public abstract bool ImplementPerformStep();

		public void CheckForCancel()
		{
			if (CancelRequested)
			{
				CancelRequested = false;
				CancelTest();
			}
		}

		public void CancelTest()
		{
			throw new TestCancelledException(GetType().Name + " cancelled the test");
		}

		public void ReportImageFile(string strFile, string strCaption, bool bScale, bool bBorder, bool bDelete)
		{
			Test.Images.Add(strCaption + " " + strFile);
		}

		public void FireStatusChanged(string strStatus)
		{
			Status = strStatus;
		}
	}

	// Reads ":MEASure:RESults?" (groups of name,current,min,max,mean,std dev,count) and, for each
	// variable, sets <Base>_current/_min/_max/_mean/_std/_count from the measurement whose name
	// contains its search string.
	public class GetMeasStatsStep : TestStep
	{
		public class Variable
		{
			public string BaseVariable;
			public string SearchMeasString;
		}

		public ArrayList Variables = new ArrayList();
		public string Timeout = "";

		private static readonly string[] s_astrSuffixes = { "_current", "_min", "_max", "_mean", "_std", "_count" };

		public override bool ImplementPerformStep()
		{
			if (Timeout != "") IO.Scope.Timeout = long.Parse(Timeout);
			string[] astrFields = IO.Scope.Query(":MEASure:RESults?").Split(',');
			bool bAllFound = true;
			foreach (Variable var in Variables)
			{
				int nGroup = 0;
				while (nGroup + 6 < astrFields.Length && astrFields[nGroup].IndexOf(var.SearchMeasString, StringComparison.Ordinal) < 0)
					nGroup += 7;
				if (nGroup + 6 >= astrFields.Length)
				{
					bAllFound = false;
					continue;
				}
				for (int i = 0; i < s_astrSuffixes.Length; i++)
					Eval.SetVar(var.BaseVariable + s_astrSuffixes[i], double.Parse(astrFields[nGroup + 1 + i], NumberStyles.Float, CultureInfo.InvariantCulture));
			}
			return bAllFound;
		}
	}

	// Digitizes when asked, then scales each source of ChanSet to its measured extremes.
	public class EnhanceDynamicRangeStep : TestStep
	{
		public string ChanSet = "";
		public string BaseVariables = "";
		public bool UseDigitize;
		public bool FunctionSource;

		public override bool ImplementPerformStep()
		{
			if (UseDigitize) IO.Scope.Output(":DIGitize " + ChanSet);
			foreach (string strSource in ChanSet.Split(','))
			{
				double nVMax = IO.Scope.QueryDouble(":MEASure:VMAX? " + strSource);
				double nVMin = IO.Scope.QueryDouble(":MEASure:VMIN? " + strSource);
				string strVertical = ":" + strSource + (FunctionSource ? ":VERTical" : "");
				if (FunctionSource) IO.Scope.Output(strVertical + " MANual");
				IO.Scope.Output(strVertical + ":RANGe " + (1.25 * (nVMax - nVMin)).ToString(CultureInfo.InvariantCulture));
				IO.Scope.Output(strVertical + ":OFFSet " + ((nVMax + nVMin) / 2).ToString(CultureInfo.InvariantCulture));
			}
			return true;
		}
	}

	public class ReportMeasStep : TestStep
	{
		public string ActualDescriptor = "";
		public string ActualText = "";

		public override bool ImplementPerformStep()
		{
			Test.Report.Add(ActualDescriptor + ": " + ActualText);
			return true;
		}
	}

	// Runs the loaded mask test and sets MaskFailures and MaskWaveforms.
	public class RunMaskTestStep : TestStep
	{
		public bool NeedImage = true;

		public override bool ImplementPerformStep()
		{
			IO.Scope.Output(":MTESt:STARt");
			IO.Scope.Query("*OPC?");
			double nFailures = IO.Scope.QueryDouble(":MTESt:COUNt:FAILures? TOTal");
			double nWaveforms = IO.Scope.QueryDouble(":MTESt:COUNt:WAVeforms?");
			IO.Scope.Output(":MTESt:STOP");
			Eval.SetVar("MaskFailures", nFailures);
			Eval.SetVar("MaskWaveforms", nWaveforms);
			return true;
		}
	}
}
