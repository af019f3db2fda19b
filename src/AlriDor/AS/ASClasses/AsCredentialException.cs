using System;

namespace AlriDor.AS.ASClasses
{
    /// <summary>
    /// A log-in to the application server was refused, or its credential matches no single
    /// session.
    /// </summary>
    public class AsCredentialException : Exception
    {
        public AsCredentialException()
            : base("Přihlášení k aplikačnímu serveru bylo odmítnuto.")
        {
        }

        public AsCredentialException(string message)
            : base(message)
        {
        }
    }
}
