using System.Collections.Generic;

/// <summary>
/// A list taken from a per-type pool: GetList hands out an empty list, PutList clears it and keeps
/// it for the next GetList. Main thread only.
/// </summary>
public class SharedList<T> : List<T>
{
	static readonly Stack<SharedList<T>> mPool = new Stack<SharedList<T>>();

	public static SharedList<T> GetList()
	{
		if (mPool.Count > 0)
			return mPool.Pop();
		return new SharedList<T>();
	}

	public static void PutList(SharedList<T> list)
	{
		if (list == null)
			return;
		list.Clear();
		mPool.Push(list);
	}
}
