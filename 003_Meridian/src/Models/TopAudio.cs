using VkApi;

namespace Meridian.Models
{
    /// <summary>
    /// A track of the global top with its move since the last top.
    /// </summary>
    public class TopAudio
    {
        public VkAudio Audio { get; set; }

        public TopAudioChangeType ChangeType { get; set; }

        public int Change { get; set; }
    }
}
