using UnityEngine;

namespace GameMod
{
	/// <summary>
	/// One integer id per GameObject for scripts (the GO_index property).
	/// </summary>
	public class GameIndexComponent : MonoBehaviour
	{
		public int gameId;

		/// <summary>
		/// The object's component, added when it has none.
		/// </summary>
		public static GameIndexComponent CheckArg(GameObject go)
		{
			GameIndexComponent c = go.GetComponent<GameIndexComponent>();
			if (c == null)
				c = go.AddComponent<GameIndexComponent>();
			return c;
		}
	}
}
