/*
 * Converts iSignalHalf to a signal-half type and, when it is known, runs the model's idle
 * single-ended DC test, then waits on *OPC?.
 */
using System;
using AgilentATE.Framework.FW;
using static AgilentATE.Framework.FW.IO;
using TestStepLib.Steps;

namespace Agilent.Velmevio.Apps.FBDIMM
{
	public class CustVxIdleSeDcTest : TestStep
	{
		public string iSignalHalf;		
		
		public override bool ImplementPerformStep()
		{
			bool bRet = false;
			try 
			{
				FBDType.ESignalHalf eSignalHalf = FBDType.ToESignalHalf(iSignalHalf);
				// An UNKNOWN half skips the test and the step returns false.
				if (eSignalHalf != FBDType.ESignalHalf.UNKNOWN)
				{
					bRet = AppModel.I().VxIdleSeDcTest(eSignalHalf);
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
