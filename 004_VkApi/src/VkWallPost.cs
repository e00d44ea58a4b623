/*
 * Holds one wall post: ids of the post, wall owner and author, date, text and attachment list.
 */
using System;
using System.Collections.Generic;

namespace VkApi
{
    public class VkWallPost
    {
        public string Id { get; set; }
        public string OwnerId { get; set; }
        public string FromId { get; set; }
        public DateTime Date { get; set; }
        public string Text { get; set; }
        public List<VkAttachment> Attachments { get; set; }
    }
}
