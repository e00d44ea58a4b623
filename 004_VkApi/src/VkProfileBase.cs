/*
 * Shared abstract shape of users and groups: a display name and a photo URL.
 */
namespace VkApi
{
	public abstract class VkProfileBase
	{
		public abstract string Name { get; set; }
		public abstract string PhotoUrl { get; set; }
	}
}
