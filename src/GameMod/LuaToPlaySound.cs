/*
 * Binds the game's audio controls to Lua. Volume and on/off settings pass through GameGlobal.
 * Individual sounds and music tracks go through AudioSourceMgr, which starts, stops, mutes and
 * queries them using the uint handles that PlaySound and PlayMusic push back. Each method is a Lua
 * C function returning the number of values it pushed. A handle of 0 comes back when nothing was
 * started.
 */
using System;
using LuaInterface;
using Waste;
using UnityEngine;

namespace GameMod
{
    public class LuaToPlaySound
    {
        /// <summary>
        /// Arg 1 is read as a float and handed on unchanged; no clamping happens here, so any range
        /// rule belongs to GameGlobal.
        /// </summary>
        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int SetSoundVolume(IntPtr L)
        {
            float volume = LuaRgsHelper.Get<float>(1);
            GameGlobal.SetSoundVolume(volume);
            return 0;
        }

        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int SetMusicVolume(IntPtr L)
        {
            float volume = LuaRgsHelper.Get<float>(1);
            GameGlobal.SetMusicVolume(volume);
            return 0;
        }

        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int GetSoundVolume(IntPtr L)
        {
            LuaRgsHelper.Put<float>(GameGlobal.GetSoundVolume());

            return 1;
        }

        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int GetMusicVolume(IntPtr L)
        {
            LuaRgsHelper.Put<float>(GameGlobal.GetMusicVolume());
            return 1;
        }

        /// <summary>
        /// Arg 1 switches sound effects on or off; SetMusicEnable below does the same for music.
        /// </summary>
        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int SetSoundEnable(IntPtr L)
        {
            bool enable = LuaRgsHelper.Get<bool>(1);
            GameGlobal.SetSoundEnable(enable);
            return 0;
        }

        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int SetMusicEnable(IntPtr L)
        {
            bool enable = LuaRgsHelper.Get<bool>(1);
            GameGlobal.SetMusicEnable(enable);
            return 0;
        }
    
        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int GetMusicEnable(IntPtr L)
        {
            LuaRgsHelper.Put<bool>(GameGlobal.GetMusicEnable());
            return 1;
        }

        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int GetSoundEnable(IntPtr L)
        {
            LuaRgsHelper.Put<bool>(GameGlobal.GetSoundEnable());
            return 1;
        }
    
        /// <summary>
        /// Arg 1 is a handle previously returned by PlaySound; 0f is passed as StopSound's second
        /// argument.
        /// </summary>
        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int StopSound(IntPtr L)
        {
            uint sound = LuaRgsHelper.Get<uint>(1);
            AudioSourceMgr.StopSound(sound, 0f);
            return 0;
        }

        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int StopMusic(IntPtr L)
        {
            uint sound = LuaRgsHelper.Get<uint>(1);
            AudioSourceMgr.StopMusic(sound);
            return 0;
        }

        /// <summary>
        /// A handle with no AudioSource behind it reports false instead of raising an error, so Lua
        /// always receives exactly one boolean.
        /// </summary>
        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int IsSoundPlaying(IntPtr L)
        {
            uint sound = LuaRgsHelper.Get<uint>(1);
            AudioSource audio = AudioSourceMgr.GetSound(sound);
            if (audio != null)
            {
                LuaRgsHelper.Put<bool>(audio.isPlaying);
            }
            else
            {
                LuaRgsHelper.Put<bool>(false);
            }
            return 1;
        }

        /// <summary>
        /// Mutes the music track whose handle is arg 1. When arg 2 is present it sets mute
        /// directly, so false unmutes; when arg 2 is absent the track is muted. An unknown handle
        /// is ignored.
        /// </summary>
        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int SetMuteMusic(IntPtr L)
        {
            uint sound = LuaRgsHelper.Get<uint>(1);
            AudioSource audio = AudioSourceMgr.GetMusic(sound);
            if (audio != null)
            {
                if (LuaRgsHelper.IsArg(2))
                {
                    audio.mute = LuaRgsHelper.Get<bool>(2);
                }
                else
                {
                    audio.mute = true;
                }
            }

            return 0;
        }

        /// <summary>
        /// Arg 1 may be a sound name or a numeric id, chosen by its raw Lua type; any other type
        /// leaves ret at 0. A number is truncated to int, so 12.7 plays id 12. The pushed handle is
        /// what StopSound and IsSoundPlaying expect.
        /// </summary>
        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int PlaySound(IntPtr L)
        {
            LuaTypes ltp = LuaDLL.lua_type(L, 1);
            uint ret = 0;
            switch (ltp)
            {
                case LuaTypes.LUA_TSTRING:
                {
                    string strSound = LuaDLL.lua_tostring(L, 1);
                    ret = AudioSourceMgr.PlaySound(strSound, false, -1f, -1f, 0f, false);
                    break;
                }
                case LuaTypes.LUA_TNUMBER:
                {
                    int id = (int)LuaDLL.lua_tonumber(L, 1);
                    ret = AudioSourceMgr.PlaySound(id, false, -1f, -1f, 0f);
                    break;
                }
            }

            LuaRgsHelper.Put<uint>(ret);
            return 1;
        }
    
        /// <summary>
        /// Arg 1 is a path string or a sound-list id, and arg 2 is the loop flag. Nothing plays
        /// while GameGlobal.SwitchMusic is 0 or less; the handle then stays 0.
        /// </summary>
        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int PlayMusic(IntPtr L)
        {
            uint handle = 0;
            bool loop = LuaRgsHelper.Get<bool>(2);
            LuaTypes ltp = LuaDLL.lua_type(L, 1);
            switch (ltp)
            {
                case LuaTypes.LUA_TSTRING:
                {
                    string str = LuaDLL.lua_tostring(L, 1);
                    if (GameGlobal.SwitchMusic > 0)
                    {
                        handle = AudioSourceMgr.PlayMusic(str,loop);
                    }

                    break;
                }
                case LuaTypes.LUA_TNUMBER:
                {
                    int id = (int)LuaDLL.lua_tonumber(L, 1);
                    // A numeric id is resolved to its mb_data_sound_list row and that row's path
                    // is played. An id with no row also yields handle 0.
                    mb_data_sound_list sound = MBDefineInt<mb_data_sound_list>.Find(id); 
                    if (sound != null && GameGlobal.SwitchMusic > 0)
                    {
                        handle = AudioSourceMgr.PlayMusic(sound.path,loop);
                    }

                    break;
                }
            }

            LuaRgsHelper.Put<uint>(handle);
            return 1;
        }
    }
}
