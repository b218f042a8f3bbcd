using System;

namespace LORVENIA.Common.Services.Paths;

/// <summary>
/// Единый сервис вычисления путей приложения и рабочих папок.
/// </summary>
/// <remarks>
/// Требования:
/// - Для сборки с EF-миграциями путь к БД выбирается по версии: {AppData}/{Program}/Database/{AppName}_{Version}.db3.
/// - Для релизной сборки путь к БД фиксирован: {AppData}/{Program}/Database/{AppName}.db3 (Version игнорируется).
/// - Все рабочие папки создаются при обращении.
/// </remarks>
public interface IPathService
{
    /// <summary>
    /// Название приложения, используемое в путях ProgramData/LocalAppData.
    /// </summary>
    string ApplicationName { get; }

    /// <summary>
    /// Возвращает подпапку Database и гарантирует её существование.
    /// </summary>
    string GetDbFolder();

    /// <summary>
    /// Имя файла БД для релизной сборки.
    /// </summary>
    /// <param name="version">Параметр оставлен для совместимости интерфейса, в релизе не используется.</param>
    string GetDbName(string version);

    /// <summary>
    /// Полный путь к файлу БД для релизной сборки.
    /// </summary>
    string GetDbPath(string version);

    /// <summary>
    /// Папка аудио конкретного экзамена.
    /// </summary>
    string GetExamAudioFolder(Guid examId);

    /// <summary>
    /// Универсальный путь к папке приложения с подпапкой.
    /// </summary>
    /// <param name="subfolder">Имя подпапки (по умолчанию "Password"). Папка создаётся автоматически.</param>
    /// <returns>Полный путь к папке приложения.</returns>
    string GetApplicationFolder(string subfolder = "Password");

    /// <summary>
    /// Возвращает папку для загрузки файлов.
    /// </summary>
    string GetUploadFolder();

    /// <summary>
    /// Возвращает папку для выгрузки файлов.
    /// </summary>
    string GetDownloadFolder();

    /// <summary>
    /// Возвращает папку для экспертизы аудиофайла.
    /// </summary>
    string GetExpertisePackageFolder(Guid packageId);

    /// <summary>
    /// Возвращает папку подготовки для технической проверки
    /// </summary>
    string GetTechPreparationFolder(Guid examId);

    /// <summary>
    /// Возвращает временную папку импорта архива экзамена
    /// </summary>
    string GetTempExamImportFolder(Guid examId);

    /// <summary>
    /// Возвращает путь к файлу exam_manifest.json во временной папке импорта
    /// </summary>
    string GetTempExamImportManifestPath(Guid examId);

    /// <summary>
    /// Возвращает папку для логов приложения.
    /// </summary>
    string GetLogsFolder();

    /// <summary>
    /// Возвращает папку для экзамена.
    /// </summary>
    string GetExamFolder(Guid examId);
}
