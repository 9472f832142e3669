/*
 * Converts iSignal to a signal type and, when it is known, runs the model's differential test for
 * edge iEdge, then waits on *OPC?.
 */
using System;
using AgilentATE.Framework.FW;
using static AgilentATE.Framework.FW.IO;
using TestStepLib.Steps;

namespace Agilent.Velmevio.Apps.FBDIMM
{
	public class CustErDiffTest : TestStep
	{
		public string iSignal;		
		public string iEdge;		
		
		public override bool ImplementPerformStep()
		{
			bool bRet = false;
			try 
			{
				FBDType.ESignal eSignal = FBDType.ToESignal(iSignal);
				// An UNKNOWN signal skips the test and the step returns false.
				if (eSignal != FBDType.ESignal.UNKNOWN)
				{
					bRet = AppModel.I().ErDiffTest(eSignal, iEdge, false);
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
