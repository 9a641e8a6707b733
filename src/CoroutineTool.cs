using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Shared yield instructions and coroutine wrappers.
/// </summary>
public static class CoroutineTool
{
	public static readonly WaitForFixedUpdate waitForFixedUpdate = new WaitForFixedUpdate();
	public static readonly WaitForSeconds waitForSeconds_0_05 = new WaitForSeconds(0.05f);
	public static readonly WaitForSeconds waitForSeconds_0_15 = new WaitForSeconds(0.15f);
	public static readonly WaitForSeconds waitForSeconds_0_2 = new WaitForSeconds(0.2f);
	public static readonly WaitForSeconds waitForSeconds_0_5 = new WaitForSeconds(0.5f);
	public static readonly WaitForSeconds waitForSeconds_5 = new WaitForSeconds(5f);

	public static AsyncOperation WaitForUnloadUnusedAssets()
	{
		return Resources.UnloadUnusedAssets();
	}

	/// <summary>
	/// Runs routine step by step, and the routines it yields likewise; an exception is logged with
	/// name and ends the routine that threw it, instead of escaping into the engine.
	/// </summary>
	public static IEnumerator SafeCoroutine(string name, IEnumerator routine)
	{
		while (true)
		{
			object current;
			try
			{
				if (!routine.MoveNext())
					yield break;
				current = routine.Current;
			}
			catch (Exception ex)
			{
				FWDebugUtil.LogError("[Coroutine] {0} failed : {1}", name, ex.ToString());
				yield break;
			}
			var nested = current as IEnumerator;
			yield return nested != null ? SafeCoroutine(name, nested) : current;
		}
	}
}

public static class CoroutineToolX
{
	/// <summary>
	/// Starts routine on host, guarded by CoroutineTool.SafeCoroutine under the given name.
	/// </summary>
	public static Coroutine X_StartBoostCoroutine(MonoBehaviour host, string name, IEnumerator routine)
	{
		return host.StartCoroutine(CoroutineTool.SafeCoroutine(name, routine));
	}
}
