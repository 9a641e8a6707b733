using UnityEngine;

/// <summary>
/// Springs the content of the M3UIScrollView on its object by a relative offset: each frame a share
/// of what is left goes through the scroll view's MoveRelative, as a drag step would.
/// </summary>
public class SpringScroll : MonoBehaviour
{
	public float strength = 10f;

	M3UIScrollView mScroll;
	Vector3 mRemaining;

	/// <summary>
	/// Starts (or restarts, dropping what was left) a spring on go along the axis side (0 = x,
	/// 1 = y).
	/// </summary>
	public static SpringScroll Begin(GameObject go, Vector3 offset, float strength, int side)
	{
		SpringScroll sp = go.GetComponent<SpringScroll>();
		if (sp == null)
			sp = go.AddComponent<SpringScroll>();
		sp.mScroll = go.GetComponent<M3UIScrollView>();
		sp.mRemaining = side == 0 ? new Vector3(offset.x, 0f, 0f) : new Vector3(0f, offset.y, 0f);
		sp.strength = strength;
		sp.enabled = true;
		return sp;
	}

	void Update()
	{
		if (mScroll == null)
		{
			enabled = false;
			return;
		}
		Vector3 step = mRemaining * NGUIMath.SpringLerp(strength, Time.unscaledDeltaTime);
		if ((mRemaining - step).sqrMagnitude < 0.01f)
		{
			step = mRemaining;
			enabled = false;
		}
		mRemaining -= step;
		mScroll.MoveRelative(step);
	}
}
