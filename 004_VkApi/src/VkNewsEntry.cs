using System;
using System.Collections.Generic;

namespace VkApi
{
    /// <summary>
    /// One news feed item. Sender is typed by the shared base so that it can hold a person or a
    /// community.
    /// </summary>
    public class VkNewsEntry
    {
        public VkNewsEntryType Type { get; set; }

        /// <summary>
        /// Идентификатор источника записи. Если запись принадлежит группе, то значение данного параметра будет отрицательным. Положительное значение указывается в случаях, когда запись принадлежит пользователям.
        /// </summary>
        public string SourceId { get; set; }

        /// <summary>
        /// Дата публикации записи в формате Unixtime.
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Идентификатор записи на стене.
        /// </summary>
        public Int64 Id { get; set; }

        /// <summary>
        /// Текст записи на стене.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Информация о числе отметок "Мне нравится".
        /// </summary>
        public int LikesCount { get; set; }

        /// <summary>
        /// Информация о числе комментариев.
        /// </summary>
        public int CommentsCount { get; set; }

        public string Preview { get; set; }
        public string PreviewBig { get; set; }

        /// <summary>
        /// User id
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// Sender's info
        /// </summary>
        public VkProfileBase Sender { get; set; }

        /// <summary>
        /// True when SourceId starts with a minus sign. For example, "-123" is a community entry
        /// and "123" is a user entry. SourceId must not be null here.
        /// </summary>
        public bool IsGroupEntry
        {
            get { return SourceId.StartsWith("-"); }
        }

        public List<VkAttachment> Attachments { get; set; }

        /// <summary>
        /// Unknown or null type names fall back to Post.
        /// </summary>
        public static VkNewsEntryType ParseType(string input)
        {
            switch (input)
            {
                case "post":
                    return VkNewsEntryType.Post;
                case "photo":
                    return VkNewsEntryType.Photo;
                case "photo_tag":
                    return VkNewsEntryType.PhotoTag;
                case "friend":
                    return VkNewsEntryType.Friend;
                case "note":
                    return VkNewsEntryType.Note;
            }
            return VkNewsEntryType.Post;
        }
    }
}
