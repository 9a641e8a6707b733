/*
 * Tracks Lua-driven UI frames by name under a shared NGUI canvas and routes named events to them.
 * GetOrCreateFrame instantiates a prefab once per name and caches its LuaCSFrame; GetLuaCSFrame
 * and later GetOrCreateFrame calls return the cached frame with BeCreate cleared. Frames subscribe
 * through BindEventAndFrame, and CallOnEvent forwards arguments to every subscriber of an event.
 * gc releases at most one background frame per call, and AdaptNGUIPortrait sets a portrait cutoff
 * and the footer zoom from the screen ratio.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public static class M5UI2DParent
{
	/// <summary>
	/// Height-to-width ratio above which the portrait layout gets a cutoff; REFERENCE_PAD is the
	/// ratio below which the footer uses the smaller zoom.
	/// </summary>
	public static float REFERENCE_RATIO = 1.7788f;
	public static float REFERENCE_PAD = 1.5f;
	public static int LANDSCAPE_CUTOFF = 0;
	public static int PORTRAIT_CUTOFF = 0;
	public static int ADMOB_BOTTOM = 0;
	public static int ADMOB_DP = 90;

	public static UICamera NGUICamera;
	public static GameObject ParentCanvas;

    static Dictionary<string, LuaCSFrame> childsCSFrame = new Dictionary<string, LuaCSFrame>(10);
    static Dictionary<string, BetterListOnEvent> eventsCSFrame = new Dictionary<string, BetterListOnEvent>(10);
    static List<LuaCSFrame> childsInLabor = new List<LuaCSFrame>(5);
    private class FadeOutLowToHighComparer : IComparer<LuaCSFrame>
    {
        public FadeOutLowToHighComparer() { }
        public int Compare(LuaCSFrame x, LuaCSFrame y)
        {
            // Ascending by fade time, so gc sees the lowest first.
            return x.GetFadeTime() - y.GetFadeTime();
        }
    }
    static FadeOutLowToHighComparer fnFrameSecsSorted = new FadeOutLowToHighComparer();
    static List<LuaCSFrame> gcFrames = new List<LuaCSFrame>();

	public static UIRoot GetNGUIRoot()
	{
		if (ParentCanvas == null) return null;

		return GCOptimize.X_GetComponent<UIRoot> (ParentCanvas);
	}

	/// <summary>
	/// Diagonal pixels divided by diagonal inches. Example: 1080x1920 at 480 dpi gives 2.25 by 4
	/// inches, a diagonal of about 4.59 inches and about 2203 pixels, so about 480 before flooring.
	/// </summary>
	public static int GetPPI()
	{
		float x = Screen.width;
		float y = Screen.height;
		float wi = x / Screen.dpi;
		float hi = y / Screen.dpi;
		float diag = Mathf.Sqrt(Mathf.Pow(wi,2) + Mathf.Pow(hi,2));
		float diag_px = Mathf.Sqrt(Mathf.Pow(x,2) + Mathf.Pow(y,2));
		float ppi = diag_px / diag;

		return Mathf.FloorToInt (ppi);
	}

	/// <summary>
	/// Example: 1080x2340 gives a ratio of about 2.167, above 1.7788; the final height is
	/// floor(1921.1) = 1921, so PORTRAIT_CUTOFF = 2340 - 1921 = 419. A ratio under 1.5 sets footer
	/// zoom 0.8, otherwise 0.9.
	/// </summary>
	public static void AdaptNGUIPortrait(UIRoot root)
	{
		float hh = System.Convert.ToSingle(Screen.height);
		float ww = System.Convert.ToSingle(Screen.width);
		float ratio = hh / ww;

		float pas = root.pixelSizeAdjustment;

		if(ratio > REFERENCE_RATIO)
		{
			float final_height = Mathf.FloorToInt(REFERENCE_RATIO * ww);
			PORTRAIT_CUTOFF = Mathf.CeilToInt(hh - final_height);
		}
		else
		{
			PORTRAIT_CUTOFF = 0;
		}

		if (ratio < REFERENCE_PAD)
		{
			BlocksFooter.footer.defaultFooter.zoom = 0.8f;
			BlocksFooter.footer.footer.zoom = 0.8f;
		}
		else
		{
			BlocksFooter.footer.defaultFooter.zoom = 0.9f;
			BlocksFooter.footer.footer.zoom = 0.9f;
		}
	}

	/// <summary>
	/// The clone gets an identity local transform under the parent and the parent's layer; with a
	/// null parent it is returned unparented and untouched.
	/// </summary>
	public static GameObject AddChild(GameObject parent, GameObject prefab)
	{
		GameObject go = GameObject.Instantiate(prefab) as GameObject;
		if (go != null && parent != null)
		{

			Transform t = go.transform;
			t.SetParent(parent.transform, false);
			t.localPosition = new Vector3(0f, 0f, 0f);
			t.localRotation = UnityEngine.Quaternion.identity;
			t.localScale = UnityEngine.Vector3.one;
			go.layer = parent.layer;
		}
		return go;
	}


    public static string TypeName<T>() where T : MonoBehaviour
    {
    	return typeof(T).Name;
    }
	public static LuaCSFrame GetLuaCSFrame(string name)
    {
		LuaCSFrame frame = null;
        if (childsCSFrame.TryGetValue(name, out frame))
        {
			frame.BeCreate = false;
        	return frame;
        }
        return null;
    }
	public static LuaCSFrame GetOrCreateFrame(string name, GameObject prefab, GameObject root)
	{
		LuaCSFrame frame = null;
		if (childsCSFrame.TryGetValue(name, out frame))
		{
			frame.BeCreate = false;
			return frame;
		}

        if(root == null)
        {
            root = ParentCanvas;
        }

		GameObject go = M5UI2DParent.AddChild(root, prefab);
		if (go == null)
		{
            return null;
		}
		// The name is both the cache key and the GameObject name, which gc relies on to remove the
		// entry. A prefab without a LuaCSFrame gives null and nothing is cached.
		go.name = name;
		frame = GCOptimize.X_GetComponent<LuaCSFrame>(go);
		if (frame != null)
		{
			frame.BeCreate = true;
			frame.BringToBack();
			childsCSFrame.Add(name, frame);
		}
		return frame;
	}

	/// <summary>
	/// Forgets all frames and subscriptions without destroying any GameObject.
	/// </summary>
	public static void Clear()
	{
        childsCSFrame.Clear();
        eventsCSFrame.Clear();
	}

    
    public static void DestroyCSFrame(string frameName)
    {
		LuaCSFrame core = null;
		childsCSFrame.TryGetValue(frameName, out core);
		// The frame leaves the cache and every event list before its GameObject is destroyed; an
		// unknown name does nothing.
		if (core != null)
		{
			core.DOFadeInDestroy();
            childsCSFrame.Remove(frameName);
            ClearEventAndFrame(core);
			DestroyGameObject(core.gameObject);
		}
	}
	
	public static void DestroyGameObject(UnityEngine.Object obj)
	{
		if (obj != null)
		{
			if( obj is GameObject)
			{
				GameObject go = obj as GameObject;
				Transform t = go.transform;
				// Destroy is only allowed in play mode, so DestroyImmediate is used otherwise; in
				// play mode the object is unparented first so it leaves the hierarchy at once,
				// while Destroy completes at the end of the frame.
				if (Application.isPlaying)
				{
					t.parent = null;
					GameObject.Destroy(go);
				}
				else
				{
					GameObject.DestroyImmediate(go);
				}

            }
            else
			if (Application.isPlaying)
			{
				GameObject.Destroy(obj);
			}
			else
			{
				GameObject.DestroyImmediate(obj);
			}
		}
	}

    public static void BindEventAndFrame(string eventName, LuaCSFrame target)
    {
        BetterListOnEvent beo = eventsCSFrame.X_TryGetValue(eventName);
        // The list for an event is created on its first binding.
        if (beo == null)
        {
            beo = new BetterListOnEvent();
            eventsCSFrame.Add(eventName, beo);
        }
        beo.AddCheck( target);
    }
    public static void RemoveEventAndFrame(string eventName, LuaCSFrame target)
    {
        BetterListOnEvent beo = eventsCSFrame.X_TryGetValue(eventName);
        if (beo != null)
        {
            beo.RemoveCheck(target);
        }
    }
    public static void ClearEventAndFrame(LuaCSFrame target)
    {
        foreach(BetterListOnEvent beo in eventsCSFrame.Values)
        {
            beo.RemoveCheck(target);
        }
    }

    public static void CallOnEvent(string eventName, params object[] args)
    {
        BetterListOnEvent beo = eventsCSFrame.X_TryGetValue(eventName);
        if (beo == null)
        {
            return;
        }
        // The count is read before the loop, so a handler must not remove subscribers of the same
        // event while it runs.
        int ii, count = beo.list.size;
        LuaCSFrame frame;
        for (ii = 0; ii < count; ++ii)
        {
            frame = beo.list[ii];
            frame.CallOnEvent(eventName, args);
        }
    }

    public static void gc()
    {
        if(childsCSFrame.Count < 1)
        {
            return;
        }
        gcFrames.Clear();
        LuaCSFrame frame;
        foreach(KeyValuePair<string, LuaCSFrame> kvp in childsCSFrame)
        {
            gcFrames.Add(kvp.Value);
        }
        // Only the frame with the lowest fade time is considered; it is released when it is a
        // background frame and outTime exceeds 15.
        gcFrames.Sort(fnFrameSecsSorted);
        frame = gcFrames[0];
        int curTime = peltatro.GetCurTime();
        int outTime = curTime - frame.GetFadeTime();
        if(frame.BACKGROUND && outTime > 15)
        {

            frame.DOFadeInDestroy();

            ClearEventAndFrame(frame);
            // frame.name is the GameObject name, which GetOrCreateFrame set to the cache key.
            childsCSFrame.Remove(frame.name);
            NGUI.ToLua.LuaToNGUI.Unref(LuaToAddonMgr.m_L, frame.name);
            DestroyGameObject(frame.gameObject);
        }
    }

}
