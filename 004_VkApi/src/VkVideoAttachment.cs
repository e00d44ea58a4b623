namespace VkApi
{
    /// <summary>
    /// Video attached to a post. OwnerId is numeric here, while audio attachments keep it as a
    /// string.
    /// </summary>
    public class VkVideoAttachment : VkAttachmentBase
    {
        public override string Id { get; set; }
        /// <summary>
        /// Идентификатор пользователя или сообщества, которому принадлежит видеозапись.
        /// </summary>
        public long OwnerId { get; set; }

        /// <summary>
        /// Название видеозаписи.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Длительность видеоролика в секундах.
        /// </summary>
        public int Duration { get; set; }
    }
}
