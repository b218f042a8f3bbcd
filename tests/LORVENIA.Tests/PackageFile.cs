/*
 * Generates package XML with fresh ids and writes it, together with synthetic audio, into the zip
 * that the upload endpoint reads. NewXml builds the model. Write serializes the model into the zip
 * and adds audio made by MakeOgg for each participant. MakeOgg is also used on its own for
 * manual-audio uploads. Write and MakeOgg need ffmpeg to be reachable by name.
 */
using System.Diagnostics;
using System.Text;
using System.Xml.Serialization;
using Ionic.Zip;
using LORVENIA.Common.Services;
using LORVENIA.Common.XmlModels.Expertise;

namespace LORVENIA.Tests;

/// <summary>
/// Builds an expertise package as the management side ships it: a zip with the password,
/// package.xml in UTF-16 and one &lt;GlobalId&gt;.ogg per participant made with ffmpeg.
/// </summary>
public static class PackageFile
{
    public const string ZipPassword = "ZIP_PASSWORD_PLACEHOLDER";

    /// <summary>
    /// Each call gives new package, exam and participant ids and a random expert id. Participants
    /// are numbered from 1, which yields the suffixes "Номер1", "R1" and so on.
    /// </summary>
    public static ExpertisePackageXml NewXml(int participants = 2) => new()
    {
        Id = Guid.NewGuid(),
        IssueDate = new DateTime(2026, 2, 10),
        Expert = new ExpertXml { Id = Random.Shared.Next(), FirstName = "Ольга", LastName = "Кузнецова" },
        Exam = new ExamXml
        {
            Id = Guid.NewGuid(),
            Region = "50", Ppe = "205", Msu = "3", SubjectCode = "1", SubjectName = "Русский язык",
            ExamDate = new DateTime(2026, 2, 11),
            Variants = ["101", "102"],
            Participants = [.. Enumerable.Range(1, participants).Select(i => new ParticipantXml
            {
                Id = Guid.NewGuid(), GlobalId = Guid.NewGuid(), FirstName = "Участник", LastName = "Номер" + i,
                Class = "9А", Auditory = "3", RegNumber = "R" + i
            })]
        }
    };

    public static string Write(string folder, ExpertisePackageXml xml)
    {
        Directory.CreateDirectory(folder);
        using var zip = new ZipFile();
        // The zip is protected with whatever PasswordProtector.Encrypt returns for the constant,
        // not with the constant itself.
        zip.Password = PasswordProtector.Encrypt(ZipPassword);

        using var ms = new MemoryStream();
        // Disposing the writer at the end of this block flushes its buffered text into the stream
        // before ToArray reads it. leaveOpen keeps the stream usable afterwards.
        using (var writer = new StreamWriter(ms, Encoding.Unicode, leaveOpen: true))
            new XmlSerializer(typeof(ExpertisePackageXml)).Serialize(writer, xml);
        zip.AddEntry("package.xml", ms.ToArray());

        foreach (var p in xml.Exam.Participants)
            zip.AddFile(MakeOgg(Path.Combine(folder, $"{p.GlobalId}.ogg"), 1), string.Empty);

        var path = Path.Combine(folder, $"{xml.Id}.zip");
        zip.Save(path);
        return path;
    }

    public static string MakeOgg(string path, int seconds)
    {
        // ffmpeg generates a 440 Hz sine tone of the requested length, encodes it with libopus and
        // overwrites any file already at the path. The argument list avoids the need to quote the
        // path.
        using var ffmpeg = Process.Start("ffmpeg", ["-loglevel", "error", "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}", "-c:a", "libopus", "-y", path]);
        ffmpeg.WaitForExit();
        // A non-zero exit code fails the calling test at once, instead of letting it go on with a
        // missing or broken file.
        Assert.Equal(0, ffmpeg.ExitCode);
        return path;
    }
}
