using LuaInterface;
using UnityEngine;

namespace GameMod
{
	/// <summary>
	/// Calls a script's per-frame function (the GO_onUpdate property of a GameObject) every Update.
	/// </summary>
	public class UpdateComponent : MonoBehaviour
	{
		public LuaFunction fnUpdate;

		/// <summary>
		/// The object's component, added when it has none.
		/// </summary>
		public static UpdateComponent CheckArg(GameObject go)
		{
			UpdateComponent c = go.GetComponent<UpdateComponent>();
			if (c == null)
				c = go.AddComponent<UpdateComponent>();
			return c;
		}

		void Update()
		{
			if (fnUpdate != null)
				fnUpdate.VCall();
		}

		void OnDestroy()
		{
			if (fnUpdate != null)
			{
				fnUpdate.Dispose();
				fnUpdate = null;
			}
		}
	}
}
