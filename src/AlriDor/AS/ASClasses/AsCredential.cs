using System;
using System.Runtime.Serialization;

namespace AlriDor.AS.ASClasses
{
    /// <summary>
    /// What a client gets back from AsLoggerService.LogIn and shows on later calls: the check value
    /// of its log-in and the Guid of its session.
    /// </summary>
    [DataContract]
    public class AsCredential
    {
        public AsCredential(string smallCheckSum, Guid userGuid)
        {
            this.SmallCheckSum = smallCheckSum;
            this.UserGuid = userGuid;
        }

        [DataMember]
        public string SmallCheckSum { get; private set; }

        [DataMember]
        public Guid UserGuid { get; private set; }
    }
}
