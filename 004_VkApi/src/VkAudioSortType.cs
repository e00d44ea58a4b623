/*
 * Orders an audio list by date, duration or popularity, numbered 0 to 2.
 */
namespace VkApi
{
    public enum VkAudioSortType : int
    {
        Date,
        Duration,
        Popularity
    }
}
