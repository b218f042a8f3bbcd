/*
 * Lists the capture devices available under a given input format.
 */
using System.Collections.Generic;

namespace LORVENIA.Common.Services.Recording.CaptureDeviceEnumerator;

public interface ICaptureDeviceEnumerator
{
    List<CaptureDevice> Enumerate(string inputFormat);
}
