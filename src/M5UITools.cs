/*
 * Static helpers for NGUI-style activation, destruction, parent search and persistent file
 * storage. SetActive activates an object and, in compatibility mode, also its descendants when
 * none of an object's direct children is active; deactivation touches only the object itself. Save
 * and Load keep byte files under Application.persistentDataPath, and saving null deletes the file.
 */
using UnityEngine;

public class M5UITools
{
    [System.Diagnostics.DebuggerHidden]
    [System.Diagnostics.DebuggerStepThrough]
    static public bool GetActive (GameObject go)
    {
        // Unity's overloaded bool is false for null and for destroyed objects; activeInHierarchy
        // is false under any inactive ancestor.
        return go && go.activeInHierarchy;
    }
    [System.Diagnostics.DebuggerHidden]
    [System.Diagnostics.DebuggerStepThrough]
    static public void SetActiveSelf(GameObject go, bool state)
    {
        go.SetActive(state);
    }

    static void Activate (Transform t)
    {
        Activate(t, false);
    }

    /// <summary>
    /// Recursively set the game object's state.
    /// </summary>

    static void Activate (Transform t, bool compatibilityMode)
    {
        SetActiveSelf(t.gameObject, true);

        // If any direct child is already active, the recursion stops at this object. Example:
        // children A and B both inactive means both are activated and their subtrees are checked
        // the same way; with A active, nothing below changes.
        if (compatibilityMode)
        {
            for (int i = 0, imax = t.childCount; i < imax; ++i)
            {
                Transform child = t.GetChild(i);
                if (child.gameObject.activeSelf) return;
            }

            for (int i = 0, imax = t.childCount; i < imax; ++i)
            {
                Transform child = t.GetChild(i);
                Activate(child, true);
            }
        }
    }

    static void Deactivate (Transform t)
    {
        // Deactivating the root is enough, because an inactive parent makes its whole subtree
        // inactive in the hierarchy.
        SetActiveSelf(t.gameObject, false);
    }

    /// <summary>
    /// Recursively set the game object's state.
    /// </summary>

    static public void SetActive (GameObject go, bool state)
    {
        SetActive(go, state, true);
    }

    /// <summary>
    /// Recursively set the game object's state.
    /// </summary>

    static public void SetActive (GameObject go, bool state, bool compatibilityMode)
    {
        // A null or destroyed object does nothing.
        if (go)
        {
            if (state)
            {
                Activate(go.transform, compatibilityMode);
            }

            else Deactivate(go.transform);
        }
    }
	
    /// <summary>
    /// Destroy the specified object, immediately if not in the game mode.
    /// </summary>
    static public void DestroyGameObject (UnityEngine.Object obj)
    {
        // A Transform or a GameObject destroys the whole GameObject; any other object, such as a
        // component, is destroyed on its own.
        if (obj)
        {
            if (obj is Transform)
            {
                Transform t = obj as Transform;
                GameObject go = t.gameObject;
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

            if (obj is GameObject)
            {
                GameObject go = obj as GameObject;
                Transform t = go.transform;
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



    /// <summary>
    /// Search the current game object and all of its parents for a specific component.
    /// </summary>
    
    static public T FindInParents<T>(GameObject go) where T : Component
    {
        // Checks go itself first, then each ancestor up to the root; default(T) when none has the
        // component.
        if (go == null) return default(T);
        T comp = go.GetComponent<T>();
        
        if (comp == null)
        {
            var t = go.transform.parent;
            while (t != null && comp == null)
            {
                comp = t.gameObject.GetComponent<T>();
                t = t.parent;
            }
        }
        return comp;
    }

    	
    #region saveControl
	
    public static bool fileAccess
    {
        get
        {
            return true;
        }
    }
	
    public static bool Save(string fileName, byte[] bytes)
    {
        if (!fileAccess)
            return false;

        // File.Create does not create folders, so a fileName with a folder that does not exist is
        // logged and gives false.
        string fileWithPath = Application.persistentDataPath + "/" + fileName;
        if (bytes == null)
        {
            if (System.IO.File.Exists(fileWithPath))
                System.IO.File.Delete(fileWithPath);
            return true;
        }
        System.IO.FileStream file = null;
        try
        {
            file = System.IO.File.Create(fileWithPath);
        }
        catch (System.Exception ex)
        {
            Debug.LogError(ex.Message);
            return false;
        }
        file.Write(bytes, 0, bytes.Length);
        file.Close();
        return true;
    }

    public static byte[] Load(string fileName)
    {
        if (!fileAccess)
            return null;

        string fileWithPath = Application.persistentDataPath + "/" + fileName;
        // A missing file gives null.
        if (System.IO.File.Exists(fileWithPath))
		{
            return System.IO.File.ReadAllBytes(fileWithPath);
		}
		else
		{
			return null;
		}
    }

    #endregion

}
