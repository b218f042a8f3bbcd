/*
 * Deletes an expertise package by id. The repository record is removed first, and then the package
 * folder that the path service resolves for the same id is deleted. A missing folder is logged as
 * a warning and does not count as failure. Any exception from either step is logged with its
 * details and rethrown as a ConflictException with the generic unexpected-error code.
 */
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.Services.Paths;
using LORVENIA.Dal.Repositories.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LORVENIA.Bll.Features.Expertise.DeleteById;

public class DeleteExpertiseByIdHandler : IRequestHandler<DeleteExpertiseByIdCommand>
{
    private readonly IExpertisePackageRepository _repository;
    private readonly IPathService _pathService;
    private readonly ILogger<DeleteExpertiseByIdHandler> _logger;
    public DeleteExpertiseByIdHandler(
        IExpertisePackageRepository repository,
        IPathService pathService,
        ILogger<DeleteExpertiseByIdHandler> logger)
    {
        _repository = repository;
        _pathService = pathService;
        _logger = logger;
    }

    public async Task Handle(DeleteExpertiseByIdCommand request, CancellationToken cancellationToken)
    {
        try
        {
            await _repository.RemoveByIdAsync(request.Id, cancellationToken);

            var packagePath = _pathService.GetExpertisePackageFolder(request.Id);
            // When the folder is missing, the method returns normally after the warning, and the
            // record removal still stands.
            if (!Directory.Exists(packagePath))
            {
                _logger.LogWarning("Папка пакета не найдена при удалении: {PackageId}", request.Id);
                return;
            }
            // Passing true makes the delete recursive. Without it, a non-empty package folder
            // would throw IOException.
            Directory.Delete(packagePath, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Произошла ошибка при удалении пакета экспертизы с id: {Id}", request.Id);
            // Callers get only this ConflictException, and the original exception appears only in
            // the log. A cancellation raised during removal is converted here too.
            throw ErrorExtensions.Throw<ConflictException>(
                StationsError.ErrorRegistry.Common.System.UnexpectedError,
                "Произошла ошибка при удалении пакета экспертизы.");
        }
    }
}
