namespace LORVENIA.Bll.Features.Expertises.Export.Models
{
    /// <summary>
    /// Запрос на экспорт экспертизы в пакет.
    /// </summary>
    /// <param name="BasePath">Путь на диске, куда следует сохранить пакет.</param>
    public sealed record ExportExpertisePackageRequest
    (
        string? BasePath = null
    );

    /// <summary>
    /// Результат экспорта экспертизы в пакет.
    /// </summary>
    public sealed class ExportExpertisePackageResult
    {
        /// <summary>
        /// Список ошибок и отчётных сообщений от валидации.
        /// </summary>
        public List<string> Errors { get; set; } = [];

        /// <summary>
        /// Готовность пакета (истина, если не было ошибок).
        /// </summary>
        public bool IsSuccess
        {
            // A new result is not successful until FilePath is set. Any error makes it
            // unsuccessful even when a file was written.
            get => Errors.Count == 0 && !string.IsNullOrEmpty(FilePath);
        }

        /// <summary>
        /// Путь к созданному пакету на диске.
        /// </summary>
        public string? FilePath { get; set; }

        /// <summary>
        /// Имя созданного пакета.
        /// </summary>
        public string? FileName { get; set; }
    }
}
