using VelraTro.CAP.Models;

namespace VelraTro.CAP.Abstractions
{
    /// <summary>
    /// Reads the idempotence fields that a message carries in its stored content.
    /// </summary>
    public interface IMessagePacker
    {
        /// <summary>
        /// The Unpack.
        /// </summary>
        /// <param name="content">The stored message content<see cref="string"/>.</param>
        /// <returns>The <see cref="Idempotence"/>.</returns>
        Idempotence Unpack(string content);
    }
}
