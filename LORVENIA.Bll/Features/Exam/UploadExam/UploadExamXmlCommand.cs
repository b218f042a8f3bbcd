/*
 * Declares the MediatR request that carries a path string and expects an UploadExamXmlResult from
 * the handler that processes it.
 */
using LORVENIA.Bll.Constants;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.Exceptions;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Bll.Features.Exam.UploadExam;

public record UploadExamXmlCommand(string Path) : IRequest<UploadExamXmlResult>;
