/*
 * Asks to import the package zip at Path, optionally replacing an existing one.
 */
using MediatR;

namespace LORVENIA.Bll.Features.Expertise.Upload;

public record UploadExpertisePackageCommand(string Path, bool OverwriteAllowed) : IRequest<UploadExpertisePackageResult>;
