/*
 * Distinguishes a group (0) from a page (1) for VkGroup.ParseType results.
 */
namespace VkApi
{
    public enum VkGroupType : int
    {
        Group,
        Page,
    }
}
