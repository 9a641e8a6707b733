using System;
using UnityEngine;

/// <summary>
/// The project's logger: writes to the engine's log (Debug), which forwards to
/// Application.logMessageReceived (and from there to the GM tool). With no arguments the text is
/// logged as it is, so braces in an already formatted message survive.
/// </summary>
public static class FWDebugUtil
{
	static string Format(string fmt, object[] args)
	{
		if (args == null || args.Length == 0)
			return fmt;
		return string.Format(fmt, args);
	}

	public static void Log(string fmt, params object[] args)
	{
		Debug.Log(Format(fmt, args));
	}

	/// <summary>
	/// A notable event in the normal flow (start-up steps, reloads); logged at the normal level.
	/// </summary>
	public static void LogNote(string fmt, params object[] args)
	{
		Debug.Log(Format(fmt, args));
	}

	public static void LogWarning(string fmt, params object[] args)
	{
		Debug.LogWarning(Format(fmt, args));
	}

	public static void LogError(string fmt, params object[] args)
	{
		Debug.LogError(Format(fmt, args));
	}

	public static void Exception(System.Exception e, UnityEngine.Object context = null)
	{
		Debug.LogException(e, context);
	}
}
