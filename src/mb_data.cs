using System;

/// <summary>
/// A row of the "define" table: a constant by id, kept as text (lists are '*'-separated).
/// </summary>
public class mb_data_define : Waste.MBDefineInt<mb_data_define>
{
	public string value;
}

/// <summary>
/// A row of the "sound_list" table: the sound asset played for an id.
/// </summary>
public class mb_data_sound_list : Waste.MBDefineInt<mb_data_sound_list>
{
	public string path;
}

/// <summary>
/// A row of the "sound_random" table: the sound ids one of which is picked.
/// </summary>
public class mb_data_sound_random : Waste.MBDefineInt<mb_data_sound_random>
{
	public int[] sounds;
}
