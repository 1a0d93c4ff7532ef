using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelraTro.CAP.Abstractions;
using VelraTro.CAP.Models;

namespace VelraTro.CAP
{
    /// <summary>
    /// Reads the idempotence fields from JSON content: the top-level BatchNo, UserId and Delay
    /// (milliseconds) of an object, and the MD5 of the whole content.
    /// </summary>
    public class JsonMessagePacker : IMessagePacker
    {
        public Idempotence Unpack(string content)
        {
            // Without a BatchNo the message takes the tables' default, which means no batch.
            var idempotence = new Idempotence
            {
                BatchNo = Guid.Empty.ToString(),
                BodyMD5 = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(content))),
            };

            using var document = JsonDocument.Parse(content);
            var root = document.RootElement;

            if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty(nameof(Idempotence.BatchNo), out var batchNo))
                {
                    idempotence.BatchNo = batchNo.ToString();
                }

                if (root.TryGetProperty(nameof(Idempotence.UserId), out var userId))
                {
                    idempotence.UserId = userId.ToString();
                }

                if (root.TryGetProperty(nameof(Idempotence.Delay), out var delay))
                {
                    idempotence.Delay = TimeSpan.FromMilliseconds(delay.GetDouble());
                }
            }

            return idempotence;
        }
    }
}
