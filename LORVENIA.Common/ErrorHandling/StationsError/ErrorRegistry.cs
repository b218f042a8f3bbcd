/*
 * Catalogs the application's errors as static ErrorDescriptor values, grouped first by module
 * (Common, Expertise, Management, Recording) and then by domain. Each descriptor pairs a
 * colon-separated string key, a numeric code from ErrorCodeBuilder.Build(Module, Domain, n), and a
 * Russian message template whose {0}/{1} slots the caller fills. Each section's private Module
 * constant comes from ErrorModules, and each nested class fixes its own Domain. Inside that domain
 * n counts up from 1, so every (Module, Domain, n) triple in the registry is distinct. A
 * descriptor is built once, when its containing class is first initialized.
 */
using LORVENIA.Common.Constants;
using LORVENIA.Common.ErrorHandling;

namespace LORVENIA.Common.ErrorHandling.StationsError
{
    /// <summary>
    /// Has no members of its own; callers reach a descriptor by its full path, e.g.
    /// ErrorRegistry.Recording.Audio.IsTooLong.
    /// </summary>
    public static class ErrorRegistry
    {
        /// <summary>
        /// Errors shared across modules; the key prefix is CMN and the module number is
        /// ErrorModules.Common (90).
        /// </summary>
        public static class Common
        {
            /// <summary>
            /// Private, yet readable by the nested domain classes because nested types may use
            /// their enclosing type's private members. Each module section declares its own Module,
            /// so the same Domain numbers can repeat across sections without the Build triples
            /// clashing.
            /// </summary>
            private const int Module = ErrorModules.Common;

            /// <summary>
            /// Inside Common and its nested classes this name hides the System namespace, so any
            /// framework type referenced here has to be written with global::System.
            /// </summary>
            public static class System
            {

                /// <summary>
                /// Domain 1 also appears in other sections; in those Build calls only the Module
                /// argument differs.
                /// </summary>
                private const int Domain = 1;

                /// <summary>
                /// The template is only {0}, so the whole message is the caller-supplied argument.
                /// </summary>
                public static readonly ErrorDescriptor ValidationError =
                    new("CMN:SYS:VALIDATION_ERROR",
                    ErrorCodeBuilder.Build(Module, Domain, 1),
                    "{0}");

                /// <summary>
                /// The key ends in INTERNAL_ERROR rather than mirroring the field name. Keys here
                /// are literal strings, so renaming a field never changes its key.
                /// </summary>
                public static readonly ErrorDescriptor UnexpectedError =
                   new("CMN:SYS:INTERNAL_ERROR",
                   ErrorCodeBuilder.Build(Module, Domain, 2),
                   "Произошла непредвиденная ошибка. {0}");

                /// <summary>
                /// The {0} slot names what was being saved, and the key reads ADD_DB_ERROR; search
                /// by key string, not by field name.
                /// </summary>
                public static readonly ErrorDescriptor SaveDbError =
                    new("CMN:SYS:ADD_DB_ERROR",
                    ErrorCodeBuilder.Build(Module, Domain, 3),
                    "Ошибка во время сохранения {0}.");

                public static readonly ErrorDescriptor TempFolderNotFound =
                    new("CMN:SYS:TEMP_FOLDER_NOT_FOUND",
                    ErrorCodeBuilder.Build(Module, Domain, 4),
                    "Временная папка не найдена.");

                public static readonly ErrorDescriptor ReadFileError =
                    new("CMN:SYS:READ_FILE_ERROR",
                    ErrorCodeBuilder.Build(Module, Domain, 5),
                    "Ошибка чтения файла.");

                /// <summary>
                /// Codes n = 4 to 6 cover the temp folder, file reading and XML parsing; a new
                /// System error would take n = 7.
                /// </summary>
                public static readonly ErrorDescriptor ReadXmlError =
                    new("CMN:SYS:READ_XML_ERROR",
                    ErrorCodeBuilder.Build(Module, Domain, 6),
                    "Ошибка разбора XML-файла.");
            }

            /// <summary>
            /// Holds a single descriptor, whose Build triple is (90, 2, 1).
            /// </summary>
            public static class User
            {
                private const int Domain = 2;

                public static readonly ErrorDescriptor NotFound =
                    new("CMN:USER:NOT_FOUND",
                    ErrorCodeBuilder.Build(Module, Domain, 1),
                    "Пользователь не найден");
            }

            /// <summary>
            /// Common's domain 3 gathers audio-format, platform, conversion, tool-lookup and
            /// peak-computation errors, numbered 1 through 14.
            /// </summary>
            public static class Audio
            {
                private const int Domain = 3;

                /// <summary>
                /// Has two ordered slots: {0} is the format, and {1} follows 'в' (in) and names
                /// where the format is unsupported. Callers must pass both, in that order.
                /// </summary>
                public static readonly ErrorDescriptor FormatNonSupported =
                    new("CMN:AUDIO:FORMAT_NON_SUPPORTED",
                    ErrorCodeBuilder.Build(Module, Domain, 1),
                    "Формат '{0}' не поддерживается в {1}");

                public static readonly ErrorDescriptor OsNonSupported =
                    new("CMN:AUDIO:OS_NON_SUPPORTED",
                    ErrorCodeBuilder.Build(Module, Domain, 2),
                    "Только Windows/Linux поддерживаются");

                /// <summary>
                /// OsNonSupported (n = 2) and this descriptor both limit support to Windows and
                /// Linux, and neither takes a slot.
                /// </summary>
                public static readonly ErrorDescriptor AutoFormatNonSupported =
                   new("CMN:AUDIO:AUTO_FORMAT_NON_SUPPORTED",
                    ErrorCodeBuilder.Build(Module, Domain, 3),
                   "Автоматическое определение поддерживается только в Windows/Linux");

                public static readonly ErrorDescriptor ConvertStopped =
                    new("CMN:AUDIO:CONVERT_STORED",
                    ErrorCodeBuilder.Build(Module, Domain, 4),
                    "Конвертация PCM в OGG остановлена");

                public static readonly ErrorDescriptor StartConvertError =
                     new("CMN:AUDIO:START_CONVERT_ERROR",
                    ErrorCodeBuilder.Build(Module, Domain, 5),
                    "Ошибка начала конвертации");

                /// <summary>
                /// This descriptor and FfmpegNotFound (n = 6 and 7) report a missing external
                /// command-line tool.
                /// </summary>
                public static readonly ErrorDescriptor PulseAudioNotFound =
                    new("CMN:AUDIO:PULSE_AUDIO_NOT_FOUND",
                    ErrorCodeBuilder.Build(Module, Domain, 6),
                    "Pulseaudio-utils не найдено. Проверьте PATCH");

                public static readonly ErrorDescriptor FfmpegNotFound =
                     new("CMN:AUDIO:FFMPEG_NOT_FOUND",
                    ErrorCodeBuilder.Build(Module, Domain, 7),
                   "Ffmpeg не найдено. Проверьте PATCH");

                /// <summary>
                /// Although it sits under Audio, its text says a recording is already in progress.
                /// </summary>
                public static readonly ErrorDescriptor AlreadyExists =
                    new("CMN:AUDIO:ALREADY_EXISTS",
                    ErrorCodeBuilder.Build(Module, Domain, 8),
                    "Запись уже идет");

                /// <summary>
                /// Common.Audio.NotFound means the audio itself is missing.
                /// Recording.Audio.AudioParticipantNotFound concerns a specific participant's
                /// recording.
                /// </summary>
                public static readonly ErrorDescriptor NotFound =
                   new("CMN:AUDIO:NOT_FOUND",
                   ErrorCodeBuilder.Build(Module, Domain, 9),
                   "Аудио не найдено.");

                /// <summary>
                /// Codes n = 10 to 14 belong to peak computation: bad duration, no samples,
                /// unsupported container, unsupported codec, and decode failure.
                /// </summary>
                public static readonly ErrorDescriptor PeaksDurationInvalid =
                    new("CMN:AUDIO:PEAKS_DURATION_INVALID",
                    ErrorCodeBuilder.Build(Module, Domain, 10),
                    "Некорректная длительность аудиофайла.");

                public static readonly ErrorDescriptor PeaksNoSamples =
                     new("CMN:AUDIO:PEAKS_NO_SAMPLES",
                    ErrorCodeBuilder.Build(Module, Domain, 11),
                    "Аудиофайл не содержит сэмплов.");

                /// <summary>
                /// {0} receives the container name; PeaksCodecNotSupported takes the codec name in
                /// the same way.
                /// </summary>
                public static readonly ErrorDescriptor PeaksContainerNotSupported =
                     new("CMN:AUDIO:PEAKS_CONTAINER_NOT_SUPPORTED",
                    ErrorCodeBuilder.Build(Module, Domain, 12),
                    "Контейнер '{0}' не поддерживается для вычисления пиков.");

                public static readonly ErrorDescriptor PeaksCodecNotSupported =
                     new("CMN:AUDIO:PEAKS_CODEC_NOT_SUPPORTED",
                    ErrorCodeBuilder.Build(Module, Domain, 13),
                    "Кодек '{0}' не поддерживается для вычисления пиков.");

                public static readonly ErrorDescriptor PeaksDecodeError =
                     new("CMN:AUDIO:PEAKS_DECODE_ERROR",
                    ErrorCodeBuilder.Build(Module, Domain, 14),
                    "Ошибка декодирования аудиофайла.");
            }

            /// <summary>
            /// Device is domain 4 of Common. Recording.Device repeats DeviceOff and NotFound with
            /// identical text but different keys and codes, so choose by section, not by message.
            /// </summary>
            public static class Device
            {
                private const int Domain = 4;

                public static readonly ErrorDescriptor DevicesNotFound =
                   new("CMN:DEVICE:DEVICES_NOT_FOUND",
                   ErrorCodeBuilder.Build(Module, Domain, 1),
                   "Устройства не найдены.");

                public static readonly ErrorDescriptor AllDevicesNotStarted =
                    new("CMN:DEVICE:ALL_DEVICES_NOT_STARTED",
                    ErrorCodeBuilder.Build(Module, Domain, 2),
                    "Все устройства не запустились.");

                public static readonly ErrorDescriptor NotFound =
                   new("CMN:DEVICE:NOT_FOUND",
                   ErrorCodeBuilder.Build(Module, Domain, 3),
                   "Устройство не найдено.");

                /// <summary>
                /// Same text as Recording.Device.DeviceOff, but with key CMN:DEVICE:OFF and Build
                /// triple (90, 4, 4).
                /// </summary>
                public static readonly ErrorDescriptor DeviceOff =
                   new("CMN:DEVICE:OFF",
                   ErrorCodeBuilder.Build(Module, Domain, 4),
                   "Устройство отключено.");
            }
        }

        /// <summary>
        /// Expertise section: key prefix EXP and module ErrorModules.Expertise (10), with domains
        /// Package 1, Criteria 2 and Participant 3.
        /// </summary>
        public static class Expertise
        {
            private const int Module = ErrorModules.Expertise;

            public static class Package
            {
                private const int Domain = 1;

                /// <summary>
                /// Same text as Management.Package.NotFound, but with key EXP:PACKAGE:NOT_FOUND and
                /// module 10 instead of 20, so the two stay distinguishable.
                /// </summary>
                public static readonly ErrorDescriptor NotFound =
                    new("EXP:PACKAGE:NOT_FOUND",
                    ErrorCodeBuilder.Build(Module, Domain, 1),
                    "Пакет экспертизы не найден.");

                public static readonly ErrorDescriptor AlreadyExists =
                    new("EXP:PACKAGE:ALREADY_EXISTS",
                    ErrorCodeBuilder.Build(Module, Domain, 2),
                    "Пакет с таким именем уже существует.");

                /// <summary>
                /// The message asks the user to delete the manual audio already uploaded before
                /// adding another.
                /// </summary>
                public static readonly ErrorDescriptor ManualAudioAlreadyExists =
                    new("EXP:PACKAGE:MANUAL_AUDIO_ALREADY_EXISTS",
                    ErrorCodeBuilder.Build(Module, Domain, 3),
                    "Ручное аудио уже загружено. Сначала удалите его.");
            }

            public static class Criteria
            {
                private const int Domain = 2;

                public static readonly ErrorDescriptor PdfNotFound =
                    new("EXP:CRITERIA:PDF_NOT_FOUND",
                    ErrorCodeBuilder.Build(Module, Domain, 1),
                    "Не удалось найти файл шаблона критериев.");
            }

            public static class Participant
            {
                private const int Domain = 3;

                public static readonly ErrorDescriptor NotFound =
                    new("EXP:PARTICIPANT:NOT_FOUND",
                    ErrorCodeBuilder.Build(Module, Domain, 1),
                    "Участник не найден.");
            }
        }

        /// <summary>
        /// Management section: key prefix MNG and module ErrorModules.Management (20), with domains
        /// Exam 1, Expert 2, Participant 3 and Package 4.
        /// </summary>
        public static class Management
        {
            private const int Module = ErrorModules.Management;

            public static class Exam
            {
                private const int Domain = 1;

                public static readonly ErrorDescriptor NotFound =
                    new("MNG:EXAM:NOT_FOUND",
                    ErrorCodeBuilder.Build(Module, Domain, 1),
                    "Дата ИС-9 не найдена");

                /// <summary>
                /// Has no slots, unlike Recording.Exam.AlreadyExists, which takes the date and one
                /// more value.
                /// </summary>
                public static readonly ErrorDescriptor AlreadyExists =
                    new("MNG:EXAM:ALREADY_EXISTS",
                    ErrorCodeBuilder.Build(Module, Domain, 2),
                    "Экзамен уже загружен");

                /// <summary>
                /// This descriptor (n = 3) and InvalidExamVariantAndDate (n = 4) both reject input
                /// whose exam date differs from the selected one. The first concerns an expertise
                /// results package, the second a variants file.
                /// </summary>
                public static readonly ErrorDescriptor InvalidDate =
                    new("MNG:EXAM:INVALID_DATE",
                    ErrorCodeBuilder.Build(Module, Domain, 3),
                    "Дата ИС-9 в пакете результатов экспертизы не совпадает с выбранной датой.");

                public static readonly ErrorDescriptor InvalidExamVariantAndDate =
                    new("MNG:EXAM:INVALID_EXAM_VARIANT_AND_DATE",
                    ErrorCodeBuilder.Build(Module, Domain, 4),
                    "Файл с вариантами не соответствует текущей дате ИС-9.");
            }

            public static class Expert
            {
                private const int Domain = 2;

                public static readonly ErrorDescriptor NotFound =
                    new("MNG:EXPERT:NOT_FOUND",
                    ErrorCodeBuilder.Build(Module, Domain, 1),
                    "Эксперт не найден.");

                /// <summary>
                /// The single {0} after the colon takes all missing experts as one preformatted
                /// string; ParticipantsNotFound works the same way.
                /// </summary>
                public static readonly ErrorDescriptor ExpertsNotFound =
                  new("MNG:EXPERT:EXPERTS_NOT_FOUND",
                  ErrorCodeBuilder.Build(Module, Domain, 2),
                  "Не найдены эксперты: {0}.");

                /// <summary>
                /// Its message refuses to delete an expert that still has expertise packages linked
                /// to it.
                /// </summary>
                public static readonly ErrorDescriptor HasPackages =
                  new("MNG:EXPERT:HAS_PACKAGES",
                  ErrorCodeBuilder.Build(Module, Domain, 3),
                  "Нельзя удалить эксперта: к нему привязаны экспертизы.");
            }

            public static class Participant
            {
                private const int Domain = 3;

                public static readonly ErrorDescriptor ParticipantsNotFound =
                    new("MNG:PARTICIPANT:PARTICIPANTS_NOT_FOUND",
                    ErrorCodeBuilder.Build(Module, Domain, 1),
                    "Не найдены участники: {0}.");

                /// <summary>
                /// The message requires both participants to belong to the given exam date.
                /// </summary>
                public static readonly ErrorDescriptor InvalidDate =
                  new("MNG:PARTICIPANT:INVALID_DATE",
                  ErrorCodeBuilder.Build(Module, Domain, 2),
                  "Оба участника должны принадлежать указанной дате ИС-9.");
            }

            public static class Package
            {
                private const int Domain = 4;

                public static readonly ErrorDescriptor NotFound =
                    new("MNG:PACKAGE:NOT_FOUND",
                    ErrorCodeBuilder.Build(Module, Domain, 1),
                    "Пакет экспертизы не найден.");

                /// <summary>
                /// The message says the work count must be positive; it has no slot, so the
                /// rejected value is not shown.
                /// </summary>
                public static readonly ErrorDescriptor WorksCountError =
                    new("MNG:PACKAGE:WORKS_COUNT_ERROR",
                    ErrorCodeBuilder.Build(Module, Domain, 2),
                    "Кол-во работ должен быть положительным.");

                /// <summary>
                /// ExamError (n = 3) and ExpertError (n = 4) report a package that lacks its exam
                /// date or its expert.
                /// </summary>
                public static readonly ErrorDescriptor ExamError =
                    new("MNG:PACKAGE:EXAM_ERROR",
                    ErrorCodeBuilder.Build(Module, Domain, 3),
                    "У пакета отсутствует дата ИС-9.");

                public static readonly ErrorDescriptor ExpertError =
                    new("MNG:PACKAGE:EXPERT_ERROR",
                    ErrorCodeBuilder.Build(Module, Domain, 4),
                    "У пакета отсутствует эксперт.");
            }
        }
        /// <summary>
        /// Recording section: key prefix RCD and module ErrorModules.Recording (30), with Exam,
        /// Device, Audio and Participant as domains 1 to 4.
        /// </summary>
        public static class Recording
        {
            private const int Module = ErrorModules.Recording;

            public static class Exam
            {
                private const int Domain = 1;

                public static readonly ErrorDescriptor NotFound =
                    new("RCD:EXAM:NOT_FOUND",
                    ErrorCodeBuilder.Build(Module, Domain, 1),
                    "Дата ИС-9 не найдена.");

                public static readonly ErrorDescriptor ExamsNotFound =
                    new("RCD:EXAM:EXAMS_NOT_FOUND",
                    ErrorCodeBuilder.Build(Module, Domain, 2),
                    "Не найдено экзаменов.");

                /// <summary>
                /// NotFoundStarted (3), FinishError (4) and StartError (5) are state errors: no
                /// started exam, check already finished, and check already started.
                /// </summary>
                public static readonly ErrorDescriptor NotFoundStarted =
                    new("RCD:EXAM:NOT_FOUND_STARTED",
                    ErrorCodeBuilder.Build(Module, Domain, 3),
                    "Отсутствует начатый экзамен.");

                public static readonly ErrorDescriptor FinishError =
                    new("RCD:EXAM:FINISH_ERROR",
                    ErrorCodeBuilder.Build(Module, Domain, 4),
                    "Проверка уже завершена.");

                public static readonly ErrorDescriptor StartError =
                    new("RCD:EXAM:START_ERROR",
                    ErrorCodeBuilder.Build(Module, Domain, 5),
                    "Проверка уже начата.");

                /// <summary>
                /// Has two slots: {0} takes the exam date and {1} the value labelled ОО that
                /// follows it.
                /// </summary>
                public static readonly ErrorDescriptor AlreadyExists =
                    new("RCD:EXAM:ALREADY_EXISTS",
                    ErrorCodeBuilder.Build(Module, Domain, 6),
                    "Экзамен уже загружен. Дата ИС-9: {0}, ОО: {1}");

                /// <summary>
                /// {0} takes the exam audio folder that could not be found.
                /// </summary>
                public static readonly ErrorDescriptor AudioFolderNotFound =
                    new("RCD:EXAM:AUDIO_FOLDER_NOT_FOUND",
                    ErrorCodeBuilder.Build(Module, Domain, 7),
                    "Не найдена папка экзамена с аудио {0}");
            }

            /// <summary>
            /// Device is domain 2 here, not 4 as in Common, so the same field names yield different
            /// Build triples.
            /// </summary>
            public static class Device
            {
                private const int Domain = 2;

                public static readonly ErrorDescriptor DeviceOff =
                    new("RCD:DEVICE:OFF",
                    ErrorCodeBuilder.Build(Module, Domain, 1),
                    "Устройство отключено.");

                public static readonly ErrorDescriptor GetNameError =
                    new("RCD:DEVICE:GET_NAME_ERROR",
                    ErrorCodeBuilder.Build(Module, Domain, 2),
                    "Ошибка получения имени устройства.");

                /// <summary>
                /// Its text says the device was not used in this exam, whereas NotFound (n = 4)
                /// says the device was not found at all.
                /// </summary>
                public static readonly ErrorDescriptor NotFoundInExam =
                    new("RCD:DEVICE:NOT_FOUND_IN_EXAM",
                    ErrorCodeBuilder.Build(Module, Domain, 3),
                    "Устройство не использовалось в этом экзамене");

                public static readonly ErrorDescriptor NotFound =
                    new("RCD:DEVICE:NOT_FOUND",
                    ErrorCodeBuilder.Build(Module, Domain, 4),
                    "Устройство не найдено.");

                /// <summary>
                /// Reports a device that lacks its system name.
                /// </summary>
                public static readonly ErrorDescriptor NotFoundSystemName =
                    new("RCD:DEVICE:NOT_FOUND_SYSTEM_NAME",
                    ErrorCodeBuilder.Build(Module, Domain, 5),
                    "У устройства отсутствует системное имя");
            }

            /// <summary>
            /// Recording's domain 3 covers segment bounds, the length limit, ffmpeg cutting, and
            /// reading active recordings, durations and participant audio.
            /// </summary>
            public static class Audio
            {
                private const int Domain = 3;

                /// <summary>
                /// Its text compares the segment start with the length of the whole audio, not with
                /// a segment end.
                /// </summary>
                public static readonly ErrorDescriptor StartBiggerThanFinish =
                    new("RCD:AUDIO:START_BIGGER_THAN_FINISH",
                    ErrorCodeBuilder.Build(Module, Domain, 1),
                    "Начало отрезка больше чем длинна всего аудио");

                public static readonly ErrorDescriptor EndBiggerThanStart =
                    new("RCD:AUDIO:END_BIGGER_THAN_Start",
                    ErrorCodeBuilder.Build(Module, Domain, 2),
                    "Конец аудио больше чем начало");

                /// <summary>
                /// {0} takes the limit in milliseconds, since the template prints '&gt;{0} мс'. For
                /// a 60000 ms limit the message ends with '(&gt;60000 мс).'
                /// </summary>
                public static readonly ErrorDescriptor IsTooLong =
                    new("RCD:AUDIO:IS_TOO_LONG",
                    ErrorCodeBuilder.Build(Module, Domain, 3),
                    "Отрезок слишком большой длинны (>{0} мс).");

                public static readonly ErrorDescriptor CutFfmpegError =
                    new("RCD:AUDIO:CUT_FFMPEG_ERROR",
                    ErrorCodeBuilder.Build(Module, Domain, 4),
                    "Ошибка при нарезке аудио.");

                public static readonly ErrorDescriptor GetActiveAudioError =
                    new("RCD:AUDIO:GET_ACTIVE_AUDIO_ERROR",
                    ErrorCodeBuilder.Build(Module, Domain, 5),
                    "Ошибка при загрузке активных записей");

                public static readonly ErrorDescriptor GetDurationAudioError =
                    new("RCD:AUDIO:GET_DURATION_AUDIO_ERROR",
                    ErrorCodeBuilder.Build(Module, Domain, 6),
                    "Ошибка получения длинны файла");

                public static readonly ErrorDescriptor AudioParticipantNotFound =
                    new("RCD:AUDIO:AUDIO_PARTICIPANT_NOT_FOUND",
                    ErrorCodeBuilder.Build(Module, Domain, 7),
                    "Не нашли аудиозапись для участника");
            }

            /// <summary>
            /// Participant is domain 4 with one descriptor, whose Build triple is (30, 4, 1).
            /// </summary>
            public static class Participant
            {
                private const int Domain = 4;

                public static readonly ErrorDescriptor NotFound =
                    new("RCD:PARTICIPANT:NOT_FOUND",
                    ErrorCodeBuilder.Build(Module, Domain, 1),
                    "Участник не найден для экзамена.");
            }

        }
    }
}
