using System;
using UnityEngine;

/// <summary>
/// Helpers that spare allocations or checks on hot paths. X_TryGetValue is in LuaToLoadAddon.cs.
/// </summary>
public static partial class GCOptimize
{
	static readonly string[] smallInts = new string[256];

	/// <summary>
	/// GetComponent that returns null (not an exception) for a missing or destroyed object.
	/// </summary>
	public static T X_GetComponent<T>(this GameObject go)
	{
		if (go == null)
			return default(T);
		return go.GetComponent<T>();
	}

	public static T X_GetComponent<T>(this Component c)
	{
		if (c == null)
			return default(T);
		return c.gameObject.GetComponent<T>();
	}

	public static Component X_GetComponent(this GameObject go, Type type)
	{
		if (go == null)
			return null;
		return go.GetComponent(type);
	}

	/// <summary>
	/// int to string; 0..255 are made once and reused.
	/// </summary>
	public static string X_IntToString(int i)
	{
		if (i < 0 || i >= smallInts.Length)
			return i.ToString();
		return smallInts[i] ?? (smallInts[i] = i.ToString());
	}
}
