using System;
using System.Threading;
using System.Threading.Tasks;

namespace LORVENIA.Common.Services.Recording.AudioConverter;

/// <summary>
/// Конвертер audio .WAV файлов с сырым пакетом аудио .PCM в сжатый лосс-фри  формат OGG с расширением файла .WAV
/// </summary>
/// <remarks>Класс должен использоваться в процессе записи как отложенный процесс фоновой конвертации</remarks>
/// <remarks>На каждом устройстве у пользователя во время записи может одновременно использоваться только 1 качество записи</remarks>
public interface IAudioConverter
{
    /// <summary>
    /// Конвертирует PCM s16le 48k mono  в OGG Опус по 1 разу на устройство в конкретном экзамене, где baseFolder — корень аудио данного экзамена
    /// </summary>
    /// <param name="examId">Экзамен, по которому конвертируем</param>
    /// <param name="baseFolder">Базовая папка, где batS заранее положил bin/ffmpeg(.exe)</param>
    /// <param name="ct">Отмена</param>
    /// <returns>Статус операции</returns>
    Task<int> ConvertExamPcmToOggIfAnyAsync(Guid examId, string baseFolder, CancellationToken ct = default);
}
