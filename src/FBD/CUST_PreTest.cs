/*
 * Runs the application model's pre-test routine for this step; if it throws, the run settings are
 * logged with the tag EX and the exception is rethrown.
 */
using System;
using AgilentATE.Framework.FW;
using TestStepLib.Steps;

namespace Agilent.Velmevio.Apps.FBDIMM
{
	public class CUST_PreTest : TestStep
	{
		public override bool ImplementPerformStep()
		{ 
			try 
			{
				return AppModel.I().PreTest(this);
			}
			catch (Exception)
			{
				AppModel.I().LogRunSettings("EX");
				throw;
			}
		}
	}
}
