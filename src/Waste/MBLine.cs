/*
 * Stores loaded rows: each row type T derives from MBDefineInt<T>, which gives that type its own
 * static MBViewInt<T> holding the rows in an array. Capacity is reserved with Reset or AddCount,
 * rows are appended with Add, and lookups by id use a binary search.
 */
using System;

namespace Waste
{
	public class MBLine
	{
		public int id;
	}

	/// <summary>
	/// Find assumes mData[0..mCount) is sorted by ascending id; Add does not sort, so rows have to
	/// arrive in id order.
	/// </summary>
	public class MBViewInt<T> : MBTable where T : MBDefineInt<T>
	{
		public int mCount;
		public T[] mData;

		public void Add(MBLine item)
		{
			try {
				T d = item as T;
				// If mData is full, the index throws; the error is logged, the item is dropped,
				// and mCount stays as it was.
				mData[mCount] = d;
				mCount++;
			}
			catch (Exception ex) {
				FWDebugUtil.LogError("表格[{0}] id:{1}\n error:{2}", item.ToString(), GCOptimize.X_IntToString(item.id), ex.Message);
			}
		}

		public void Reset(int count)
		{
			mData = new T[count];
			mCount = 0;
		}

		/// <summary>
		/// Makes room for count more rows past mCount while keeping the existing ones; it never
		/// shrinks and does nothing when count &lt;= 0.
		/// </summary>
		public void AddCount(int count)
		{
			if (count <= 0) {
				return;
			}
			if (mData == null) {
				mData = new T[count];
				mCount = 0;
				return;
			}
			var countNew = mCount + count;
			if (mData.Length >= countNew) {
				return;
			}
			var tss = new T[countNew];
			Array.Copy(mData, tss, mCount);
			mData = tss;
		}

		/// <summary>
		/// Binary search: with ids {2, 5, 9} and id 9, mid 1 holds 5, so low becomes 2 and count
		/// becomes 1; mid 2 then holds 9. Returns null when the id is absent.
		/// </summary>
		public T Find(int id)
		{
			int low = 0;
            int count = this.mCount;
            while (count > 0) {
                int half = count / 2;
                int mid = low + half;
                T p = mData[mid];
                int vmid = p.id;
                if (vmid == id) {
                    return p;
                }
                if (vmid < id) {
                    low = mid + 1;
                    count -= half + 1;
                } else {
                    count = half;
                }
			}
			return null;
		}

		public MBLine this[int id]
		{
			get { return this.Find(id); }
		}

		public int Count
		{
			get { return this.mCount; }
		}
	}

	public class MBDefineInt<T> : MBLine where T : MBDefineInt<T>
	{
		public static MBViewInt<T> view = new MBViewInt<T>();

		public static T Find(int id)
		{
			return view.Find(id);
		}

		/// <summary>
		/// Indexes by position in the view, not by id; positions at or past Count give null.
		/// </summary>
		public static T Get(int idx)
		{
			if (idx < view.mCount) {
				return view.mData[idx];
			}
			return null;
		}

		public static int Count()
		{
			return view.mCount;
		}

		public static MBViewInt<T> GetView()
		{
			return view;
		}
	}
}
