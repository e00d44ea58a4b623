namespace VkApi
{
    /// <summary>
    /// Определяет, какие типы записей на стене необходимо получить:
    /// </summary>
    public enum VkWallPostFilter : int
    {
        /// <summary>
        /// owner – записи на стене от владельца;
        /// </summary>
        Owner,
        
        /// <summary>
        /// others – записи на стене не от владельца;
        /// </summary>
        Others,
        
        /// <summary>
        /// all – все записи на стене (owner + others)
        /// </summary>
        All
    }
}
