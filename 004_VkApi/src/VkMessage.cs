/*
 * Holds one message: text, message and sender ids, send date and read flag.
 */
using System;

namespace VkApi
{
    public class VkMessage
    {
        public string Body { get; set; }

        public string Mid { get; set; }

        public string FromId { get; set; }

        public DateTime Date { get; set; }

        public bool IsRead { get; set; }
    }
}
