/*
 * Multipart form model that binds the form fields "files" and "paths" into two separate lists.
 */
namespace LORVENIA.Common.Dto;

using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

public class UnifiedUploadRequest
{
    [FromForm(Name = "files")]
    public List<IFormFile> Files { get; set; }
    
    [FromForm(Name = "paths")]
    public List<string> Paths { get; set; }
}
