namespace GameMod
{
	/// <summary>
	/// Random player names (Privedex.GetRandomName): two syllables and a two-digit number, such as
	/// "Kavo42". The names are plain ASCII, so they read the same in the system encoding and in
	/// UTF-8, whichever the caller asks for.
	/// </summary>
	public static class TidyAutoNamed
	{
		static readonly string[] mHeads = { "Ka", "Lu", "Mi", "No", "Ra", "Si", "To", "Ve", "Za", "Bo" };
		static readonly string[] mTails = { "ro", "na", "vi", "lo", "ke", "mu", "sa", "ti", "do", "ra" };

		public static string Get1(bool useSystemEncoding)
		{
			return mHeads[xd_rand.g_rand(0, mHeads.Length - 1)]
				+ mTails[xd_rand.g_rand(0, mTails.Length - 1)]
				+ xd_rand.g_rand(10, 99);
		}
	}
}
