namespace QuaveRen.Server.Storage
{
    /// <summary>
    /// Определяет приоритет попадания в кэш.
    /// </summary>
    /// <remarks>Элементы с низким приоритетом удаляются из кэша в первую очередь.</remarks>
    public enum CacheItemPriority
    {
        /// <summary>
        /// Низкий.
        /// </summary>
        Low = 0,
        /// <summary>
        /// Обычный.
        /// </summary>
        Normal,
        /// <summary>
        /// Высокий.
        /// </summary>
        High,
        /// <summary>
        /// Постоянный.
        /// </summary>
        Permanent,
    }
}
