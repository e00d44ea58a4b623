/*
 * Converts attachment type strings to the VkAttachmentType enum and back, and pairs that type with
 * the object carrying the attachment's data.
 */
using Newtonsoft.Json.Linq;

namespace VkApi
{
    public class VkAttachment
    {
        public VkAttachmentType Type { get; set; }
        public VkAttachmentBase AttachmentObject { get; set; }

        /// <summary>
        /// Both "photo" and "posted_photo" give Photo, and any unlisted string (null included) also
        /// falls through to Photo, so PostedPhoto becomes "posted_photo" in TypeToString but comes
        /// back as Photo here.
        /// </summary>
        public static VkAttachmentType ParseType(string input)
        {
            switch (input)
            {
                case "photo":
                case "posted_photo":
                    return VkAttachmentType.Photo;
                case "video":
                    return VkAttachmentType.Video;
                case "audio":
                    return VkAttachmentType.Audio;
                case "link":
                    return VkAttachmentType.Link;
            }
            return VkAttachmentType.Photo;
        }

        public string TypeToString()
        {
            switch (Type)
            {
                case VkAttachmentType.Photo:
                    return "photo";
                case VkAttachmentType.PostedPhoto:
                    return "posted_photo";
                case VkAttachmentType.Video:
                    return "video";
                case VkAttachmentType.Audio:
                    return "audio";
                case VkAttachmentType.Link:
                    return "link";
                // Doc, Graffiti, Note, App and Poll have no string form and yield null.
                default:
                    return null;
            }
        }
    }

    public enum VkAttachmentType
    {
        Photo,
        PostedPhoto,
        Video,
        Audio,
        Doc,
        Graffiti,
        Link,
        Note,
        App,
        Poll
    }
}
