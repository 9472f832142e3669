/*
 * Running the step only stores this instance in s_obj; Execute then reads statistics for one base
 * variable and search string through the inherited step. If the read fails, it tells the user and
 * aborts the application.
 */
using AgilentATE.Framework.FW;
using static AgilentATE.Framework.FW.IO;
using TestStepLib.Steps;
using AgtAppUtilClass;

namespace Agilent.Velmevio.Apps.FBDIMM
{
	public class CUST_GetMeasStatsStep : GetMeasStatsStep
	{
		public static CUST_GetMeasStatsStep s_obj = null;
		public override bool ImplementPerformStep()
		{
			s_obj = this;
			return true;
		}

		public bool Execute(string strBase, string strSearch)
		{
			// Clearing first leaves exactly one variable, so entries from earlier calls are not
			// read again.
			Variables.Clear();
			GetMeasStatsStep.Variable var = new GetMeasStatsStep.Variable();
			var.BaseVariable = strBase;
			var.SearchMeasString = strSearch;
			Variables.Add(var);

			// The base step's timeout follows the scope's current timeout.
			Timeout = Scope.Timeout.ToString();
			bool bRet = base.ImplementPerformStep();
			if (!bRet)
			{
				UserMsg.Tell("Failed to read measurement statistics...aborting", UserMsg.EMsgType.Stop);
				FBDUtils.Abort();
			}

			return bRet;
		}
	}
}
