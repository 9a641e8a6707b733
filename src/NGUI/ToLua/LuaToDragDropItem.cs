/*
 * Exposes the DragDropItem component to Lua as a class of the same name, registered with Component
 * as its parent. The class offers two station methods, four drag-specific properties, and shared
 * script and GameObject accessors. Each callback reads the receiver from stack index 1, and
 * property setters read the assigned value from index 3. Most callbacks raise a Lua error through
 * luaL_error when the receiver is null. The interactable accessors differ: the getter pushes nil
 * and the setter silently does nothing.
 */
using UnityEngine;
using System;
using LuaInterface;

namespace NGUI.ToLua
{
    public class LuaToDragDropItem
    {
        /// <summary>
        /// Public, so code outside this class can read the registered Lua name.
        /// </summary>
        public const string TypeOfDragDropItem = "DragDropItem";
        public static void Register(IntPtr L)
        {
            using (LuaRgsHelper.RgsObject rgsClass = LuaRgsHelper.RgsClass<DragDropItem, Component>(TypeOfDragDropItem))
            {
                LuaRgsHelper.ClassType<DragDropItem>();
                LuaRgsHelper.FunctionX("SetScript", LuaToScriptObject.SetScript);
                LuaRgsHelper.FunctionX("GetScript", LuaToScriptObject.GetScript);

                LuaRgsHelper.FunctionX("RecycleStation", DragDropItem_RecycleStation);
                LuaRgsHelper.FunctionX("SnapToStation", DragDropItem_SnapToStation);
                LuaRgsHelper.PropertyX("interactable", get_Interactable, set_Interactable);
                LuaRgsHelper.PropertyX("StayWhenRelease", get_StayWhenRelease, set_StayWhenRelease);
                // Staying gets a null setter, so only reading it is bound.
                LuaRgsHelper.PropertyX("Staying", get_Staying, null);
                LuaRgsHelper.PropertyX("StayDragFree", get_StayDragFree, set_StayDragFree);

                LuaRgsHelper.PropertyX("GO_index", LuaToGameObject.get_GO_gameId, LuaToGameObject.set_GO_gameId);
                LuaRgsHelper.PropertyX("GO_depth", LuaToGameObject.get_GO_depth, LuaToGameObject.set_GO_depth);
            }
        }

        [MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        static int get_StayDragFree(IntPtr L)
        {
            // The receiver comes from index 1 through Get rather than an IsType check, so a null
            // result is the only failure signal here.
            DragDropItem self = LuaRgsHelper.Get<DragDropItem>(1);
            if (self == null)
            {
                LuaDLL.luaL_error(L, "invalid arguments to method: DragDropItem.StayDragFree");
                // False is pushed after the error so the return count of 1 still has a value
                // behind it.
                LuaRgsHelper.Put(false);
            }
            else
            {
                LuaRgsHelper.Put(self.StayDragFree);
            }
            return 1;
        }

        [MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        static int set_StayDragFree(IntPtr L)
        {
            DragDropItem self = LuaRgsHelper.Get<DragDropItem>(1);
            if (self == null)
            {
                LuaDLL.luaL_error(L, "invalid arguments to method: DragDropItem.StayDragFree");
                return 0;
            }
            // Setters read index 3 rather than 2. Every property setter in this class uses that
            // layout.
            self.StayDragFree = LuaRgsHelper.Get<bool>(3);
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        static int DragDropItem_RecycleStation(IntPtr L)
        {
            DragDropItem self = LuaRgsHelper.Get<DragDropItem>(1);
            if (self == null)
            {
                LuaDLL.luaL_error(L, "invalid arguments to method: DragDropItem.RecycleStation");
            }
            else
            {
                // Delegates entirely to the component, and this callback pushes nothing back.
                self.RecycleStation();
            }
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        static int DragDropItem_SnapToStation(IntPtr L)
        {
            DragDropItem self = LuaRgsHelper.Get<DragDropItem>(1);
            if (self == null)
            {
                LuaDLL.luaL_error(L, "invalid arguments to method: DragDropItem.SnapToStation");
            }
            else
            {
                // Argument 2 is the target position, read as a Vector3 through LuaScriptMgr rather
                // than LuaRgsHelper.
                Vector3 stationPos = LuaScriptMgr.GetVector3(L, 2);
                // stay defaults to false, so item:SnapToStation(pos) and item:SnapToStation(pos,
                // false) take the same path. Only when IsArg(3) reports a third argument is it
                // read as a bool.
                bool stay = false;
                if (LuaRgsHelper.IsArg(3))
                {
                    stay = LuaRgsHelper.Get<bool>(3);
                }
                self.SnapToStation(stationPos, stay);
            }
            return 0;
        }
        [MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        static int get_Staying(IntPtr L)
        {
            DragDropItem dragDrop = LuaRgsHelper.Get<DragDropItem>(1);
            if (dragDrop == null)
            {
                LuaDLL.luaL_error(L, "invalid arguments to method: DragDropItem.Staying");
                LuaRgsHelper.Put(false);
            }
            else
            {
                // This getter is the only binding for Staying.
                LuaRgsHelper.Put(dragDrop.Staying);
            }
            return 1;
        }

        [MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        static int get_StayWhenRelease(IntPtr L)
        {
            DragDropItem dragDrop = LuaRgsHelper.Get<DragDropItem>(1);
            if (dragDrop == null)
            {
                LuaDLL.luaL_error(L, "invalid arguments to method: DragDropItem.backWhenRelease");
                LuaRgsHelper.Put(false);
            }
            else
            {
                LuaRgsHelper.Put(dragDrop.StayWhenRelease);
            }
            return 1;
        }

        [MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        static int set_StayWhenRelease(IntPtr L)
        {
            DragDropItem dragDrop = LuaRgsHelper.Get<DragDropItem>(1);
            if (dragDrop == null)
            {
                LuaDLL.luaL_error(L, "invalid arguments to method: DragDropItem.backWhenRelease");
            }
            else
            {
                dragDrop.StayWhenRelease = LuaRgsHelper.Get<bool>(3);
            }
            return 0;
        }
        [MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        static int get_Interactable(IntPtr l)
        {
            DragDropItem item = LuaRgsHelper.Get<DragDropItem>(1);
            if (item != null)
            {
                LuaRgsHelper.Put(item.interactable);
            }
            else
            {
                // Pushes nil with no error when the component is missing. A Lua caller therefore
                // sees nil here, while the other getters raise an error and fall back to false.
                LuaRgsHelper.PutNil();
            }
            return 1;
        }

        [MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        static int set_Interactable(IntPtr l)
        {
            // Resolves a GameObject from index 1 and then fetches the component from it. Every
            // other callback here reads DragDropItem directly from index 1.
            GameObject go = LuaRgsHelper.GetGameObject(1);
            DragDropItem item = GCOptimize.X_GetComponent<DragDropItem>(go);
            // If no DragDropItem is found, the assignment is skipped without any Lua error.
            if (item != null)
            {
                item.interactable = LuaRgsHelper.Get<bool>(3);
            }
            return 0;
        }
    }

}
