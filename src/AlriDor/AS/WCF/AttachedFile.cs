using System.Runtime.Serialization;

namespace AlriDor.AS.WCF
{
    /// <summary>
    /// A file attached to a notification (NotificationWrapper.Attachments): its name, its content
    /// and the content's MIME type.
    /// </summary>
    [DataContract]
    public class AttachedFile
    {
        [DataMember]
        public string FileName { get; set; }

        /// <summary>The bytes of the file; they travel as base64.</summary>
        [DataMember]
        public byte[] Content { get; set; }

        /// <summary>For example "application/pdf".</summary>
        [DataMember]
        public string ContentType { get; set; }
    }
}
