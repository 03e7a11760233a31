/*
 * Event contract for reporting a status string, an integer and a flag.
 */
using System;

namespace DllFix.Ui
{
    public interface IProgressHost
    {
        event Action<string, int, bool> StatusChanged;
    }
}
