/*
 * Runs the model's mismatch test and waits on *OPC?; any exception logs run settings with the tag
 * EX and is rethrown.
 */
using System;
using AgilentATE.Framework.FW;
using static AgilentATE.Framework.FW.IO;
using TestStepLib.Steps;

namespace Agilent.Velmevio.Apps.FBDIMM
{
	public class CustErMismatchTest : TestStep
	{
		public override bool ImplementPerformStep()
		{
			bool bRet = false;
			try
			{
				bRet = AppModel.I().ErMismatchTest();
				Scope.Query("*OPC?");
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
