/*
 * Sex values numbered 1 and 2, so default(VkSex), which is 0, matches neither.
 */
namespace VkApi
{
    public enum VkSex : int
    {
        Female = 1,
        Male = 2,
    }
}
