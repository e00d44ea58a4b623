/*
 * Describes a community: id, name, screen name, group or page type, and photo URLs in three sizes,
 * with Name and PhotoUrl filling VkProfileBase.
 */
namespace VkApi
{
	public class VkGroup : VkProfileBase
	{
        public string Gid { get; set; }
        public override string Name { get; set; }
        public string ScreenName { get; set; }
        public VkGroupType Type { get; set; }
        public override string PhotoUrl { get; set; }
        public string PhotoMediumUrl { get; set; }
        public string PhotoBigUrl { get; set; }

        public static VkGroupType ParseType(string input)
        {
            // Only "page" maps to Page; "group", null and any other text give Group.
            switch (input)
            {
                case "group":
                    return VkGroupType.Group;
                case "page":
                    return VkGroupType.Page;
                default:
                    return VkGroupType.Group;
            }
        }
	}
}
