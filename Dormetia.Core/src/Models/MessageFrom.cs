namespace Dormetia.Core.Models
{
    /// <summary>
    /// Who wrote a chat message.
    /// </summary>
    public enum MessageFrom
    {
        User,
        Dormetia
    }
}
