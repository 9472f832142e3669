/*
 * Running the step only stores this instance in s_obj; later Execute calls check for cancellation
 * through that stored instance.
 */
using TestStepLib.Steps;

namespace Agilent.Velmevio.Apps.FBDIMM
{
	public class CUST_CancelChecker : TestStep
	{
		public static CUST_CancelChecker s_obj = null;
		public override bool ImplementPerformStep()
		{
			s_obj = this;
			return true;
		}

		public void Execute()
		{
			CheckForCancel();
		}
	}
}
