using System.Diagnostics;
using System.Threading.Tasks;

namespace LORVENIA.Common.Services.Recording.ProcessRunner;
public interface IProcessRunner
{
    /// <summary>
    /// Запускает процесс и возвращает (process, waitTaskReaderFor stdout/stderr).
    /// </summary>
    (Process process, Task reader) StartTool(string exe, string args, string tag);

    /// <summary>
    /// Синхронный запуск процесса с ожиданием и захватом вывода.
    /// </summary>
    (int ExitCode, string Stdout, string Stderr) RunTool(string exe, string args);
}
