namespace VkApi
{
    /// <summary>
    /// Audio attached to a post. Duration is in whole seconds, unlike VkAudio, which uses a
    /// TimeSpan.
    /// </summary>
    public class VkAudioAttachment : VkAttachmentBase
    {
        public override string Id { get; set; }
        /// <summary>
        /// Индификатор пользователя, которому принадлежит аудиозапись, в формате XXXX_YYYYYYYY (XXXX — идентификатор приложения, YYYYYYYY — идентификатор пользователя, разделенные символом нижнего подчеркивания).
        /// </summary>
        public string OwnerId { get; set; }

        /// <summary>
        /// Исполнитель
        /// </summary>
        public string Performer { get; set; }

        /// <summary>
        /// Название
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Продолжительность в секундах
        /// </summary>
        public int Duration { get; set; }
    }
}
