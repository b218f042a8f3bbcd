namespace LORVENIA.Common.Services.Recording;

/// <summary>
/// Константы аудиоформата для записи (PCM 16-bit, mono, 44.1kHz)
/// </summary>
public static class AudioConstants
{
    /// <summary>
    /// Частота дискретизации: 44100 Hz
    /// </summary>
    public const int SampleRate = 44100;

    /// <summary>
    /// Количество каналов: 1 (моно)
    /// </summary>
    public const int Channels = 1;

    /// <summary>
    /// Байт на сэмпл: 2 (16-bit)
    /// </summary>
    public const int BytesPerSample = 2;

    /// <summary>
    /// Бит на сэмпл: 16
    /// </summary>
    public const int BitsPerSample = 16;
}
