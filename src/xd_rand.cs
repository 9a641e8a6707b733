using System;

/// <summary>
/// The shared, seedable random generator (the Lua rand functions and player names draw from it):
/// after g_srand(seed) the sequence repeats for the same seed.
/// </summary>
public static class xd_rand
{
	static Random mRandom = new Random();

	public static void g_srand(uint seed)
	{
		mRandom = new Random(unchecked((int)seed));
	}

	/// <summary>
	/// A float in [-range, range).
	/// </summary>
	public static float g_float_range(float range)
	{
		return (float)(mRandom.NextDouble() * 2.0 - 1.0) * range;
	}

	/// <summary>
	/// A float in [0, v).
	/// </summary>
	public static float g_float0(float v)
	{
		return (float)mRandom.NextDouble() * v;
	}

	/// <summary>
	/// An int from min to max, both included (in either order).
	/// </summary>
	public static int g_rand(int min, int max)
	{
		return (int)mRandom.NextInt64(Math.Min(min, max), (long)Math.Max(min, max) + 1);
	}

	/// <summary>
	/// A float in [min, max).
	/// </summary>
	public static float g_rand(float min, float max)
	{
		return min + (float)mRandom.NextDouble() * (max - min);
	}
}
