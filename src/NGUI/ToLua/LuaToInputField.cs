/*
 * Exposes NGUI's UIInput to Lua as a class named "InputField" with Component as its base,
 * registering three local methods, five methods taken from other binding classes and a "text"
 * property. Each local callback checks that stack argument 1 is a UIInput, then reads or writes
 * its value, label or interactable flag, and raises a Lua error otherwise. The int each callback
 * returns is the number of results it pushed.
 */
using System;
using LuaInterface;

namespace NGUI.ToLua
{
    public class LuaToInputField
    {
        #region [===常用變數===]
        /// <summary>
        /// Name passed to RgsClass in Register; the error messages below spell the name out
        /// separately, so renaming one does not change the other.
        /// </summary>
        private const string TypeOfInputField = "InputField";
        #endregion

        #region [===已以被引擎實體化之函數===]
        static LuaCSFunction reserved1, reserved2, reserved3, reserved4, reserved5, reserved6, reserved7, reserved8, reserved9, reserved10;
        #endregion

        public static void Register(IntPtr L)
        {
            // The FunctionX and PropertyX calls name no target class, so they stay inside this
            // using block, between creating rgs and disposing it.
            using (LuaRgsHelper.RgsObject rgs = LuaRgsHelper.RgsClass<UIInput, UnityEngine.Component>(TypeOfInputField))
            {
                LuaRgsHelper.FunctionX("GetTextField", GetTextField);
                LuaRgsHelper.FunctionX("Enable", Enable);
                LuaRgsHelper.FunctionX("Disable", Disable);
                // These handlers come from other binding classes, so Lua sees them as InputField
                // methods next to the three defined here.
                LuaRgsHelper.FunctionX("SetVisible", LuaToScriptObject.SetVisible);
                LuaRgsHelper.FunctionX("SetScript", LuaToScriptObject.SetScript);
                LuaRgsHelper.FunctionX("GetScript", LuaToScriptObject.GetScript);
                LuaRgsHelper.FunctionX("GetFontString", LuaToFontString.GetFontString);
                LuaRgsHelper.FunctionX("GetTexture", LuaToTexture.GetTexture);
                
                // Both accessors map Lua's "text" onto UIInput.value rather than onto the label's
                // text.
                LuaRgsHelper.PropertyX("text", get_Text, set_Text);
            }
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static private int get_Text(IntPtr L)
        {
            // Fails when argument 1 is not a UIInput. luaL_error does not return to this code, so
            // the nil push after it is never reached.
            if (LuaRgsHelper.CheckTypes(1, typeof(UIInput)))
            {
                UIInput input = LuaRgsHelper.Get<UIInput>(1);
                // One string is pushed, which matches the return value of 1.
                LuaRgsHelper.Put(input.value);
                return 1;
            }
            LuaDLL.luaL_error(L, "invalid arguments to method: InputField.text");
            LuaRgsHelper.PutNil();
            return 1;
        }
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static private int set_Text(IntPtr L)
        {
            if (LuaRgsHelper.CheckTypes(1, typeof(UIInput)))
            {
                UIInput input = LuaRgsHelper.Get<UIInput>(1);

                // This is a property setter, so the new value is taken from stack index 3, not 2.
                input.value = LuaRgsHelper.Get<string>(3);
            }
            else
            {
                LuaDLL.luaL_error(L, "invalid arguments to method: InputField.text");
            }
            // Returns 0 in both branches, since a setter leaves no result for Lua.
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int GetTextField(IntPtr L)
        {
            if (LuaRgsHelper.CheckTypes(1, typeof(UIInput)))
            {
                UIInput input = LuaRgsHelper.Get<UIInput>(1);
                // Pushes the label object itself, so Lua gets a usable object handle, not its
                // string.
                LuaRgsHelper.PutVarObject(input.label);
                return 1;
            }
            LuaDLL.luaL_error(L, "invalid arguments to method: InputField:GetFontString");
            LuaRgsHelper.PutNil();
            return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static private int Enable(IntPtr L)
        {
            // Checks that argument 1 is present before its type is tested.
            LuaRgsHelper.luaL_argcheck(L, 1, "Usage: Enable(\"void\")");

            if (LuaRgsHelper.CheckTypes(1, typeof(UIInput)))
            {
                UIInput input = LuaRgsHelper.Get<UIInput>(1);
                // Only the interactable flag changes; nothing is pushed, so the method returns 0.
                input.interactable = true;
            }
            else
            {
                LuaDLL.luaL_error(L, "invalid arguments to method: InputField:Enable");
            }
            return 0;
        }
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static private int Disable(IntPtr L)
        {
            LuaRgsHelper.luaL_argcheck(L, 1, "Usage: Disable(\"void\")");

            if (LuaRgsHelper.CheckTypes(1, typeof(UIInput)))
            {
                UIInput input = LuaRgsHelper.Get<UIInput>(1);
                // Mirrors Enable, clearing the same flag so the field stops accepting interaction.
                input.interactable = false;
            }
            else
            {
                LuaDLL.luaL_error(L, "invalid arguments to method: InputField:Disable");
            }
            return 0;
        }
    }
}
