// Stand-in for UnityEngine's AndroidJavaClass and AndroidJavaObject (the engine and the Java side are not
// here): they stand in for the game's Java activity. Every static field read and method call is logged;
// a method call also raises AndroidJavaObject.OnCall(methodName, args), through which the stand-ins of the
// ad network, consent form and store (AndroidJava.Services.cs) answer the C# callbacks as the activity would.
// UnityPlayer.currentActivity is one shared activity object.
using System;
using System.Text;

namespace UnityEngine
{
    public partial class AndroidJavaObject
    {
        const string PlayerClass = "com.unity3d.player.UnityPlayer";
        const string ActivityClass = "com.unity3d.player.UnityPlayerActivity";
        static AndroidJavaObject activity;

        /// <summary>Raised for every Call with the Java method name and its arguments.</summary>
        public static event Action<string, object[]> OnCall;

        protected readonly string className;

        public AndroidJavaObject(string className, params object[] args)
        {
            this.className = className;
        }

        public void Call(string methodName, params object[] args)
        {
            Debug.Log("[AndroidJava] " + className + "." + methodName + "(" + Join(args) + ")");
            Action<string, object[]> handler = OnCall;
            if (handler != null)
                handler(methodName, args ?? new object[0]);
        }

        /// <summary>UnityPlayer.currentActivity gives the activity; any other object field gives an object
        /// of the field's name, other fields their default value.</summary>
        public T GetStatic<T>(string fieldName)
        {
            Debug.Log("[AndroidJava] get " + className + "." + fieldName);
            if (typeof(T) == typeof(AndroidJavaObject))
            {
                if (className == PlayerClass && fieldName == "currentActivity")
                {
                    if (activity == null)
                        activity = new AndroidJavaObject(ActivityClass);
                    return (T)(object)activity;
                }
                return (T)(object)new AndroidJavaObject(className + "." + fieldName);
            }
            return default(T);
        }

        static string Join(object[] args)
        {
            StringBuilder sb = new StringBuilder();
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(args[i] is string ? "\"" + args[i] + "\"" : Convert.ToString(args[i], System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            return sb.ToString();
        }
    }

    public partial class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className)
            : base(className)
        {
        }
    }
}
