using UnityEngine;

namespace GameMod
{
	/// <summary>
	/// Spins its object about the screen axis (z) at YO_angleSpeed degrees a second, for
	/// GO_TweenRotate2D: Play, PlayUpdate (YO_angleUpdate: on unscaled time, like a tween set to
	/// independent update, so it keeps turning while the game's time is paused), Wait (holds the spin
	/// for some seconds, then it goes on) and Stop.
	/// </summary>
	public class Rotate2DComponent : MonoBehaviour
	{
		public float YO_angleSpeed = 20f;
		public bool YO_angleUpdate;

		bool mPlaying;
		float mWaitLeft;

		/// <summary>
		/// The object's component, added when it has none.
		/// </summary>
		public static Rotate2DComponent CheckArg(GameObject go)
		{
			Rotate2DComponent c = go.GetComponent<Rotate2DComponent>();
			if (c == null)
				c = go.AddComponent<Rotate2DComponent>();
			return c;
		}

		public static void Play(Rotate2DComponent c)
		{
			c.YO_angleUpdate = false;
			c.mPlaying = true;
			c.mWaitLeft = 0f;
		}

		public static void PlayUpdate(Rotate2DComponent c)
		{
			c.YO_angleUpdate = true;
			c.mPlaying = true;
			c.mWaitLeft = 0f;
		}

		public void Wait(float seconds)
		{
			mWaitLeft = seconds;
		}

		public void Stop()
		{
			mPlaying = false;
			mWaitLeft = 0f;
		}

		void Update()
		{
			if (!mPlaying)
				return;
			float dt = YO_angleUpdate ? Time.unscaledDeltaTime : Time.deltaTime;
			if (mWaitLeft > 0f)
			{
				mWaitLeft -= dt;
				return;
			}
			transform.Rotate(0f, 0f, YO_angleSpeed * dt);
		}
	}
}
