namespace VkApi
{
    /// <summary>
    /// Error returned by an API call.
    /// </summary>
    public class VkError
    {
        /// <summary>
        /// код ошибки
        /// </summary>
        public int ErrorCode { get; set; }

        /// <summary>
        /// текст ошибки
        /// </summary>
        public string ErrorMessage { get; set; }
    }
}
