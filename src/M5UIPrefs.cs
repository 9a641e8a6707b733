/*
 * Null-tolerant helpers that show or hide NGUI widgets and find named children and their widget
 * components.
 */
using UnityEngine;

public static class M5UIPrefs
{
	/// <summary>
	/// Both setters use M5UITools.SetActive in compatibility mode, so showing also activates the
	/// children when none is active.
	/// </summary>
	public static void SetLabelObvious(UILabel s, bool b)
	{
        M5UITools.SetActive(s.gameObject, b);
	}


	public static void SetSpriteObvious(UISprite s, bool b)
	{
        M5UITools.SetActive(s.gameObject, b);
	}

	public static Transform FindCall(Transform Ts, string node)
	{
		// Transform.Find accepts a child name or a slash-separated path below Ts, such as
		// "Panel/Title".
		Transform t = Ts.Find(node);
		if(t == null)
		{
			return null;
		}
		return t;
	}
	
	public static GameObject GO_FindCall(Transform Ts, string node)
    {
		Transform t = Ts.Find(node);
		if(t == null)
		{
			return null;
		}
		return t.gameObject;
	}
	
	public static GameObject GO_FindCall_X( this GameObject s, string n)
	{
		if(s == null) return null;
		return M5UIPrefs.GO_FindCall(s.transform, n);
	}
	
	/// <summary>
	/// Each FindCall_ extension returns null when the object, the child or the component is
	/// missing.
	/// </summary>
	public static UILabel FindCall_label( this GameObject s, string n)
	{
		if(s == null) return null;
		GameObject go = M5UIPrefs.GO_FindCall(s.transform, n);
		if(go == null)
		{
			return null;
		}
		return GCOptimize.X_GetComponent<UILabel>(go);
	}
	
	public static UISprite FindCall_sprite( this GameObject s, string n)
	{
		if(s == null) return null;
		GameObject go = M5UIPrefs.GO_FindCall(s.transform, n);
		if(go == null)
		{
			return null;
		}
		return GCOptimize.X_GetComponent<UISprite>(go);
	}

	public static UI2DSprite FindCall_UI2DSprite( this GameObject s, string n)
	{
		if(s == null) return null;
		GameObject go = M5UIPrefs.GO_FindCall(s.transform, n);
		if(go == null)
		{
			return null;
		}
		return GCOptimize.X_GetComponent<UI2DSprite>(go);
	}

}
