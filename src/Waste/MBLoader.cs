using System;

namespace Waste
{
	public static class MBLoader
	{
		/// <summary>
		/// When set, a table loads into its view by updating the rows already there in place
		/// (MBContext.LoadDynamic) instead of filling the view afresh. MBLoadAssistor sets it for
		/// every preload after the first, when other code may hold rows from the earlier one.
		/// </summary>
		public static bool ForceDoReload;
	}
}
