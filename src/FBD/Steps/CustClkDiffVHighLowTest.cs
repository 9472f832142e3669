/*
 * Converts iSignal to a signal type and, when it is known, runs the model's clock differential
 * high/low test with iHighLow, then waits on *OPC?.
 */
using System;
using AgilentATE.Framework.FW;
using static AgilentATE.Framework.FW.IO;
using TestStepLib.Steps;

namespace Agilent.Velmevio.Apps.FBDIMM
{
	public class CustClkDiffVHighLowTest : TestStep
	{
		public string iSignal;
		public string iHighLow;
		public override bool ImplementPerformStep()
		{
			bool bRet = false;
			try 
			{
				FBDType.ESignal eSignal = FBDType.ToESignal(iSignal);
				
				// An UNKNOWN signal skips the test and the step returns false.
				if (eSignal != FBDType.ESignal.UNKNOWN)
				{
					bRet = AppModel.I().ClkDiffVHighLowTest(eSignal, iHighLow);
					Scope.Query("*OPC?");
				}
			}
			catch (Exception)
			{
				AppModel.I().LogRunSettings("EX");
				throw;
			}

			return bRet;
		}
	}
}
