namespace GM_TOOL
{
	/// <summary>
	/// Kinds of GM log lines. The member names go to the GM server as the "type" of each "log" event,
	/// so they are part of the wire protocol. The Verbose kinds are engine logs forwarded by LogTool.
	/// </summary>
	public enum LOG_TYPE
	{
		None,
		Error,
		Warning,
		Note,
		Verbose,
		VerboseError,
		VerboseWarning,
	}
}
