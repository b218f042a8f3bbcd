namespace LORVENIA.Bll.Services.Seeding;

/// <summary>
/// Интерфейс сервиса инициализации данных.
/// </summary>
public interface ISeedingService {
    /// <summary>
    /// Выполняет инициализацию данных.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены запроса.</param>
    Task SeedAsync(CancellationToken cancellationToken = default);
}
