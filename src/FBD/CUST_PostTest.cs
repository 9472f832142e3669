/*
 * Runs the application model's post-test routine, waits on an *OPC? scope query, then returns that
 * routine's result.
 */
using AgilentATE.Framework.FW;
using static AgilentATE.Framework.FW.IO;
using TestStepLib.Steps;

namespace Agilent.Velmevio.Apps.FBDIMM
{
	public class CUST_PostTest : TestStep
	{
		public override bool ImplementPerformStep()
		{
			bool bRet = AppModel.I().PostTest();
			Scope.Query("*OPC?");
			return bRet;
		}
	}
}
