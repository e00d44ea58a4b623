/*
 * Describes a user and converts raw response strings into sex and online values.
 */
namespace VkApi
{
    public class VkProfile : VkProfileBase
    {
        public string Uid { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public override string Name
        {
            // Built from both parts, so "Ann" and "Lee" give "Ann Lee"; assigning Name has no
            // effect.
            get { return FirstName + " " + LastName;}
            set { }
        }

        public VkSex Sex { get; set; }

        public override string PhotoUrl { get; set; }
        public string PhotoMediumUrl { get; set; }

        public bool IsOnline { get; set; }

        /// <summary>
        /// Короткое имя страницы.
        /// </summary>
        public string ScreenName { get; set; }

        public static VkSex ParseSex(string input)
        {
            var sexId = 0;
            if (int.TryParse(input, out sexId))
            {
                // "1" gives Female and every other integer, including 0, gives Male; non-integer
                // text also gives Male.
                return (sexId == 1) ? VkSex.Female : VkSex.Male;
            }
            return VkSex.Male; // not defined
        }

        public static bool ParseOnline(string input)
        {
            var onlineFlag = 0;
            // Any non-zero integer counts as online; "0" and non-numeric text give false.
            return int.TryParse(input, out onlineFlag) && (onlineFlag != 0);
        }

    }
}
