using System;

namespace VelraTro.CAP.Models
{
    /// <summary>
    /// The fields that make a stored message unique: batch, body hash, and the delay and user
    /// carried with it.
    /// </summary>
    public class Idempotence
    {
        /// <summary>
        /// Gets or sets the batch number; the all-zero GUID means no batch.
        /// </summary>
        public string BatchNo { get; set; }

        /// <summary>
        /// Gets or sets the lower-case hex MD5 of the message content.
        /// </summary>
        public string BodyMD5 { get; set; }

        /// <summary>
        /// Gets or sets the delay before the message is queued.
        /// </summary>
        public TimeSpan Delay { get; set; }

        /// <summary>
        /// Gets or sets the id of the user who sent the message.
        /// </summary>
        public string UserId { get; set; }
    }
}
