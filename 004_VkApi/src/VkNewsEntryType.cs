namespace VkApi
{
    /// <summary>
    /// Unrecognized type names are parsed as Post, so Post also covers unknown entries.
    /// </summary>
    public enum VkNewsEntryType : int
    {
        /// <summary>
        /// зарегистрировано обновление статуса;
        /// </summary>
        Post,

        /// <summary>
        /// зарегистрировано обновление альбомов с фотографиями;
        /// </summary>
        Photo,

        /// <summary>
        /// загружены фотографии с пользователем;
        /// </summary>
        PhotoTag,

        /// <summary>
        /// зарегистрировано обновление списка друзей;
        /// </summary>
        Friend,

        /// <summary>
        /// зарегистрировано обновление заметок.
        /// </summary>
        Note
    }
}
