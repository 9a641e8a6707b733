// Stand-in for the Firebase SDK's FirebaseApp (the SDK is not here): the default app, made on first
// use; Dispose releases it, and the next DefaultInstance makes a new one.
using System;

namespace Firebase
{
    public sealed partial class FirebaseApp : IDisposable
    {
        static FirebaseApp defaultInstance;

        public static FirebaseApp DefaultInstance
        {
            get { return defaultInstance ??= new FirebaseApp(); }
        }

        public void Dispose()
        {
            if (defaultInstance == this) defaultInstance = null;
        }
    }
}
