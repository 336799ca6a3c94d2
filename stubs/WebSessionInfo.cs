// Stand-in for the product's sign-in session: no user is signed in, so the user and locale stay unset.
using System;

namespace GALLANIX.WebServer
{
    public static class WebSessionInfo
    {
        public static int LocaleId { get; }

        public static void GetLoggedInUserInfo(ref Guid sessionId, ref int userId, ref string userName)
        {
        }
    }
}
