/*
 * Defines the two kinds of cleaning: caches and large folders.
 */
namespace DllFix.Ui
{
    public enum CleanKind
    {
        Cache = 0,
        BigFolder = 1,
    }
}
