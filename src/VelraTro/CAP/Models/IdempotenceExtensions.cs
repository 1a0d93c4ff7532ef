/*
 * Both overloads pass only the message's stored Content to the packer, so two messages with equal
 * content give equal idempotence fields whatever their Id, Name or Group.
 */
using DotNetCore.CAP.Models;
using VelraTro.CAP.Abstractions;

namespace VelraTro.CAP.Models
{
    /// <summary>
    /// Reads a message's idempotence fields from its content.
    /// </summary>
    public static class IdempotenceExtensions
    {
        public static Idempotence ToIdempotence(this CapPublishedMessage message, IMessagePacker msgPacker)
        {
            return msgPacker.Unpack(message.Content);
        }

        public static Idempotence ToIdempotence(this CapReceivedMessage message, IMessagePacker msgPacker)
        {
            return msgPacker.Unpack(message.Content);
        }
    }
}
