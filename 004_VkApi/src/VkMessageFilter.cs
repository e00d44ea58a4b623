// ReSharper disable UnusedMember.Global
namespace VkApi
{
    /// <summary>
    /// Values are distinct powers of two. None is zero and means no filter.
    /// </summary>
    public enum VkMessageFilter : int
    {
        /// <summary>
        /// All messages 
        /// </summary>
        None = 0,

        /// <summary>
        /// only unread messages 
        /// </summary>
        Unread = 1,

        /// <summary>
        /// messages not from chat 
        /// </summary>
        NotFromChat = 2,

        /// <summary>
        /// messages only from friends 
        /// </summary>
        Friends = 4
    }
}
