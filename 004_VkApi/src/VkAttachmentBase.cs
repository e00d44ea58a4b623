/*
 * Abstract attachment base exposing a string Id, plus a photo attachment that adds an owner and
 * preview URLs.
 */
namespace VkApi
{
    public abstract class VkAttachmentBase
    {
        public abstract string Id { get; set; }
    }

    public class VkPhotoAttachment : VkAttachmentBase
    {
        public override string Id { get; set; }
        public long OwnerId { get; set; }
        public string PreviewUrl { get; set; }
        public string PreviewBigUrl { get; set; }
    }
}
