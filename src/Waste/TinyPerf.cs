using System;
using System.Diagnostics;

namespace Waste
{
	/// <summary>
	/// Scoped timer: measures from construction to Dispose and logs the time in milliseconds.
	/// </summary>
	public class TinyPerf : IDisposable
	{
		/// <summary>
		/// Milliseconds per tick of GetTick.
		/// </summary>
		public static readonly double cpu_factor = 1000.0 / Stopwatch.Frequency;

		private string name;
		private bool note;
		private long start;

		/// <summary>
		/// note: log through LogNote instead of Log.
		/// </summary>
		public TinyPerf(string name, bool note = false)
		{
			this.name = name;
			this.note = note;
			this.start = Stopwatch.GetTimestamp();
		}

		/// <summary>
		/// Raw high-resolution tick; times cpu_factor gives milliseconds.
		/// </summary>
		public static double GetTick()
		{
			return Stopwatch.GetTimestamp();
		}

		public void Dispose()
		{
			double ms = (Stopwatch.GetTimestamp() - start) * cpu_factor;
			if (note)
				FWDebugUtil.LogNote("[TinyPerf] {0} : {1:F3}ms", name, ms);
			else
				FWDebugUtil.Log("[TinyPerf] {0} : {1:F3}ms", name, ms);
		}
	}
}
