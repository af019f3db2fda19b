// Stand-in for the HR system's sign-in error (AlriDor.Exceptions.LoginException).
using System;

namespace AlriDor.Exceptions
{
    public class LoginException : Exception
    {
        public LoginException(string message)
            : base(message)
        {
        }

        /// <summary>code: důvod odmítnutí (-2 = vypršelé heslo); nic ho nečte, proto se neukládá.</summary>
        public LoginException(string message, int code)
            : base(message)
        {
        }
    }
}
