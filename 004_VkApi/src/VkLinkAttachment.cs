/*
 * Attachment holding a shared link: its URL, title, description and preview image URL.
 */
namespace VkApi
{
    public class VkLinkAttachment : VkAttachmentBase
    {
        public override string Id { get; set; }
        public string Url { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string PreviewUrl { get; set; }
    }
}
