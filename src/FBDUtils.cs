using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using AgilentATE.Framework.FW;
using AgtAppUtilClass;
using TestStepLib;

namespace Agilent.Velmevio.Apps.FBDIMM
{
	/// <summary>
	/// A variety of very useful functions and constants for both the scope and test executives.
	/// </summary>
	public class FBDUtils
	{
		/// <summary>
		/// Gets the configuration val.
		/// </summary>
		/// <param name="strVar">The STR var.</param>
		/// <returns></returns>
		public static string GetConfigVal(string strVar)
		{
			return Config.GetInstance().GetVariable(strVar);
		}

		/// <summary>
		/// Sets the configuration val.
		/// </summary>
		/// <param name="strVariable">The STR variable.</param>
		/// <param name="strValue">The STR value.</param>
		/// <returns></returns>
		public static bool SetConfigVal(string strVariable, string strValue)
		{
			return Config.GetInstance().SetVariable(strVariable, strValue);
		}

		/// <summary>
		/// Makes the name of the mask file.
		/// </summary>
		/// <param name="eAuthority">The authority.</param>
		/// <param name="strTxRx">The STR tx rx.</param>
		/// <param name="eBitType">Type of the bit.</param>
		/// <param name="eDeemphasis">The deemphasis.</param>
		/// <param name="eSwing">The swing.</param>
		/// <returns></returns>
		public static string MakeMaskFileName(FBDType.EAuthority eAuthority,
											  string strTxRx,
											  FBDType.EBitType eBitType,
											  FBDType.EDeemphasis eDeemphasis,
											  FBDType.ESwing eSwing)
		{			
			// Enum values are concatenated by name, and deemphasis by its display text. For
			// example, JEDEC, "TX", TRANSITION, dB3_5, REGULAR gives
			// "FBD_JEDEC_TX_REGULAR_3.5dB_TRANSITION.msk" under the mask root. Any other strTxRx,
			// compared case-sensitively, gets no suffixes, as in "FBD_JEDEC_RX.msk".
			string strBufferInfo = "_" + eSwing;
			string strDeemphInfo = "_" + FBDType.ToString(eDeemphasis);                              
			string strBitType =  "_"+eBitType;

			string strMaskFile = FBDType.AppMaskRoot + "FBD_" + eAuthority + "_" + strTxRx;
			if (strTxRx == "TX")
			{
				strMaskFile = strMaskFile + strBufferInfo + strDeemphInfo + strBitType;
			}
                       
			return strMaskFile + ".msk";
		}

        /// <summary>
        /// Fits the whole acquisition on screen.
        /// </summary>
        /// <param name="scopeParms">The scope parms.</param>
        public static void FitWholeAcqOnScreen(FBDType.AcqParmsScope scopeParms)
        {
            // The range is 10% above the acquisition time. 128000 points at 20e9 Sa/s last 6.4 µs,
            // so the range is 7.04 µs.
            double nAcqTime = scopeParms.MemoryDepth / scopeParms.SampleRate;
            IO.Scope.Output(":TIM:RANG " + 1.1 * nAcqTime);
            WaitComplete("1");
        }

        /// <summary>
        /// Fits one edge on screen.
        /// </summary>
        /// <param name="nRiseTime">The n rise time.</param>
        public static void FitOneEdgeOnScreen(double nRiseTime)
        {
            // Twice the rise time, so the whole edge fits on screen.
            IO.Scope.Output(":TIM:RANG " + 2 * nRiseTime);
            WaitComplete("1");
        }

        /// <summary>
        /// Gets the maximum risetime.
        /// </summary>
        /// <param name="strSource">The STR source.</param>
        /// <returns></returns>
        public static double GetMaxRisetime( string strSource)
        {
            // Statistics are turned on before the rise measurement is added and read by the stats
            // step, which publishes the maximum as MeasTEdge_max. Afterwards the measurement is
            // cleared and statistics turned off, so they do not carry into later measurements.
            IO.Scope.Output( ":MEAS:JITT:STAT ON");
            IO.Scope.Output( ":MEAS:RIS " + strSource );            
            CUST_GetMeasStatsStep.s_obj.Execute("MeasTEdge","Rise");
            WaitComplete("1");            
            double nMaxRiseTime = AppModel.I().Eval.GetVar("MeasTEdge_max");
            IO.Scope.Output(":MEAS:CLE");
            IO.Scope.Output(":MEAS:JITT:STAT OFF");
            return nMaxRiseTime;
        }

		/// <summary>
		/// Makes the dir.
		/// </summary>
		/// <param name="strSubDirectory">The STR sub directory.</param>
		/// <returns></returns>
		public static string MakeDir(string strSubDirectory)
		{
			// Ends with a separator so callers can append file names directly.
			return Path.Combine(Settings.GetInstance().AppDir, strSubDirectory) + Path.DirectorySeparatorChar;
		}

		/// <summary>
		/// Makes the CMD CTC path file.
		/// </summary>
		/// <returns></returns>
		public static string MakeCmdCtcPathFile()
		{
			return FBDType.AppCtcRoot + @"cmdctc.exe";
		}

		/// <summary>
		/// Makes the CMD CTC ready path file.
		/// </summary>
		/// <returns></returns>
		public static string MakeCmdCtcReadyPathFile()
		{
			return FBDType.AppCtcRoot + @"agilent_ctc_ready";
		}

		/// <summary>
		/// Makes the file used to detect if the CTC environment is IFX or not.
		/// </summary>
		/// <returns></returns>
		public static string MakeCmdIsIfxPathFile()
		{
			return FBDType.AppCtcRoot + @"ifx";
		}

		/// <summary>
		/// Sleeps the specified n mili seconds.
		/// </summary>
		/// <param name="nMiliSeconds">The n mili seconds.</param>
		public static void Sleep(int nMiliSeconds)
		{
			// Cancellation is checked once before sleeping, not during the sleep, and only when a
			// checker exists.
			if (CUST_CancelChecker.s_obj != null)
			{	
				CUST_CancelChecker.s_obj.Execute();
			}
			Thread.Sleep(nMiliSeconds);
		}
		
		/// <summary>
		/// Quotes the specified STR to be quoted.
		/// </summary>
		/// <param name="strToBeQuoted">The STR to be quoted.</param>
		/// <returns></returns>
		public static string Quote(string strToBeQuoted)
		{
			return "\"" + strToBeQuoted + "\"";
		}

		/// <summary>
		/// Cancels this instance.
		/// </summary>
		public static void Cancel()
		{
			AppModel.I().CurrentTestStep.CancelTest();	
		}

		/// <summary>
        /// Aborts the test run.  This should NEVER be used by MOI tests. 
        /// Use Cancel() instead.  This is here only as a backup measure in
        /// case an unexpected exception occurs.
		/// </summary>
		public static void Abort()
		{
			AppModel.I().CurrentTestStep.CancelTest();			
		}

        /// <summary>
        /// Reports the meas.
        /// </summary>
        /// <param name="strVariable">The STR variable.</param>
        /// <param name="strValue">The STR value.</param>
        public static void ReportMeas(string strVariable,string strValue)
        {
            CUST_ReportMeasStep.s_obj.Execute( strVariable, strValue );
        }
	
		/// <summary>
		/// Configures the trigger.
		/// </summary>
		/// <param name="strTriggerSource">The STR trigger source.</param>
		/// <param name="strTriggerLevel">The STR trigger level.</param>
		public static void ConfigureTrigger(string strTriggerSource, string strTriggerLevel)
		{
			IO.Scope.Output(":TRIG:MODE EDGE");
			IO.Scope.Output(":TRIG:EDGE:SOURCE " + strTriggerSource);
			IO.Scope.Output(":TRIG:EDGE:SLOPE POS");	
			IO.Scope.Output(":TRIG:LEV " + strTriggerSource + "," + strTriggerLevel);

			FBDUtils.WriteToLog("TG: ts" + strTriggerSource + ", tl " + strTriggerLevel);
		}

		/// <summary>
		/// Attempts the trig.
		/// </summary>
		/// <param name="timeout">The timeout.</param>
		/// <param name="increment">The increment.</param>
		/// <returns></returns>
		public static bool AttemptTrig(long timeout, long increment)
		{
			// timeout and increment are in milliseconds. Each pass re-arms, waits increment ms and
			// reads the trigger registers. The loop stops on a real trigger (true), or on an auto
			// trigger without a real one (false, without waiting out the timeout), or after
			// timeout/increment + 1 passes. For example, timeout 1000 with increment 250 allows 5
			// passes, about 1250 ms. An exception clears the device and leaves the result false,
			// and the acquisition is stopped on every path.
			bool result = false;
			try
			{
				IO.Scope.ClearErrorQueue();

				long length = 0;
				IO.Scope.Output(":TRIG:SWEEP AUTO;:RUN");
				bool anyTrigs = false;
				bool realTrigSeen = false;
				bool first = true;
				while (!anyTrigs && (length <= timeout))
				{
					realTrigSeen = CheckRealTrigs(increment, ref anyTrigs, first);
					if (first)
					{
						first = false;
					}
					if (realTrigSeen)
					{
						break;
					}
					length += increment;

				}	// end while

				result = realTrigSeen;
			}	// end try
			catch (Exception)
			{
				//Something really bad happened.  Reset scope and indicate nonsuccess
				IO.Scope.DeviceClear();
			}

			// Stop the acq ...
			IO.Scope.Output(":STOP");

			return result;
		}

        /// <summary>
        /// Checks the real trigs.
        /// </summary>
        /// <param name="WaitMs">The wait ms.</param>
        /// <param name="AnyTrigs">if set to <c>true</c> [any trigs].</param>
        /// <param name="ResetRegisters">if set to <c>true</c> [reset registers].</param>
        /// <returns></returns>
		private static bool CheckRealTrigs(long WaitMs, ref bool AnyTrigs, bool ResetRegisters)
		{
			bool terValue;
			bool aterValue;

			IO.Scope.Output(":TRIG:SWEEP AUTO;:RUN");
			// On the first pass both registers are read and the values discarded before waiting,
			// so the result rests on the reads taken after the wait.
			if (ResetRegisters)
			{
				terValue = IO.Scope.QueryBool(":TER?");
				aterValue = IO.Scope.QueryBool(":ATER?");
			}

			// Blocks the thread without checking for cancellation.
			System.Threading.Thread.Sleep((int)WaitMs);
			terValue = IO.Scope.QueryBool(":TER?");
			aterValue = IO.Scope.QueryBool(":ATER?");
			// A real trigger is TER set with ATER clear. AnyTrigs reports either bit, which ends
			// the caller's loop.
			bool TrigSeen = (terValue && !aterValue);
			AnyTrigs = terValue || aterValue;

			return TrigSeen;
		}

		/// <summary>
		/// Gets the clock period.
		/// </summary>
		/// <returns></returns>
		public static double GetClockPeriod()
		{//use the speed configuration variable to get the clock period
            // The speed's integer value is used as the clock in MHz, as the ESpeed values are: 133
            // gives about 7.52 ns and 200 gives 5 ns. A value of 0 gives positive infinity, not an
            // exception.
            double nClockFrequency = (int)AppModel.I().Speed;
            double nClockPeriod = 1 / ( nClockFrequency * 1e6 );

			return nClockPeriod;
		}

		/// <summary>
		/// Waits the complete.
		/// </summary>
		/// <param name="strLocation">The STR location.</param>
		public static void WaitComplete(string strLocation)
		{
			// Cancellation is checked before blocking on the scope.
			CUST_CancelChecker.s_obj.Execute();
			
			try
			{
				// *OPC? returns only when the scope has finished its pending operations. On
				// failure the location tag and a stack trace are logged, and the original
				// exception is rethrown unchanged.
				IO.Scope.Query("*OPC?");
			}
			catch
			{
				StackTrace st = new  StackTrace(true);
				FBDUtils.WriteToLog("Loc "  + strLocation + st);
				throw;
			}
		}

		/// <summary>
		/// Gets the vertical settings.
		/// </summary>
		/// <param name="strSource">The STR source.</param>
		/// <returns></returns>
		public static FBDType.VerticalSettings GetVerticalSettings(string strSource)
		{
			// Read before the vertical setup is changed, so SetVerticalSettings can restore it.
			// There the offset is restored before the range.
			double offset = double.Parse(IO.Scope.Query(":" + strSource + ":OFFS?"));
			double range = double.Parse  (IO.Scope.Query(":" + strSource + ":RANG?"));

			return new FBDType.VerticalSettings(strSource, offset, range);

		}

		/// <summary>
		/// Sets the vertical settings.
		/// </summary>
		/// <param name="verticalSettings">The vertical settings.</param>
		public static void SetVerticalSettings(FBDType.VerticalSettings verticalSettings)
		{
			IO.Scope.Output(":" + verticalSettings.Source + ":OFFS " + verticalSettings.VerticalOffset);
			IO.Scope.Output(":" + verticalSettings.Source + ":RANG " + verticalSettings.VerticalRange);

		}

		/// <summary>
		/// Gets the requested memory depth.
		/// </summary>
		/// <returns></returns>
		public static double GetRequestedMemoryDepth()
		{
			double MemoryDepthD;

			// The setting is in kilopoints, or "Max" (case-sensitive) for the instrument maximum.
			// Both are capped at N_SAFE_ACQ_DEPTH_MAX, and no lower bound applies here. For
			// example, "128" gives 128,000 and "20000" gives 10,000,000.
			string MemoryDepthS = FBDUtils.GetConfigVal("MemoryDepth");

			if(MemoryDepthS == "Max")
			{
				if(AppModel.I().MaxMemory > FBDType.N_SAFE_ACQ_DEPTH_MAX)
				{
					MemoryDepthD = FBDType.N_SAFE_ACQ_DEPTH_MAX;
				}
				else
				{
					MemoryDepthD = AppModel.I().MaxMemory;
				}
			}
			else
			{
				//convert the string to kpoints
				try
				{
                    double memToTest = 1000*double.Parse( MemoryDepthS );
					if( memToTest > FBDType.N_SAFE_ACQ_DEPTH_MAX )
					{
						MemoryDepthD = FBDType.N_SAFE_ACQ_DEPTH_MAX;
					}
					else
					{
						MemoryDepthD = memToTest;
					}
				}
				catch
				{
					// A missing or non-numeric setting is reported, rewritten to "128" in the
					// configuration, and 128,000 points are used.
					UserMsg.Tell("Invalid memory depth requested: \"" + MemoryDepthS + "\"\n\nNumeric value expected. Defaulting to 128 kpts\n\n", UserMsg.EMsgType.MSG_ERROR);
					FBDUtils.SetConfigVal("MemoryDepth", "128");
					MemoryDepthD = 128000;
				}
			}

			return MemoryDepthD;
		}

        /// <summary>
        /// Gets the timeout to use.
        /// </summary>
        /// <param name="nMemoryDepth">Depth of the n memory.</param>
        /// <param name="bIsSlowExecution">if set to <c>true</c> [is slow execution].</param>
        /// <returns></returns>
		public static long GetTimeoutToUse(double nMemoryDepth, bool bIsSlowExecution)
		{
			// The result is in milliseconds. With FrameVersion >= 1 there is 1 minute (3 when
			// slow) plus one per whole 5,000,000 points, so 10,000,000 points gives 3 min, or 5
			// when slow. Otherwise it is 1 minute plus one per whole 256,000 points: 128,000 gives
			// 1 min and 1,000,000 gives 4 min. bIsSlowExecution only affects the first branch.
			if (IO.Scope.FrameVersion >= 1)
			{
                if( bIsSlowExecution )
                    return (3 + (long) (nMemoryDepth / 5e6)) * FBDType.N_TIME_1_MIN;
                else
                    return (1 + (long) (nMemoryDepth / 5e6)) * FBDType.N_TIME_1_MIN;
			}
			else
			{
				return (1 + (long) (nMemoryDepth / 256000.0)) * FBDType.N_TIME_1_MIN;
			}
		}
		/// <summary>
		/// Waits for the specified file to exist
		/// </summary>
		/// <param name="strFilePathName">The STR file path.</param>
		/// <param name="nTimeout">The n timeout.</param>
		/// <param name="nIncrement">The n increment.</param>
		/// <returns></returns>
		public static bool WaitForFileCreation(string strFilePathName, double nTimeout, int nIncrement)
		{
			// Polls every nIncrement ms and returns false once the budget is spent.
			while(!File.Exists(strFilePathName) && nTimeout > 0)
			{
				nTimeout -= nIncrement;
				Sleep(nIncrement);
			}
			return nTimeout > 0;
		}

		/// <summary>
		/// Waits for completion of the specified file with timeout.
		/// </summary>
		/// <param name="strFilePathName">The STR file path.</param>
		/// <param name="nTimeout">The n timeout.</param>
		/// <param name="nIncrement">The n increment.</param>
		/// <returns></returns>
		public static bool WaitForFileCompletion(string strFilePathName, double nTimeout, int nIncrement)
		{
			StreamWriter output;
			// Opening for append succeeds only when no other process holds the file exclusively,
			// which is used to tell that the writer has finished. A file that does not exist is
			// created empty and reported as complete.
			while(nTimeout > 0)
			{
				try 
				{
					output = new StreamWriter(strFilePathName, true);
					output.Close();
					break;
				}
				catch
				{
					nTimeout -= nIncrement;
					Sleep(nIncrement);
				}
			}
			return nTimeout > 0;  //if nTimeout < 0, file transfer never completed
		}

		/// <summary>
		/// Waits for completion of the specified the file delete.
		/// </summary>
		/// <param name="strFilePathName">The STR file path.</param>
		/// <param name="nTimeout">The n timeout.</param>
		/// <param name="nIncrement">The n increment.</param>
		/// <returns></returns>
		public static bool WaitForFileDeletion(string strFilePathName, double nTimeout, int nIncrement)
		{
			// An absent file counts as deleted. Otherwise the delete is retried while it throws,
			// such as while the file is held open elsewhere.
			if(!File.Exists(strFilePathName))
			{
				return true;
			}

			while(nTimeout > 0)
			{
				try 
				{
					File.Delete(strFilePathName);
					return true;
				}	//end try
				catch
				{
					nTimeout -= nIncrement;
					Sleep(nIncrement);
			
				}	// end catch
			}	//end while
        
			return nTimeout > 0;
		}

		/// <summary>
		/// Gets the deembed value.
		/// </summary>
		/// <returns></returns>
		public static double GetRequestedDeembedValue()
		{
			// Throws if the Deembed setting is not numeric. A positive value is negated so the
			// result is never positive: "3" and "-3" both give -3.
			double dDeembed = Double.Parse(FBDUtils.GetConfigVal("Deembed"));
			
			if(dDeembed > 0)
			{
				dDeembed = -dDeembed;
			}

			return dDeembed;
		}
		/// <summary>
		/// print to log
		/// </summary>
		/// <param name="message"></param>
		public static void WriteToLog(string message)
		{
		    UserMsg.Tell(message, UserMsg.EMsgType.MSG_LOG);
		}
	}
}
