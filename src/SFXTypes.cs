/// <summary>
/// Sound effects the puzzle plays by name; each value is the sound's id in the sound_list table.
/// </summary>
public enum SFXTypes
{
	SoundPuzzleReset = 509,
	SoundPuzzleWin = 510,
	SoundPuzzleMouseUp = 511,
}
