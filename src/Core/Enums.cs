/*
 * Enumerations for item checks, kinds and states; manifest JSON stores enum members by number, so
 * these explicit values must stay fixed.
 */
namespace DllFix.Core
{
    public enum CheckKind
    {
        FileExists = 0,
        RegistryDisplayName = 1,
        Both = 2,
        MatchPattern = 3,
        Unknown = 4,
    }

    public enum ItemKind
    {
        SystemDll = 0,
        Installer = 1,
        Archive = 2,
    }

    public enum ItemState
    {
        Unknown = 0,
        Absent = 1,
        Present = 2,
        Downloading = 3,
        Installing = 4,
        Done = 5,
        Failed = 6,
    }
}
