// Stand-in for the CAP 2.x API, which the registry here does not serve: the stored message models.
using System;

namespace DotNetCore.CAP.Models
{
    public class CapPublishedMessage
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Content { get; set; }

        public int Retries { get; set; }

        public DateTime Added { get; set; }

        public DateTime? ExpiresAt { get; set; }

        public string StatusName { get; set; }
    }

    public class CapReceivedMessage
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Group { get; set; }

        public string Content { get; set; }

        public int Retries { get; set; }

        public DateTime Added { get; set; }

        public DateTime? ExpiresAt { get; set; }

        public string StatusName { get; set; }

        public long Cost { get; set; }
    }
}
