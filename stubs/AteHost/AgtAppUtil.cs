// Stand-in for the maker's AgtAppUtilClass library: user messages on the console, process and
// formatting utilities, scope analysis helpers, waveform reading, multi-acquisition collection and
// the compiled MATLAB reference clock jitter filter.
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using AgtAppUtilClass.AnalysisType;

namespace AgtAppUtilClass
{
	// Messages go to the console (MSG_LOG to the run log); questions read a button name from standard input.
	public class UserMsg
	{
		public enum EMsgType { Info, Warning, Error, Failure, Stop, Debug, ERROR, ERROR_LEVEL, INTERNAL_ERROR, INTERNAL_ERROR_LEVEL, MSG_ERROR, MSG_LOG }

		public static string LogFile;	// the run log, set by the host

		public static void Tell(string strText, EMsgType eType)
		{
			if (eType == EMsgType.MSG_LOG && LogFile != null)
				File.AppendAllText(LogFile, strText + Environment.NewLine);
			else
				Console.WriteLine("[" + eType + "] " + strText);
		}

		// An empty line or the end of input takes the default button.
		public static DialogResult Ask(string strQuestion, string strTitle, MessageBoxButtons eButtons, MessageBoxDefaultButton eDefault)
		{
			DialogResult[] aeButtons = Buttons(eButtons);
			DialogResult eAnswer = aeButtons[Math.Min((int) eDefault / 256, aeButtons.Length - 1)];
			Console.WriteLine("[Ask] " + strTitle + ": " + strQuestion + " [" + string.Join("/", aeButtons) + "]");
			while (true)
			{
				string strLine = Console.In.ReadLine();
				if (strLine != null && strLine.Trim() != "")
				{
					int nIndex = Array.FindIndex(aeButtons, b => string.Equals(b.ToString(), strLine.Trim(), StringComparison.OrdinalIgnoreCase));
					if (nIndex < 0)
					{
						Console.WriteLine("[Ask] answer one of " + string.Join("/", aeButtons));
						continue;
					}
					eAnswer = aeButtons[nIndex];
				}
				Console.WriteLine("[Answer] " + eAnswer);
				return eAnswer;
			}
		}

		private static DialogResult[] Buttons(MessageBoxButtons eButtons)
		{
			switch (eButtons)
			{
				case MessageBoxButtons.OKCancel: return new DialogResult[] { DialogResult.OK, DialogResult.Cancel };
				case MessageBoxButtons.AbortRetryIgnore: return new DialogResult[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
				case MessageBoxButtons.YesNoCancel: return new DialogResult[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
				case MessageBoxButtons.YesNo: return new DialogResult[] { DialogResult.Yes, DialogResult.No };
				case MessageBoxButtons.RetryCancel: return new DialogResult[] { DialogResult.Retry, DialogResult.Cancel };
				default: return new DialogResult[] { DialogResult.OK };
			}
		}
	}

	public class Utils
	{
		public static void Launch(string strProgram, string strArguments, bool bWaitForExit, bool bMinimized, bool bNoWindow)
		{
			ProcessStartInfo info = new ProcessStartInfo(strProgram, strArguments);
			info.UseShellExecute = false;
			info.CreateNoWindow = bNoWindow;
			info.WindowStyle = bMinimized ? ProcessWindowStyle.Minimized : ProcessWindowStyle.Normal;
			Process process = Process.Start(info);
			if (bWaitForExit) process.WaitForExit();
		}

		// True when a process of that name runs (bringing it to the front is the desktop's business).
		public static bool RaiseApp(string strName)
		{
			return Process.GetProcessesByName(strName).Length > 0;
		}

		public static IntPtr GetWindow(string strName)
		{
			Process[] processes = Process.GetProcessesByName(strName);
			return processes.Length > 0 ? processes[0].MainWindowHandle : IntPtr.Zero;
		}

		// Scales to the unit of the resolution's exponent, with as many decimals as its mantissa:
		// FormatSci(0.25, "1E-3") is "250m", FormatSci(0.075, ".001E-3") is "75.000m".
		public static string FormatSci(double nValue, string strResolution)
		{
			string[] astrParts = strResolution.ToUpperInvariant().Split('E');
			int nExponent = astrParts.Length > 1 ? int.Parse(astrParts[1], CultureInfo.InvariantCulture) : 0;
			int nPoint = astrParts[0].IndexOf('.');
			int nDecimals = nPoint < 0 ? 0 : astrParts[0].Length - nPoint - 1;
			string strPrefix = "pnum kMG".Substring(nExponent / 3 + 4, 1).Trim();
			return (nValue / Math.Pow(10, nExponent)).ToString("F" + nDecimals, CultureInfo.InvariantCulture) + strPrefix;
		}

		public static void GetVoltageConversionFactors(string strSource, Sicl io, ref double nYInc, ref double nYOrg, ref double nXInc, ref double nXOrg)
		{
			io.Output(":WAVeform:SOURce " + strSource);
			nYInc = io.QueryDouble(":WAVeform:YINCrement?");
			nYOrg = io.QueryDouble(":WAVeform:YORigin?");
			nXInc = io.QueryDouble(":WAVeform:XINCrement?");
			nXOrg = io.QueryDouble(":WAVeform:XORigin?");
		}
	}

	public class AnalysisFunctions
	{
		public static Sicl IO;

		public static void HideAllSignals()
		{
			for (int i = 1; i <= 4; i++)
				IO.Output(":CHANnel" + i + ":DISPlay OFF;:FUNCtion" + i + ":DISPlay OFF");
		}

		// Puts a histogram window (in percent of the screen) over the eye location on the
		// colour-grade display and returns the histogram's MAX or MIN.
		public static double GetEyeLocation(EEyeLocation eLocation, string strMaxMin)
		{
			int[] anWindow;	// X1, X2, Y1, Y2
			switch (eLocation)
			{
				case EEyeLocation.POS_0: anWindow = new int[] { -10, 10, 0, 50 }; break;
				case EEyeLocation.NEG_0: anWindow = new int[] { -10, 10, -50, 0 }; break;
				case EEyeLocation.LEFT_CROSSING: anWindow = new int[] { -60, -40, -10, 10 }; break;
				default: anWindow = new int[] { 40, 60, -10, 10 }; break;
			}
			bool bLevel = eLocation == EEyeLocation.POS_0 || eLocation == EEyeLocation.NEG_0;
			IO.Output(":HISTogram:MODE WAVeform;:HISTogram:AXIS " + (bLevel ? "VERTical" : "HORizontal"));
			IO.Output(":HISTogram:WINDow:X1Position " + anWindow[0] + ";:HISTogram:WINDow:X2Position " + anWindow[1]);
			IO.Output(":HISTogram:WINDow:Y1Position " + anWindow[2] + ";:HISTogram:WINDow:Y2Position " + anWindow[3]);
			IO.Query("*OPC?");
			return IO.QueryDouble(":MEASure:HISTogram:" + strMaxMin + "?");
		}

		// The measured extreme with the least margin to its limit.
		public static double ComputeWorstForRange(double nPassLow, double nPassHigh, double nMeasuredMin, double nMeasuredMax)
		{
			return nMeasuredMin - nPassLow < nPassHigh - nMeasuredMax ? nMeasuredMin : nMeasuredMax;
		}

		// ":MEAS:RJDJ:ALL?" answers groups of name,value,state; a state of 0 marks a value as invalid.
		public static JitterResult ParseJitterResult(string strResult)
		{
			JitterResult result = new JitterResult();
			string[] astrFields = strResult.Split(',');
			int nFound = 0;
			bool bStatesOk = true;
			for (int i = 0; i + 2 < astrFields.Length; i += 3)
			{
				string strName = astrFields[i].Trim().ToUpperInvariant();
				double nValue = double.Parse(astrFields[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture);
				bool bKnown = true;
				if (strName.StartsWith("TJ")) result.TJ = nValue;
				else if (strName.StartsWith("RJ")) result.RJ = nValue;
				else if (strName.StartsWith("DJ")) result.DJ = nValue;
				else if (strName.StartsWith("TRANS")) result.Transitions = nValue;
				else bKnown = false;
				if (!bKnown) continue;
				nFound++;
				bStatesOk &= astrFields[i + 2].Trim() != "0";
			}
			result.Valid = nFound == 4 && bStatesOk;
			return result;
		}

		// Display aid: shows which extreme is worst and zooms the time base to the context around it.
		public static void ShowWorstInContext(string strZoomTo, string strMeasurement, bool bZoom, double nUnitInterval, double nContextUI, bool bShowText)
		{
			if (bShowText) IO.Output(":SYSTem:DSP 'Worst case: " + strZoomTo + " of " + strMeasurement + "'");
			if (bZoom) IO.Output(":TIMebase:SCALe " + (nUnitInterval * nContextUI / 10).ToString(CultureInfo.InvariantCulture));
		}
	}

	// Collects samples over acquisitions until it holds the number asked for.
	public class MultiAcqWaveform
	{
		private int m_nCapacity;
		internal ArrayList Samples = new ArrayList();

		public MultiAcqWaveform(int nCapacity)
		{
			m_nCapacity = nCapacity;
		}

		// Takes data[nFirst..nLast] up to the capacity; returns how many it took.
		public int ProcessAcquisition(double[] data, int nFirst, int nLast)
		{
			int nTaken = 0;
			for (int i = nFirst; i <= nLast && Samples.Count < m_nCapacity; i++, nTaken++)
				Samples.Add(data[i]);
			return nTaken;
		}
	}

	// Stand-in for the compiled MATLAB reference clock jitter filter: peak-to-peak and AC RMS of the
	// collected TIE samples, raw and after a single-pole high-pass (y[n] = 0.9 (y[n-1] + x[n] - x[n-1]))
	// that removes the slow SSC wander; the plots asked for are blank placeholder pictures.
	public class MatLabJitterFilter
	{
		public class JitterFilterResult
		{
			public double PeakToPeak;
			public double PeakToPeakFiltered;
			public double AcRms;
			public double AcRmsFiltered;
		}

		private static MatLabJitterFilter s_obj;
		public bool Terminated { get; private set; }

		public static MatLabJitterFilter I()
		{
			if (s_obj == null) s_obj = new MatLabJitterFilter();
			return s_obj;
		}

		public void Terminate()
		{
			Terminated = true;
		}

		// nRenderGraph: 2 filter response, 3 TIE spectra, 4 TIE waveforms, 5 all of them.
		public JitterFilterResult Execute(double nSscPeriod, MultiAcqWaveform waveform, string strStandard, int nRenderGraph, string strReportDir)
		{
			double[] anRaw = (double[]) waveform.Samples.ToArray(typeof(double));
			double[] anFiltered = new double[anRaw.Length];
			for (int i = 1; i < anRaw.Length; i++)
				anFiltered[i] = 0.9 * (anFiltered[i - 1] + anRaw[i] - anRaw[i - 1]);

			JitterFilterResult result = new JitterFilterResult();
			result.PeakToPeak = PeakToPeak(anRaw);
			result.AcRms = AcRms(anRaw);
			result.PeakToPeakFiltered = PeakToPeak(anFiltered);
			result.AcRmsFiltered = AcRms(anFiltered);

			string[] astrPlots = { "FilterResponse.png", "TieSpectra.png", "TieWaveforms.png" };
			for (int i = 0; i < astrPlots.Length; i++)
				if (nRenderGraph == i + 2 || nRenderGraph == 5)
					using (Bitmap plot = new Bitmap(640, 480))
						plot.Save(Path.Combine(strReportDir, astrPlots[i]), ImageFormat.Png);
			return result;
		}

		private static double PeakToPeak(double[] anSamples)
		{
			if (anSamples.Length == 0) return 0;
			double nMin = anSamples[0], nMax = anSamples[0];
			foreach (double n in anSamples)
			{
				nMin = Math.Min(nMin, n);
				nMax = Math.Max(nMax, n);
			}
			return nMax - nMin;
		}

		private static double AcRms(double[] anSamples)
		{
			if (anSamples.Length == 0) return 0;
			double nMean = 0, nSum = 0;
			foreach (double n in anSamples) nMean += n / anSamples.Length;
			foreach (double n in anSamples) nSum += (n - nMean) * (n - nMean);
			return Math.Sqrt(nSum / anSamples.Length);
		}
	}
}

namespace AgtAppUtilClass.AnalysisType
{
	public enum EEyeLocation { POS_0, NEG_0, LEFT_CROSSING, RIGHT_CROSSING }

	public class JitterResult
	{
		public double TJ;
		public double RJ;
		public double DJ;
		public double Transitions;
		public bool Valid;
	}
}

namespace AgtAppUtilClass.Utilities
{
	// Reads a waveform source (a channel, function or the measurement trend) from the scope.
	public class SignalReader
	{
		private Sicl m_IO;
		private string m_strSource;

		public static SignalReader NewSignalReader(Sicl io, string strSource)
		{
			SignalReader reader = new SignalReader();
			reader.m_IO = io;
			reader.m_strSource = strSource;
			return reader;
		}

		public double[] ReadDoubleData(ref ulong nSize, ref double nTimeOfFirstPoint)
		{
			m_IO.Output(":WAVeform:SOURce " + m_strSource + ";:WAVeform:FORMat ASCii");
			string strData = m_IO.Query(":WAVeform:DATA?").Trim();
			string[] astrSamples = strData == "" ? new string[0] : strData.Split(',');
			double[] anData = new double[astrSamples.Length];
			for (int i = 0; i < astrSamples.Length; i++)
				anData[i] = double.Parse(astrSamples[i], NumberStyles.Float, CultureInfo.InvariantCulture);
			nSize = (ulong) anData.Length;
			nTimeOfFirstPoint = m_IO.QueryDouble(":WAVeform:XORigin?");
			return anData;
		}
	}
}
