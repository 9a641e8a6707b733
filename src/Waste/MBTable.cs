using System;

namespace Waste
{
	/// <summary>
	/// The row store a loaded table fills (MBViewInt): rows go in sorted by id, and a row is found by
	/// its id.
	/// </summary>
	public interface MBTable
	{
		void Reset(int count);
		void Add(MBLine item);
		MBLine this[int id] { get; }
	}
}
